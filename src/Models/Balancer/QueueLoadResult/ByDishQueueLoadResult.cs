/*
 * Counts the active dish assignments on each queue, keyed by queue Code, from by-dish balance
 * items.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.QueueLoadResult
{
    public sealed class ByDishQueueLoadResult : IQueueLoadResult
    {
        public Dictionary<int, int> QueueLoadByCode { get; }

        public ByDishQueueLoadResult(IReadOnlyCollection<KitchenOrderItemByDishBalanceInfo> kitchenOrderItems)
        {
            QueueLoadByCode = new Dictionary<int, int>();

            // Only items that can be balanced and are neither deleted nor Processed or Served add
            // load.
            foreach (var orderItem in kitchenOrderItems
                .Where(i => i.CanBeBalanced && !i.IsDeleted && !i.IsFinished))
            {
                // An item on several queues adds one to each queue, and a queue listed twice for
                // one item counts twice.
                foreach (var queueData in orderItem.QueueByQueueTypes.Select(qbqt => qbqt.QueueData).ToArray())
                {
                    var queueCode = queueData.Queue.Code;
                    // Two active items both on queue 5 give {5: 2}.
                    if (!QueueLoadByCode.TryGetValue(queueCode, out int count))
                    {
                        QueueLoadByCode[queueCode] = 1;
                    }
                    else
                    {
                        QueueLoadByCode[queueCode] = count + 1;
                    }
                }
            }
        }
    }
}
