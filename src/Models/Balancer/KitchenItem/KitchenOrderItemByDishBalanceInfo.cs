/*
 * Extends the kitchen item record with the queues one dish was assigned to. By-dish results
 * flatten these for queue selection and load counts.
 */
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem
{
    public sealed class KitchenOrderItemByDishBalanceInfo: KitchenOrderItemInfo
    {
        public List<QueueByQueueType> QueueByQueueTypes { get; set; }
    }
}
