/*
 * Holds the result of balancing dish by dish, where each kitchen item carries the queues chosen
 * for it. From those items it lists the distinct queues in use and finds visible order items not
 * yet balanced. It also appends a later result's items and builds per-queue load counts through
 * ByDishQueueLoadResult.
 */
using System.Collections.Generic;

using System.Linq;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.QueueLoadResult;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult
{
    public sealed class ByDishBalanceResult: IBalanceResult
    {
        public IReadOnlyCollection<KitchenOrderItemByDishBalanceInfo> KitchenOrderItems { get; private set; }

        public ByDishBalanceResult(IReadOnlyCollection<KitchenOrderItemByDishBalanceInfo> kitchenOrderItems)
        {
            KitchenOrderItems = kitchenOrderItems;
        }

        public IReadOnlyCollection<QueueByQueueType> GetSelectedQueuesByQueueType()
        {
            // Flattens every item's queue list and drops repeats by queue type id and queue code,
            // so two dishes sent to the same queue give one entry.
            return KitchenOrderItems.SelectMany(i => i.QueueByQueueTypes).Distinct(QueueByQueueType.Comparer).ToArray();
        }

        public IReadOnlyCollection<KitchenOrderItem> GetNewItems(OrderContext orderContext)
        {
            // An item is new when it is visible and its Id matches no item already held here.
            return orderContext.KitchenItems
                .Where(item => item.IsVisible && !KitchenOrderItems.Any(previousItem => previousItem.Id == item.Id))
                .ToArray();
        }

        public IBalanceResult Merge(IBalanceResult another)
        {
            // The cast throws InvalidCastException unless another is also a by-dish result.
            var anotherKitchenItems = ((ByDishBalanceResult)another).KitchenOrderItems;
            // Builds a new array of this result's items followed by the other's, then returns this
            // same instance.
            KitchenOrderItems = KitchenOrderItems.Concat(anotherKitchenItems).ToArray();
            return this;
        }

        public IQueueLoadResult GetQueueLoadResult()
        {
            return new ByDishQueueLoadResult(KitchenOrderItems);
        }
    }
}
