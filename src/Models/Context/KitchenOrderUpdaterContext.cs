/*
 * Bundles an order, its kitchen order and a read-only map of all external data, all three
 * required. It adds two empty mutable dictionaries that collect external data items for the
 * kitchen order and for each of its cooking items.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Context
{
    public class KitchenOrderUpdaterContext
    {
        public KitchenOrderUpdaterContext([NotNull] IOrder order, [NotNull] IKitchenOrder kitchenOrder, [NotNull] IReadOnlyDictionary<string, string> allExternalData)
        {
            // Each null argument throws ArgumentNullException naming it, checked in the order
            // external data, order, kitchen order.
            AllExternalData = allExternalData ?? throw new ArgumentNullException(nameof(allExternalData));
            Order = order ?? throw new ArgumentNullException(nameof(order));
            KitchenOrder = kitchenOrder ?? throw new ArgumentNullException(nameof(kitchenOrder));
            KitchenOrderExternalDataDictionary = new Dictionary<string, ExternalDataItem>();
            // Uses the default comparer, so cooking item keys match by that type's own equality.
            KitchenOrderCookingItemExternalDataDictionary = new Dictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>>();
        }

        [NotNull]
        public IReadOnlyDictionary<string, string> AllExternalData { get; }

        [NotNull]
        public IOrder Order { get; }

        [NotNull]
        public IKitchenOrder KitchenOrder { get; }

        [NotNull]
        public Dictionary<string, ExternalDataItem> KitchenOrderExternalDataDictionary { get; }

        [NotNull]
        public Dictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>> KitchenOrderCookingItemExternalDataDictionary { get; }
    }
}
