/*
 * Wraps a collection of queue-by-type entries. The static Empty instance is shared and holds a
 * zero-length array instead of null.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Context
{
    public sealed class QueueContext
    {
        public static readonly QueueContext Empty = new QueueContext(new QueueByQueueType[0]);

        public IReadOnlyCollection<QueueByQueueType> QueuesByQueueTypes { get; }

        public QueueContext(IReadOnlyCollection<QueueByQueueType> queuesByQueueTypes)
        {
            QueuesByQueueTypes = queuesByQueueTypes;
        }
    }
}
