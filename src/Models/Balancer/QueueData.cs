/*
 * Pairs a queue with the code of its queue group. Its nested comparer treats two instances as the
 * same queue when their queue Ids match ignoring case, whatever their group codes.
 */
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer
{
    public sealed class QueueData
    {
        public static readonly QueueDataComparer Comparer = new QueueDataComparer();

        public Queue Queue { get; }
        public int QueueGroupCode { get; }

        public QueueData(Queue queue, int queueGroupCode)
        {
            Queue = queue;
            QueueGroupCode = queueGroupCode;
        }

        public override string ToString() => $"[ {Queue} ]";

        public sealed class QueueDataComparer : IEqualityComparer<QueueData>
        {
            public bool Equals(QueueData first, QueueData second)
            {
                // Any null argument, including both being null, gives false.
                if (first == null || second == null)
                    return false;

                // Ids are compared ignoring case, and GetHashCode hashes them the same way.
                return string.Equals(first.Queue.Id, second.Queue.Id, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The constant 17 * 23 is 391 and only offsets the Id hash. A null Id throws
            /// ArgumentNullException.
            /// </summary>
            public int GetHashCode(QueueData obj) => unchecked(17 * 23) + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Queue.Id);
        }
    }
}
