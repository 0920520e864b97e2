/*
 * Identifies one kitchen order item by both ids and carries its modifier list, stored by
 * reference, so this object and the caller share the same list.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.DocumentGenerator
{
    public sealed class SpecGrillOrderProductItem
    {
        public SpecGrillOrderProductItem(Guid kitchenOrderId, Guid itemId, List<OrderProductItemModifier> modifiers)
        {
            KitchenOrderId = kitchenOrderId;
            ItemId = itemId;
            Modifiers = modifiers;
        }

        [UsedImplicitly]
        public Guid KitchenOrderId { get; private set; }

        [UsedImplicitly]
        public Guid ItemId { get; private set; }

        [NotNull]
        [UsedImplicitly]
        public List<OrderProductItemModifier> Modifiers { get; private set; }
    }
}
