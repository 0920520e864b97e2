/*
 * Gathers the inputs for one spec grill document: line and cash names, two optional product tag
 * groups, the kitchen item and its order, a cancel flag, flattened modifiers and modifier strings.
 * All values are set once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.DocumentGenerator
{
    public class SpecGrillDocumentData
    {
        public SpecGrillDocumentData(
            string lineName,
            string cashName,
            IProductTagGroup sgTag,
            IProductTagGroup psgTag,
            IKitchenOrderProductItem orderProductItem,
            IKitchenOrder order,
            bool isCancel,
            List<OrderProductItemModifier> modifiers,
            List<string> modStrings)
        {
            LineName = lineName;
            CashName = cashName;
            SgTag = sgTag;
            PsgTag = psgTag;
            KitchenOrderProductItem = orderProductItem;
            KitchenOrder = order;
            IsCancel = isCancel;
            // Each modifier becomes a tuple of seven of its values read at this point, so later
            // changes to the modifier objects do not reach this list. A null modifiers list makes
            // Select throw.
            Modifiers = modifiers.Select(m => (m.Id, m.Amount, m.ProductId, m.Name, m.DefaultAmount, m.SmartGrill, m.Deleted)).ToList();
            ModStrings = modStrings;
        }

        public string LineName { get; private set; }

        public string CashName { get; private set; }

        [CanBeNull]
        public IProductTagGroup SgTag { get; private set; }

        [CanBeNull]
        public IProductTagGroup PsgTag { get; private set; }

        [NotNull]
        public IKitchenOrderProductItem KitchenOrderProductItem { get; private set; }

        [NotNull]
        public IKitchenOrder KitchenOrder { get; private set; }

        public bool IsCancel { get; private set; }

        public List<(Guid? id, decimal amount, Guid productId, string name, decimal defaultAmount, bool smartGrill, bool deleted)> Modifiers { get; private set; }

        public List<string> ModStrings { get; private set; }
    }
}
