/*
 * Describes one kitchen order item for balancing: its identity, cooking place, name and processing
 * status. It also carries a deleted flag, set only by Delete or deserialisation, and a balanceable
 * flag.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem
{
    public class KitchenOrderItemInfo
    {
        public Guid Id { get; set; }
        public Guid CookingPlace { get; set; }
        public string Name { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        /// <summary>
        /// JsonProperty allows Newtonsoft.Json to restore this privately set flag.
        /// </summary>
        [JsonProperty]
        public bool IsDeleted { get; private set; }
        public bool CanBeBalanced { get; set; }

        /// <summary>
        /// Processed and Served both count as finished. Any other status keeps the item in queue
        /// load counts.
        /// </summary>
        public bool IsFinished => ProcessingStatus == KitchenOrderItemProcessingStatus.Processed ||
                                  ProcessingStatus == KitchenOrderItemProcessingStatus.Served;

        public void UpdateStatus(KitchenOrderItemProcessingStatus newStatus) => ProcessingStatus = newStatus;
        public void Delete() => IsDeleted = true;
    }
}
