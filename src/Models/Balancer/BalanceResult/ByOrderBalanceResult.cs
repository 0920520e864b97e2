/*
 * Holds the result of balancing by order. Items are grouped per common queue type code, and each
 * group is tied to one queue. Selected queues, new items and queue load all come from those
 * groups. Merge folds a later result in by appending to the group with the same code or adding a
 * new group.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.QueueLoadResult;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult
{
    public sealed class ByOrderBalanceResult: IBalanceResult
    {
        /// <summary>
        /// This list is mutable and Merge changes it in place.
        /// </summary>
        public List<KitchenOrderItemGroupsByOrderBalanceInfo> KitchenOrderItemGroups { get; }

        public ByOrderBalanceResult(List<KitchenOrderItemGroupsByOrderBalanceInfo> kitchenOrderItemGroups)
        {
            KitchenOrderItemGroups = kitchenOrderItemGroups;
        }

        public IReadOnlyCollection<QueueByQueueType> GetSelectedQueuesByQueueType()
        {
            // Each group gives one entry from its own type id and queue, with the personal code
            // taken from the queue's QueueTypeCode. Repeats by type id and queue code are dropped.
            return KitchenOrderItemGroups
                .Select(g => new QueueByQueueType(g.QueueTypeId, g.QueueData, g.CommonQueueTypeCode, g.QueueData.Queue.QueueTypeCode))
                .Distinct(QueueByQueueType.Comparer)
                .ToArray();
        }

        public IReadOnlyCollection<KitchenOrderItem> GetNewItems(OrderContext orderContext)
        {
            // Flattened once, so the filter below scans a list instead of regrouping for each
            // item.
            var previousItems = KitchenOrderItemGroups.SelectMany(group => group.KitchenOrderItemInfos).ToList();

            return orderContext.KitchenItems
                .Where(item => item.IsVisible && previousItems.All(prevItem => prevItem.Id != item.Id))
                .ToArray();
        }

        public IBalanceResult Merge(IBalanceResult another)
        {
            foreach (var anotherGroup in ((ByOrderBalanceResult)another).KitchenOrderItemGroups)
            {
                // Groups match only on CommonQueueTypeCode, and the first match is used.
                var group = KitchenOrderItemGroups
                    .FirstOrDefault(g => g.CommonQueueTypeCode == anotherGroup.CommonQueueTypeCode);

                if (group == null)
                {
                    // The added group shares anotherGroup's item list and queue objects rather
                    // than copying them.
                    KitchenOrderItemGroups.Add(new KitchenOrderItemGroupsByOrderBalanceInfo(anotherGroup.QueueTypeId, anotherGroup.CommonQueueTypeCode, anotherGroup.KitchenOrderItemInfos, anotherGroup.QueueData, anotherGroup.CanBeBalanced));
                }
                else
                {
                    // The existing group gets the incoming items appended and takes the incoming
                    // IsFinished and CanBeBalanced values.
                    group.Merge(anotherGroup);
                }
            }

            return this;
        }

        public IQueueLoadResult GetQueueLoadResult()
        {
            return new ByOrderQueueLoadResult(KitchenOrderItemGroups);
        }
    }
}
