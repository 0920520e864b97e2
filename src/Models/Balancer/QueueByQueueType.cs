/*
 * Pairs a queue with the queue type it was chosen for, carrying the type's id, common numeric code
 * and personal code. Its nested comparer treats two entries as equal when their type ids match
 * ignoring case and their queues share a Code. The balance results use this comparer to drop
 * duplicates.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer
{
    public sealed class QueueByQueueType
    {
        /// <summary>
        /// One shared comparer, which holds no state, serves every caller.
        /// </summary>
        public static readonly QueueByQueueTypeComparer Comparer = new QueueByQueueTypeComparer();

        public string QueueTypeId { get; }
        public int CommonQueueTypeCode { get; }
        public string PersonalQueueTypeCode { get; }
        public QueueData QueueData { get; }

        public QueueByQueueType(string queueTypeId, QueueData queue, int commonQueueTypeCode, string personalQueueTypeCode)
        {
            QueueTypeId = queueTypeId;
            QueueData = queue;
            CommonQueueTypeCode = commonQueueTypeCode;
            PersonalQueueTypeCode = personalQueueTypeCode;
        }

        public override string ToString() => $"QueueType: {CommonQueueTypeCode}, Queue: {QueueData}";

        public sealed class QueueByQueueTypeComparer : IEqualityComparer<QueueByQueueType>
        {
            public bool Equals(QueueByQueueType first, QueueByQueueType second)
            {
                // Any null argument, including both being null, gives false.
                if (first == null || second == null)
                    return false;

                if (!string.Equals(first.QueueTypeId, second.QueueTypeId, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Only the queue Code decides here, not the Id that QueueData's comparer uses.
                // CommonQueueTypeCode and QueueGroupCode are ignored.
                return first.QueueData.Queue.Code == second.QueueData.Queue.Code;
            }

            /// <summary>
            /// Hashes the type id ignoring case and the queue Code, the same parts Equals compares,
            /// so entries that Equals treats as equal land in the same bucket.
            /// </summary>
            public int GetHashCode(QueueByQueueType obj) => (unchecked(17 * 23) + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.QueueTypeId)) * 23 + obj.QueueData.Queue.Code.GetHashCode();
        }
    }
}
