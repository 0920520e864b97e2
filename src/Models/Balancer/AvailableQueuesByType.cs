/*
 * Pairs one queue type, known by its string id and its numeric common code, with the queues that
 * may take it. The constructor stores the queue sequence as given.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer
{
    public sealed class AvailableQueuesByType
    {
        public string QueueTypeId { get; }
        public int CommonQueueTypeCode { get; }
        public IEnumerable<QueueData> Queues { get; }

        public AvailableQueuesByType(string queueTypeId, IEnumerable<QueueData> queues, int commonQueueTypeCode)
        {
            QueueTypeId = queueTypeId;
            Queues = queues;
            CommonQueueTypeCode = commonQueueTypeCode;
        }

        public override string ToString()
        {
            // The text shows only the numeric code, not the id. Each queue is rendered by its own
            // ToString, one per line.
            return $"[ QueueType: {CommonQueueTypeCode}, Queues: {string.Join(";\n", Queues)} ]";
        }
    }
}
