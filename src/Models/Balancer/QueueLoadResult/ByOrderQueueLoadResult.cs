/*
 * Counts active order groups per queue Code. Each group that can be balanced and is unfinished
 * adds one to its queue's count, however many items it holds.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.QueueLoadResult
{
    public sealed class ByOrderQueueLoadResult: IQueueLoadResult
    {
        public Dictionary<int, int> QueueLoadByCode { get; }
        public ByOrderQueueLoadResult(IEnumerable<KitchenOrderItemGroupsByOrderBalanceInfo> groups)
        {
            QueueLoadByCode = new Dictionary<int, int>();

            foreach (var utilizedQueue in groups)
            {
                // Only the group's own flags count here, not its items' deleted or finished
                // states.
                if (utilizedQueue.CanBeBalanced && !utilizedQueue.IsFinished)
                {
                    int queueCode = utilizedQueue.QueueData.Queue.Code;

                    // Active groups on queues 3, 3 and 7 give {3: 2, 7: 1}.
                    if (QueueLoadByCode.TryGetValue(queueCode, out int count))
                    {
                        QueueLoadByCode[queueCode] = count + 1;
                    }
                    else
                    {
                        QueueLoadByCode[queueCode] = 1;
                    }
                }
            }
        }
    }
}
