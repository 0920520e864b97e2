/*
 * Builds kitchen print documents for the modifiers of one order item, and remembers per terminal
 * and per order what was last printed so that later calls print only changes. GetData finds the
 * item and skips it unless it carries the psgTag value "Yes" and has not already been printed as
 * deleted. It then snapshots the item's modifiers as per-unit amounts against their defaults. When
 * an earlier snapshot differs, or the item is now deleted, it emits a removal document for the old
 * modifiers; for a live item it stores the new snapshot and emits a document for the current
 * modifiers. The text lines come from CompressedModifiers, which picks the smart-grill or plain
 * wording, and all history lives only in this instance's dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.DocumentGenerator;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public class SpecGrillDataProvider : ISpecGrillDataProvider
    {
        /// <summary>
        /// Modifiers whose product Number equals this value are left out of every snapshot, so they
        /// are never printed or compared.
        /// </summary>
        public const string IgnoreModifierNumber = "40000100";

        private readonly IPluginContextService _pluginContextService;
        /// <summary>
        /// Terminal id, then order id, then the ids of deleted items whose removal has already been
        /// emitted.
        /// </summary>
        private readonly Dictionary<string, Dictionary<Guid, List<Guid>>> _printedSpecGrillDeletedOrderItemsPerTerminal;
        /// <summary>
        /// Terminal id, then order id, then the last printed modifier snapshot of each live item;
        /// this is the baseline for the next comparison.
        /// </summary>
        private readonly Dictionary<string, Dictionary<Guid, List<SpecGrillOrderProductItem>>> _printedSpecGrillKitchenOrderItemsPerTerminal;

        /// <summary>
        /// Both histories start empty, so the first call for any terminal treats every item as
        /// never printed.
        /// </summary>
        public SpecGrillDataProvider(IPluginContextService pluginContextService)
        {
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
            _pluginContextService = pluginContextService;
            _printedSpecGrillDeletedOrderItemsPerTerminal = new Dictionary<string, Dictionary<Guid, List<Guid>>>();
            _printedSpecGrillKitchenOrderItemsPerTerminal = new Dictionary<string, Dictionary<Guid, List<SpecGrillOrderProductItem>>>();
        }

        /// <summary>
        /// Creates the inner dictionary on demand and overwrites the entry. Callers invoke it after
        /// changing a list so that a list created fresh on a lookup miss gets attached; for an
        /// existing list it just reassigns the same reference.
        /// </summary>
        private void UpdateNestedDictionary<TKey1, TKey2, TValue>(Dictionary<TKey1, Dictionary<TKey2, TValue>> outerDict, TKey1 outerKey, TKey2 innerKey, TValue value)
        {
            if (!outerDict.ContainsKey(outerKey))
                outerDict[outerKey] = new Dictionary<TKey2, TValue>();

            outerDict[outerKey][innerKey] = value;
        }

        /// <summary>
        /// This is a lazy iterator: nothing runs and no history is updated until the result is
        /// enumerated. Each matching item yields zero, one or two documents, with the removal
        /// document first.
        /// </summary>
        public IEnumerable<SpecGrillDocumentData> GetData(IKitchenOrder order, IProductTagGroup sgTag, IProductTagGroup psgTag, string cashName, string lineName, Terminal terminal, Guid itemId)
        {
            // A lookup miss gives a fresh collection that is not yet stored; it is only attached
            // through UpdateNestedDictionary when something is added, so reading alone never
            // creates entries.
            if (!_printedSpecGrillDeletedOrderItemsPerTerminal.TryGetValue(terminal.Id, out var printedSpecGrillDeletedOrderItems))
                printedSpecGrillDeletedOrderItems = new Dictionary<Guid, List<Guid>>();
            if (!printedSpecGrillDeletedOrderItems.TryGetValue(order.Id, out var printedSpecGrillDeletedOrderItemIds))
                printedSpecGrillDeletedOrderItemIds = new List<Guid>();

            if (!_printedSpecGrillKitchenOrderItemsPerTerminal.TryGetValue(terminal.Id, out var printedSpecGrillKitchenOrderItems))
                printedSpecGrillKitchenOrderItems = new Dictionary<Guid, List<SpecGrillOrderProductItem>>();
            if (!printedSpecGrillKitchenOrderItems.TryGetValue(order.Id, out var printedSpecGrillKitchenOrderItemModifiers))
                printedSpecGrillKitchenOrderItemModifiers = new List<SpecGrillOrderProductItem>();

            foreach (var kitchenOrderProductItem in order.Items.OfType<IKitchenOrderProductItem>().Where(i => i.Id == itemId))
            {
                // Items without the psgTag value "Yes" are ignored here. A deleted item that was
                // already reported is skipped, so its removal is printed only once.
                if (kitchenOrderProductItem.Product.ProductTags?.Any(t => t.Group.Equals(psgTag) && t.Value == "Yes") != true
                    || printedSpecGrillDeletedOrderItemIds.Contains(kitchenOrderProductItem.Id))
                    continue;
                var isDeleted = kitchenOrderProductItem.Deleted;
                if (isDeleted)
                {
                    // Marking the id means every later call for this terminal and order skips the
                    // item entirely.
                    printedSpecGrillDeletedOrderItemIds.Add(kitchenOrderProductItem.Id);
                    UpdateNestedDictionary(_printedSpecGrillDeletedOrderItemsPerTerminal, terminal.Id, order.Id, printedSpecGrillDeletedOrderItemIds);
                }

                var specGrillOrderProductItem = new SpecGrillOrderProductItem(order.Id, kitchenOrderProductItem.Id, GetProductItemModifiersWithProductTagGroup(kitchenOrderProductItem, sgTag));
                // The previous snapshot, if any, is looked up before the list is changed, because
                // it is the baseline for the removal document.
                var oldSpecGrillOrderProductItem = printedSpecGrillKitchenOrderItemModifiers.FirstOrDefault(x => x.ItemId == kitchenOrderProductItem.Id);
                // A deleted item keeps its old snapshot; only live items replace it with the
                // current one.
                if (!isDeleted)
                {
                    if (oldSpecGrillOrderProductItem != null)
                        printedSpecGrillKitchenOrderItemModifiers.Remove(oldSpecGrillOrderProductItem);

                    printedSpecGrillKitchenOrderItemModifiers.Add(specGrillOrderProductItem);
                    UpdateNestedDictionary(_printedSpecGrillKitchenOrderItemsPerTerminal, terminal.Id, order.Id, printedSpecGrillKitchenOrderItemModifiers);
                }

                var documents = new List<SpecGrillDocumentData>(2);
                // The lists are compared with SequenceEqual under the element type's default
                // equality. A first print has no old snapshot, so no removal document comes out,
                // and a deletion forces one even when nothing changed.
                if (oldSpecGrillOrderProductItem?.Modifiers != null && specGrillOrderProductItem.Modifiers != null
                    && (!specGrillOrderProductItem.Modifiers.SequenceEqual(oldSpecGrillOrderProductItem.Modifiers) || isDeleted))
                {
                    // Keeps the last entry for each product id, in the order products were first
                    // seen.
                    var newKitchenOrderItemRemoveModifiers = oldSpecGrillOrderProductItem.Modifiers.GroupBy(p => p.ProductId).Select(g => g.Last()).ToList();
                    if (newKitchenOrderItemRemoveModifiers.Any())
                    {
                        // An sgTag tag with an empty or "Enabled" value selects the smart-grill
                        // wording; with no such tag, or with null ProductTags, the plain wording
                        // is used.
                        var isCompressReceipt = kitchenOrderProductItem.Product.ProductTags?.Any(t => t.Group.Equals(sgTag) && (string.IsNullOrEmpty(t.Value) || t.Value == "Enabled")) == true;
                        var oldProductItemModifiersPrintStrings = CompressedModifiers(newKitchenOrderItemRemoveModifiers, isCompressReceipt).ToList();
                        if (oldProductItemModifiersPrintStrings.Any())
                            documents.Add(new SpecGrillDocumentData(lineName, cashName, sgTag, psgTag,
                                kitchenOrderProductItem, order, true,
                                newKitchenOrderItemRemoveModifiers,
                                oldProductItemModifiersPrintStrings));
                    }
                }

                // Current modifiers are printed in full rather than as a diff, so a change yields
                // a removal of the old set followed by the new set.
                if (!isDeleted)
                {
                    var modifiersForPrint = GetOrderProductItemPrintModifiers(specGrillOrderProductItem).ToList();
                    if (modifiersForPrint.Any())
                    {
                        var isCompress = kitchenOrderProductItem.Product.ProductTags?.Any(t => t.Group.Equals(sgTag) && (string.IsNullOrEmpty(t.Value) || t.Value == "Enabled")) == true;
                        var printModifiersStrings = CompressedModifiers(modifiersForPrint, isCompress).ToList();
                        if (printModifiersStrings.Any())
                            documents.Add(new SpecGrillDocumentData(lineName, cashName, sgTag, psgTag, kitchenOrderProductItem, order, false, modifiersForPrint, printModifiersStrings));
                    }
                }

                foreach (var document in documents)
                    yield return document;
            }
        }

        /// <summary>
        /// Turns the item's modifiers into snapshot entries with a per-unit amount and the default
        /// amount taken from the product's modifier groups. When Modifiers is null the whole chain,
        /// zero-amount data included, is skipped and an empty list is returned. First throws if a
        /// modifier product is in none of the groups.
        /// </summary>
        private List<OrderProductItemModifier> GetProductItemModifiersWithProductTagGroup(IKitchenOrderProductItem orderProductItem, IProductTagGroup sgTag)
        {
            var availableModifierGroups = _pluginContextService.GetGroupModifiers(orderProductItem.Product);
            
            return orderProductItem.Modifiers?.Where(i => i.Product.Number != IgnoreModifierNumber)
                .Select(i =>
                {
                    var orderModifierItemId = i.Id;
                    // Deleted modifiers count as zero. Dependent amounts are divided by the parent
                    // amount, so parent 2 and modifier 4 give 2 per unit; independent amounts are
                    // divided by one.
                    var amount = (i.Deleted ? decimal.Zero : i.Amount) / (i.AmountIndependentOfParentAmount ? decimal.One : orderProductItem.Amount);
                    var productId = i.Product.Id;
                    var name = i.Product.Name;
                    var defaultAmount = availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount;
                    // Unlike the receipt-level check, this per-modifier flag needs the value to be
                    // exactly "Enabled".
                    var smartGrill = i.Product.ProductTags?.Any(t => t.Group.Equals(sgTag) && t.Value == "Enabled") == true;
                    var isDeleted = i.Deleted;
                    return new OrderProductItemModifier(orderModifierItemId, amount, productId, name, (decimal)defaultAmount, smartGrill, isDeleted);
                })
                .Concat(orderProductItem.ZeroAmountModifiersData.Where(i => i.Product.Number != IgnoreModifierNumber)
                .Select(i =>
                {
                    // Zero-amount entries have no order modifier id, have amount zero and are
                    // never marked deleted, so one with a positive default reads as removed.
                    var orderModifierItemId = (Guid?)null;
                    var zeroAmountModifierAmount = decimal.Zero;
                    var productId = i.Product.Id;
                    var name = i.Product.Name;
                    // Zero-amount modifiers carry no amount, so the default is taken per unit, as
                    // for regular modifiers.
                    var defaultAmount = (decimal)availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount;
                    var smartGrill = i.Product.ProductTags?.Any(t => t.Group.Equals(sgTag) && t.Value == "Enabled") == true;
                    return new OrderProductItemModifier(orderModifierItemId, zeroAmountModifierAmount, productId, name, defaultAmount, smartGrill, false);
                })).ToList() ?? new List<OrderProductItemModifier>();
        }

        /// <summary>
        /// Deduplicates by product id, keeping the last entry for each, in first-seen order.
        /// </summary>
        private IEnumerable<OrderProductItemModifier> GetOrderProductItemPrintModifiers(SpecGrillOrderProductItem orderProductItem)
        {
            foreach (var grp in from p in orderProductItem.Modifiers group p by p.ProductId)
                yield return grp.Last();
        }

        /// <summary>
        /// Chooses the wording by counting the smart-grill modifiers with a positive default, how
        /// many of them sit at their default and how many are at zero.
        /// </summary>
        private IEnumerable<string> CompressedModifiers(IEnumerable<OrderProductItemModifier> modifiers, bool isSmartGrillOrderProductItem = true)
        {
            if (isSmartGrillOrderProductItem)
            {
                var smartGrillAmount = 0;
                var smartGrillFuelingCorrect = 0;
                var smartGrillIncorrectAmount = 0;
                foreach (var smartGrillModifier in modifiers)
                {
                    if (!smartGrillModifier.SmartGrill || smartGrillModifier.DefaultAmount <= decimal.Zero) continue;
                    smartGrillAmount++;
                    if (smartGrillModifier.Amount == smartGrillModifier.DefaultAmount)
                        smartGrillFuelingCorrect++;
                    else if (smartGrillModifier.Amount == decimal.Zero)
                        smartGrillIncorrectAmount++;
                }

                // If all of them are at zero, compressed mode prints nothing for them and adds one
                // trailing line. For example, defaults 1,1 with amounts 0,0 give only "*БЕЗ
                // ЗАПРАВКИ" plus any lines for non-smart-grill modifiers.
                if (smartGrillIncorrectAmount == smartGrillAmount && smartGrillFuelingCorrect == 0 && smartGrillAmount > 0)
                    return SmartGrillProductModifiersStrings(modifiers, true).Concat(new[] { "*БЕЗ ЗАПРАВКИ" });
                
                // If exactly one is at its default and the rest are at zero (defaults 1,1,1,
                // amounts 1,0,0), compressed output prints "ТОЛЬКО" with the kept one's name. Any
                // other mix, including a reduced or raised amount, uses full output, where each
                // zeroed modifier prints "БЕЗ".
                return smartGrillIncorrectAmount + smartGrillFuelingCorrect == smartGrillAmount
                       && smartGrillFuelingCorrect == 1
                       && smartGrillIncorrectAmount > 0
                    ? SmartGrillProductModifiersStrings(modifiers, true)
                    : SmartGrillProductModifiersStrings(modifiers, false);
            }

            return ProductModifiersStrings(modifiers);
        }

        private IEnumerable<string> SmartGrillProductModifiersStrings(IEnumerable<OrderProductItemModifier> modifiers, bool compressed)
        {
            foreach (var modifier in modifiers.Where(a => a.Name != null))
            {
                var isSmartGrill = modifier.SmartGrill;
                // Compressed mode suppresses the "БЕЗ" line for smart-grill modifiers, because the
                // caller covers them with the "ТОЛЬКО" line or the trailer.
                var isNoFueling = modifier.DefaultAmount > decimal.Zero && modifier.Amount == decimal.Zero
                                  && (!compressed || !isSmartGrill);
                var isFuelingReduced = modifier.DefaultAmount > decimal.Zero && modifier.Amount > decimal.Zero
                                       && modifier.Amount < modifier.DefaultAmount;
                var isFuelingAdded = modifier.DefaultAmount > decimal.Zero
                                     && modifier.Amount > modifier.DefaultAmount;
                var isDefaultFuelingAdd = modifier.DefaultAmount == decimal.Zero
                                          && modifier.Amount > modifier.DefaultAmount;
                var isOnlyFueling = 
                            modifier.DefaultAmount > decimal.Zero && modifier.Amount == modifier.DefaultAmount && compressed && isSmartGrill;
                // An entry at its default is skipped unless it is a smart-grill entry in
                // compressed mode, and a negative default matches no case.
                if (!(isNoFueling || isOnlyFueling || isFuelingReduced || isFuelingAdded || isDefaultFuelingAdd))
                    continue;
                var sb = new StringBuilder();
                // The checks run in this order. Default 2 with amount 1 gives "УБРАТЬ 1" and the
                // uppercased name; default 1 with amount 3 gives "ДОПОЛНИТЕЛЬНО 2"; default 0 with
                // amount 2 gives "ДОБАВИТЬ 2".
                if (isNoFueling)
                    sb.Append("БЕЗ ");
                else if (isFuelingReduced)
                    sb.Append($"УБРАТЬ {modifier.DefaultAmount - modifier.Amount} ");
                else if (isFuelingAdded)
                    sb.Append($"ДОПОЛНИТЕЛЬНО {modifier.Amount - modifier.DefaultAmount} ");
                else if (isDefaultFuelingAdd)
                    sb.Append($"ДОБАВИТЬ {modifier.Amount} ");
                else
                    sb.Append("ТОЛЬКО ");
                sb.Append(modifier.Name.ToUpper());
                yield return sb.ToString();
            }
        }

        /// <summary>
        /// The plain wording prints the difference from the default: default 1 with amount 0 gives
        /// "БЕЗ 1" and the uppercased name, default 1 with amount 2 gives "ДОБ 1", and equal
        /// amounts print nothing.
        /// </summary>
        private IEnumerable<string> ProductModifiersStrings(IEnumerable<OrderProductItemModifier> modifiers)
        {
            foreach (var modifier in modifiers.Where(a => a.Name != null))
            {
                var isAbsentModifier = modifier.DefaultAmount > modifier.Amount;
                var isModifierAdded = modifier.DefaultAmount < modifier.Amount;

                if (!(isAbsentModifier || isModifierAdded))
                    continue;
                var sb = new StringBuilder();
                if (isAbsentModifier)
                    sb.Append($"БЕЗ {modifier.DefaultAmount - modifier.Amount} ");
                else if (isModifierAdded)
                    sb.Append($"ДОБ {modifier.Amount - modifier.DefaultAmount} ");
                sb.Append(modifier.Name.ToUpper());
                yield return sb.ToString();
            }
        }
    }
}
