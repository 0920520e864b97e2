/*
 * Carries an item's details with the queues available to it per queue type before one is chosen.
 * It can be balanced only when at least one such entry exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem
{
    public sealed class KitchenOrderItemPreliminaryBalanceInfo
    {
        public Guid Id { get; set; }
        public Guid CookingPlace { get; set; }
        public string Name { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public List<AvailableQueuesByType> AvailableQueuesByType { get; set; }
        /// <summary>
        /// A null AvailableQueuesByType throws here, and it throws in ToString too.
        /// </summary>
        public bool CanBeBalanced => AvailableQueuesByType.Count > 0;

        public override string ToString() => $"Name: {Name}, CookingPlace: {CookingPlace}, Status: {ProcessingStatus}, AvailableQueuesByType: {string.Join(";\n", AvailableQueuesByType)}";
    }
}
