/*
 * Builds kitchen print output for an order: a pick list for the whole order and one grill slip per
 * product item. The current methods render Razor templates through RazorRunner. The "Old" variants
 * build XElement markup directly. The Razor grill path keeps per-terminal state: an MD5 of each
 * item's JSON in terminal.printedKitchenOrders, so an unchanged item is not printed twice, and
 * terminal.printedDeleteItems, so a deleted item is printed once more and then skipped. The XML
 * paths turn each product's modifiers into InternalModifier records, which CompressedModifiers and
 * ModifiersStrings reduce to short instruction lines.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using System;
using Brarovo.Front.Api.KDSBalancerPlugin.RazorRunner;
using System.Runtime.CompilerServices;

// ReSharper disable LoopCanBeConvertedToQuery

namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    internal static class PrintDocumentGenerator
    {
        /// <summary>
        /// Modifiers whose product Number equals this value are filtered out of every modifier list
        /// built below, in both grill slips and pick lists.
        /// </summary>
        private const string IgnoreModifierNumber = "40000100";

        /// <summary>
        /// Order OriginName values whose pick-list header shows "YE" plus the last four characters
        /// of ExternalNumber instead of the order type name.
        /// </summary>
        private static List<string> ya_order_sources = new List<string>{ "yandex_food","delivery_club" };

        /// <summary>
        /// Origin names whose pick-list header uses the "SM" prefix with the last four characters
        /// of ExternalNumber.
        /// </summary>
        private static List<string> sm_order_sources = new List<string> { "sbermarket" };

        /// <summary>
        /// Origin names for which the pick list can print the full ExternalNumber as the order
        /// number, depending on the order type.
        /// </summary>
        private static List<string> mobile_order_sources = new List<string> {  "MOP"};

        /// <summary>
        /// Compared against the lower-cased order type name, so entries must be lower case to
        /// match.
        /// </summary>
        private static List<string> mobile_order_types = new List<string> { "в зале" , "с собой"};
    
        /// <summary>
        /// Yields one rendered SpecialGrillTemplate per product item that is new or changed since
        /// the last call for this terminal, together with the item and its amount truncated to int.
        /// Because this is an iterator, the terminal dictionaries are updated only as the caller
        /// enumerates. An item is recorded as printed just before its slip is yielded.
        /// </summary>
        public static IEnumerable<(string, IKitchenOrderCookingItem, int)> GenerateSpecGrillDocument(IKitchenOrder order, IProductTagGroup sgTag, IProductTagGroup psgTag, string cashName, string lineName, Terminal terminal, Guid? id)
        {
            foreach (var orderProductItem in order.Items.OfType<IKitchenOrderProductItem>())
            {
                // When id is given, only the item with that Id is considered; every other item is
                // skipped without touching terminal state.
                if (id!=null)
                {
                    if (id!=orderProductItem.Id)
                    {
                        continue;
                    }
                }
                if (terminal.printedDeleteItems==null)
                {
                    terminal.printedDeleteItems = new List<Guid>();
                }
                // A deleted item stays in printedDeleteItems for good, so it produces at most one
                // more slip after deletion and is ignored afterwards.
                if (!terminal.printedDeleteItems.Contains(orderProductItem.Id))
                {
                    if (orderProductItem.Deleted)
                    {
                        terminal.printedDeleteItems.Add(orderProductItem.Id);
                    }
                    // ReferenceLoopHandling.Ignore lets items that refer back to their order
                    // serialize without throwing. Any change to a serialized property changes the
                    // hash and triggers a reprint.
                    var kitchenOrderProductItemJSON = JsonConvert.SerializeObject(orderProductItem, new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    });
                    var md5KitchenOrderProductItemJSON = KDSBalancerPlugin.CreateMD5(kitchenOrderProductItemJSON);
                    // Same hash as last time means nothing visible changed, so no slip is yielded.
                    // A different hash overwrites the stored one, so the next identical call is
                    // skipped.
                    if (terminal.printedKitchenOrders.ContainsKey(orderProductItem.Id))
                    {
                        if (terminal.printedKitchenOrders[orderProductItem.Id]==md5KitchenOrderProductItemJSON)
                        {
                            continue;                            
                        }
                        else
                        {
                            terminal.printedKitchenOrders[orderProductItem.Id] = md5KitchenOrderProductItemJSON;
                        }
                    }
                    else
                    {
                        terminal.printedKitchenOrders.Add(orderProductItem.Id, md5KitchenOrderProductItemJSON);
                    }
                    PluginContext.Log.Info("GenerateSpecGril for "+orderProductItem.Id);
                    // The amount cast to int drops any fraction, e.g. 1.5 becomes 1.
                    yield return (RunCompile("SpecialGrillTemplate", new SpecGrillModel
                    {
                        KitchenOrder = order,
                        SgTag = sgTag,
                        PsgTag = psgTag,
                        OrderItemId = orderProductItem.Id,
                        cashName = cashName,
                        lineName = lineName
                    }), orderProductItem, (int)orderProductItem.Amount);

                }
            }
        }

        /// <summary>
        /// Renders the whole-order pick list through the PickListTemplate Razor template.
        /// </summary>
        public static string GeneratePickListDocument(IKitchenOrder order, IProductTagGroup sgTag, string lineName)
        {
            return RunCompile("PickListTemplate", new PickListModel
            {
                KitchenOrder = order,
                SgTag = sgTag,
                lineName = lineName
            });
        }

        /// <summary>
        /// Single place where template names and models are handed to RazorRunner.
        /// </summary>
        private static string RunCompile(string template, object model = null)
        {
            return RazorRunner.RazorRunner.RunCompile(template, model);
        }

        public static void UpdateRazorAssemblyReference(string brarovoApiAssemblyToUse, IEnumerable<string> allowedAssembliesReferences)
        {
            RazorRunner.RazorRunner.UpdateRazorAssemblyReference(brarovoApiAssemblyToUse, allowedAssembliesReferences);
        }

        /// <summary>
        /// Wraps the XML pick-list elements in a "doc" root element.
        /// </summary>
        public static Document GeneratePickListDocumentOld(IKitchenOrder order, IProductTagGroup sgTag, string lineName)
        {
            // Create document
            return new Document
            {
                // Create document markup
                Markup = new XElement("doc", GeneratePickListDocElementsOld(order, sgTag, lineName))
            };
        }

        /// <summary>
        /// Yields an XML grill slip only for items whose product has a tag in psgTag's group with
        /// value "Yes". Items with no remaining modifiers, or whose modifiers produce no lines, get
        /// no slip.
        /// </summary>
        public static IEnumerable<(Document, IKitchenOrderProductItem, int)> GenerateSpecGrillDocumentOld(IKitchenOrder order, IProductTagGroup sgTag, IProductTagGroup psgTag, string cashName, string lineName)
        {
            foreach (var orderProductItem in order.Items.OfType<IKitchenOrderProductItem>().Where(p => p.Product.ProductTags.Any(t => t.Group.Equals(psgTag) && t.Value == "Yes")))
            {
                // Each modifier's DefaultAmount is looked up in these groups with First, which
                // throws if the modifier product is not among them.
                var availableModifierGroups = orderProductItem.Product.GetGroupModifiers();

                // Regular modifier amounts are divided by the parent amount unless
                // AmountIndependentOfParentAmount is set. A deleted modifier counts as 0. Example:
                // parent amount 2 and modifier amount 4 give 2.
                var modifiers = orderProductItem.Modifiers
                    .Where(i => i.Product.Number != IgnoreModifierNumber)
                    .Select(i => new InternalModifier
                    {
                        Amount = (i.Deleted ? 0 : i.Amount) / (i.AmountIndependentOfParentAmount ? 1 : orderProductItem.Amount),
                        Name = i.Product?.GetKitchenName(),
                        DefaultAmount = availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount,
                        SmartGrill = i.Product.ProductTags.Any(t => t.Group.Equals(sgTag) && t.Value == "Enabled"),
                        modifier=i
                    })
                    .Concat(orderProductItem.ZeroAmountModifiersData
                                            .Where(i => i.Product.Number != IgnoreModifierNumber)
                                            .Select(i => new InternalModifier
                                            {
                                                Amount = 0,
                                                Name = i.Product.GetKitchenName(),
                                                DefaultAmount = availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount * (i.AmountIndependentOfParentAmount ? 1 : orderProductItem.Amount),
                                                SmartGrill = i.Product.ProductTags.Any(t => t.Group.Equals(sgTag) && t.Value == "Enabled"),
                                                modifier = i
                                            }))                    

                    .ToList();

                if (modifiers.Count == 0) continue;

                // Materialized once so the emptiness check and the document share the same
                // evaluated lines.
                var compressedModifiers = CompressedModifiers(modifiers).ToList();
                if (compressedModifiers.Count == 0) continue;
                yield return (
                    new Document
                    {
                        Markup = new XElement("doc", GenerateSpecGrillDocElements(order, orderProductItem, compressedModifiers, cashName, lineName))
                    },
                    orderProductItem,
                    (int)orderProductItem.Amount);
            }
        }



        /// <summary>
        /// Produces the old pick-list markup in order: header with order line and number, the item
        /// table, an optional locator or table label, then a footer with origin, line name and
        /// print time.
        /// </summary>
        private static IEnumerable<XElement> GeneratePickListDocElementsOld(IKitchenOrder order, IProductTagGroup sgTag, string lineName)
        {
            PluginContext.Log.Info("GeneratePick list for order: \r\n " + JsonConvert.SerializeObject(order, new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }));
            PluginContext.Log.Info("OrderType: " + order.OrderType?.Name);
            PluginContext.Log.Info("OriginName: " + order.OriginName);
            // Order type name by default, replaced by a source prefix for delivery origins.
            // Substring needs ExternalNumber to be at least four characters; shorter or null
            // throws.
            var orderLine = order.OrderType?.Name ?? "-";
            // ToOrderNumberString keeps only the last two digits, e.g. 123 prints "ЗАКАЗ: 23".
            var orderNumber = "ЗАКАЗ: " + order.Number.ToOrderNumberString();
            if ((order.OriginName!=null) && ya_order_sources.Contains(order.OriginName))
            {
                orderLine = "YE" + order.ExternalNumber.Substring(order.ExternalNumber.Length-4);
            }
            if ((order.OriginName!=null) && sm_order_sources.Contains(order.OriginName))
            {
                orderLine = "SM" + order.ExternalNumber.Substring(order.ExternalNumber.Length-4);
            }
            // Mobile orders keep the short number unless their order type is one of
            // mobile_order_types, in which case the full external number is shown.
            if ((order.OriginName!=null) && mobile_order_sources.Contains(order.OriginName) )
            {
                if (mobile_order_types.Contains(order.OrderType?.Name?.ToLower()))
                {
                    orderNumber = "ЗАКАЗ: " + order.ExternalNumber;
                }
            }
            yield return new XElement("f2",
                new XElement("table",
                    new XElement("columns",
                        new XElement("column"),
                        new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))),
                    new XElement("cells",
                            new XElement("ct", orderLine),
                            new XElement("ct", orderNumber)
                        )));
            yield return new XElement("line", new XAttribute("symbols", "="));
            // Three columns matching GetItemPositions, which emits cells in triples: right-aligned
            // amount, a one-character spacer, and the name.
            yield return new XElement("table",
                new XElement("columns",
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
                    new XElement("column", new XAttribute("width", 1)),
                    new XElement("column")),
                    new XElement("cells", GetItemPositions(order, sgTag)));

            var orderSection = order.Table.RestaurantSection;
            PluginContext.Log.Info($"OrderSection: {orderSection.Name} order.Tablie.Id={order.Table.Id} orderSection.TerminalGroup.Default.Id={orderSection.TerminalsGroup.DefaultTable.Id}");
            // Orders sitting on the terminal group's default table get no label. Otherwise a label
            // is printed only for the LOCATORS and TABLES sections.
            if (order.Table.Id != orderSection.TerminalsGroup.DefaultTable.Id)
            {
                if (orderSection.Name == "LOCATORS" || orderSection.Name == "TABLES" )
                {
                    switch (orderSection.Name)
                    {
                        case "LOCATORS":
                            yield return new XElement("center", new XElement("f1", "Локатор"));
                            break;
                        case "TABLES":
                            yield return new XElement("center", new XElement("f1", "Стол"));
                            break;

                        default:
                            throw new NotSupportedException($"Order #{order.Number} restaurant section \"{orderSection.Name}\" is not supported.");
                    }

                    // The "###" custom format prints no leading zeros, and a number 0 prints as an
                    // empty string.
                    yield return new XElement("center", new XElement("f2", order.Table.Number.ToString("###")));
                }                
            }

            yield return new XElement("line", new XAttribute("symbols", "="));

            yield return new XElement("table",
                new XElement("columns",
                    new XElement("column"),
                    new XElement("column"),
                    new XElement("column", new XAttribute("align", "left"), new XAttribute("autowidth", ""))),
                    new XElement("cells",
                        new XElement("ct", order.OriginName ?? "-"),
                        new XElement("ct", lineName),
                        new XElement("ct", DateTime.Now.ToString("dd/MM/yyy HH:mm:ss", CultureInfo.InvariantCulture))
                        )
                    );
            yield return new XElement("np");
        }



        /// <summary>
        /// Cells for the pick-list item table. Non-deleted product items, plus their separate
        /// modifiers as standalone lines, are grouped by parent group fast code. A null key, for
        /// products without a parent, sorts first. Within a group, lines are grouped and sorted by
        /// the product's own FastCode.
        /// </summary>
        private static IEnumerable<XElement> GetItemPositions(IKitchenOrder order, IProductTagGroup sgTag)
        {
            // Non-deleted product items are combined with their separate modifiers as standalone
            // lines, then grouped by the parent group's fast code and sorted by it.
            var productItemGroups = order.Items
                .Where(i => !i.Deleted)
                .OfType<IKitchenOrderProductItem>()
                .Select(i => ToInternalProduct(i, sgTag))
                .Concat(order.Items
                    .Where(i => !i.Deleted)
                    .OfType<IKitchenOrderProductItem>()
                    .SelectMany(i => i.Modifiers.Where(m => !m.Deleted && m.IsSeparate && m.Product.Number != IgnoreModifierNumber))
                    .Select(ToInternalProduct))
                .GroupBy(i => i.Product.GetTargetProductGroup())
                .OrderBy(g => g.Key);

            foreach (var targetProductGroup in productItemGroups)
            {
                foreach (var orderProductItemGroup in targetProductGroup.GroupBy(i => i.Product.FastCode).OrderBy(i => i.Key))
                {
                    PluginContext.Log.Info(JsonConvert.SerializeObject(orderProductItemGroup, new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    }));
                    // Lines with no modifier text are merged by name and their amounts summed.
                    // Example: two "BURGER" lines of 1 and 2 print a single row "3 | | BURGER".
                    foreach (var sizeGroup in orderProductItemGroup.Where(i => i.Modifiers.Length == 0).GroupBy(i => i.Name).OrderBy(i=>i.Key))
                    {
                        yield return new XElement("ct", (sizeGroup.Sum(i => i.Amount)).ToAmountString());
                        yield return new XElement("ct");
                        yield return new XElement("ct", sizeGroup.Key);
                    }
                    // Lines with modifier text are never merged. Each modifier line follows in the
                    // name column, with the two other cells left empty to keep the three-cell
                    // rhythm.
                    foreach (var orderProductItem in orderProductItemGroup.Where(i => i.Modifiers.Length > 0))
                    {
                        yield return new XElement("ct", orderProductItem.Amount.ToAmountString());
                        yield return new XElement("ct");
                        yield return new XElement("ct", orderProductItem.Name);
                        foreach (var modString in orderProductItem.Modifiers)
                        {
                            yield return new XElement("ct");
                            yield return new XElement("ct");
                            yield return new XElement("ct", modString);
                        }
                    }
                }

                // One linecell separator closes each parent-group block.
                yield return new XElement("linecell");
            }
        }



        /// <summary>
        /// Grill slip body. A deleted item gets a cancel marker under its name, and each modifier
        /// line is indented by one space. lineName is upper-cased, so it must not be null.
        /// </summary>
        private static IEnumerable<XElement> GenerateSpecGrillDocElements(IKitchenOrder order, IKitchenOrderProductItem productItem, List<string> modifiers, string cashName, string lineName)
        {
            yield return new XElement("center", new XElement("f2", order.Number.ToOrderNumberString()));
            yield return new XElement("line");
            yield return new XElement("center", $"ГРИЛЬ СЛИП   Время:  {DateTime.Now:HH:mm}");
            yield return new XElement("left", new XElement("f1", (order.OriginName?.ToUpper() ?? "-") + " " + lineName.ToUpper()));
            yield return new XElement("left", new XElement("f1", cashName));             
            yield return new XElement("left", new XElement("f1", productItem.Product?.GetKitchenName().ToUpper()));
            if (productItem.Deleted)
            {
                yield return new XElement("left", new XElement("f1", "***ОТМЕНА***"));
            }
            foreach(var item in modifiers)
            {
                yield return new XElement("left", new XElement("f1", $" {item}"));                
            }
        }

        /// <summary>
        /// "D2" pads to at least two digits and the last two are kept: 7 gives "07", 123 gives
        /// "23".
        /// </summary>
        private static string ToOrderNumberString(this int value)
        {
            var num = value.ToString("D2");
            return num.Substring(num.Length - 2);
        }

        /// <summary>
        /// Up to three decimals without trailing zeros: 2 gives "2", 1.50 gives "1.5".
        /// </summary>
        private static string ToAmountString(this decimal value)
        {
            return value.ToString("0.###");
        }

        /// <summary>
        /// A product item yields its own product. Any other item is cast to a compound item, and
        /// its primary component's product is used; an item of another type makes the cast throw.
        /// </summary>
        private static IProduct GetProduct(this IKitchenOrderCookingItem cookingItem)
        {
            return (cookingItem as IKitchenOrderProductItem)?.Product ?? ((IKitchenOrderCompoundItem)cookingItem).PrimaryComponent.Product;
        }

        /// <summary>
        /// Grouping key for pick lists: the fast code of the product's parent, or null when
        /// TryGetParent returns none.
        /// </summary>
        private static string GetTargetProductGroup(this IProduct product)
        {
            return product.TryGetParent()?.FastCode;
        }

        /// <summary>
        /// Product name followed by the upper-cased size kitchen name, or the bare name when there
        /// is no size. Non-product cooking items throw NotSupportedException.
        /// </summary>
        private static string GetCookingItemName(this IKitchenOrderCookingItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            var size = (item.Size != null ? item.Size.KitchenName : string.Empty).ToUpper();

            if (item is IKitchenOrderProductItem orderProductItem)
            {
                if (string.IsNullOrEmpty(size))
                {
                    return orderProductItem.Product?.GetKitchenName();
                }

                return orderProductItem.Product?.GetKitchenName() + " " + size;
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// A null product is logged and yields an empty string rather than null, so its line still
        /// passes the Name != null filter in ModifiersStrings.
        /// </summary>
        private static string GetKitchenName(this IProduct product)
        {
            if (product==null)
            {
                PluginContext.Log.Info("Product is null");
                return "";
            }
            return product.Name;
        }

        /// <summary>
        /// Turns each modifier into at most one instruction line by comparing Amount (A) with
        /// DefaultAmount (D). Examples: D=2, A=0 gives "БЕЗ X"; D=3, A=1 gives "Убрать 2 X"; D=1,
        /// A=2 gives "ДОП X"; D=0, A=3 gives "ДОБ 3 X". A equal to D, or a fractional difference
        /// below one, prints nothing.
        /// </summary>
        private static IEnumerable<string> ModifiersStrings(ICollection<InternalModifier> grp, bool compressed)
        {
            foreach (var amodifier in grp.Where(a=>a.Name!=null))
            {
                var isSmartGrill = amodifier.SmartGrill;
                // In compressed mode a removed smart-grill default is not printed on its own;
                // CompressedModifiers covers it with a summary line or the "ТОЛЬКО" line instead.
                var needRemoveDefaultSmart = amodifier.DefaultAmount > 0 && amodifier.Amount == 0 && (!compressed || !isSmartGrill);
                var needPartialRemoveDefaultSmart = amodifier.Amount > 0 && amodifier.Amount < amodifier.DefaultAmount && (amodifier.DefaultAmount - amodifier.Amount)>1;
                var needRemoveDefaultSmartOneFromSeveral = amodifier.Amount > 0 && amodifier.Amount < amodifier.DefaultAmount && (amodifier.DefaultAmount - amodifier.Amount)==1;
                var needExtraPartialDefaultSmart = amodifier.DefaultAmount > 0 && amodifier.Amount > amodifier.DefaultAmount && (amodifier.Amount-amodifier.DefaultAmount)>1;
                var needExtraOneFromSeveralSmart = amodifier.DefaultAmount > 0 && amodifier.Amount > amodifier.DefaultAmount && (amodifier.Amount - amodifier.DefaultAmount) == 1;                
                var needExtra = amodifier.DefaultAmount == 0 && amodifier.Amount > 1;
                var needSingle = amodifier.DefaultAmount == 0 && amodifier.Amount == 1;
                // Only in compressed mode does a smart-grill modifier left at its default print,
                // as "ТОЛЬКО X".
                var onlyIfSmartCompressed = amodifier.DefaultAmount > 0 && amodifier.Amount == amodifier.DefaultAmount && compressed && isSmartGrill;               
                if (needRemoveDefaultSmart || onlyIfSmartCompressed || needPartialRemoveDefaultSmart || needRemoveDefaultSmartOneFromSeveral || needExtraPartialDefaultSmart || needExtraOneFromSeveralSmart || needExtra || needSingle)
                {
                    var stringBuilder = new System.Text.StringBuilder();
                    if (needRemoveDefaultSmart)
                    {
                        stringBuilder.Append("БЕЗ ");
                    }
                    else if (needPartialRemoveDefaultSmart)
                    {
                        stringBuilder.Append($"Убрать {amodifier.DefaultAmount - amodifier.Amount} ");
                    }
                    else if (needRemoveDefaultSmartOneFromSeveral)
                    {
                        stringBuilder.Append("Убрать ");
                    }
                    else if (needExtraPartialDefaultSmart)
                    {
                        stringBuilder.Append($"Доп {amodifier.Amount-amodifier.DefaultAmount} ");
                    }
                    else if (needExtraOneFromSeveralSmart)
                    {
                        stringBuilder.Append("ДОП ");
                    }
                    else if (needExtra)
                    {
                        stringBuilder.Append($"ДОБ {amodifier.Amount} ");
                    }
                    else if (needSingle)
                    {
                        stringBuilder.Append("ДОБ ");
                    }
                    else if (onlyIfSmartCompressed)
                    {
                        stringBuilder.Append("ТОЛЬКО ");
                    }
                    stringBuilder.Append(amodifier.Name.ToUpper());
                    yield return stringBuilder.ToString();
                }                
            }
        }

        /// <summary>
        /// Counts smart-grill modifiers that have a default (availAll), how many are at default
        /// (availDef), and how many are fully removed (removeDef), then chooses the compressed or
        /// plain rendering. The result is lazy; strings are built when enumerated.
        /// </summary>
        private static IEnumerable<string> CompressedModifiers(ICollection<InternalModifier> grp)
        {
            int total = 0;
            int availAll = 0;
            int availDef = 0;
            int removeDef = 0;
            foreach (var item in grp)
            {
                if (item.SmartGrill && item.DefaultAmount>0)
                {
                    availAll++;
                    if (item.Amount==item.DefaultAmount)
                    {
                        availDef++;
                    } else if (item.Amount==0)
                    {
                        removeDef++;
                    }
                }
                total++;
            }
            // Every smart-grill default removed: their individual lines are suppressed and one
            // "*БЕЗ ЗАПРАВКИ" line is appended. Example: three such modifiers at 0 give
            // availAll=3, removeDef=3, availDef=0.
            if ((removeDef==availAll) && (availDef==0) && (availAll>0))
            {
                return ModifiersStrings(grp,true).Concat(new string[] { "*БЕЗ ЗАПРАВКИ"});
            }
            // Exactly one smart-grill default kept and the rest removed, none partially changed.
            // Example: ketchup at 1 with two others at 0 gives "ТОЛЬКО KETCHUP" and no "БЕЗ"
            // lines. Any other mix prints each removal plainly.
            if (((removeDef+availDef)==availAll) && (availDef==1) && (removeDef>0))
            {
                return ModifiersStrings(grp, true);
            } else
            {
                return ModifiersStrings(grp, false);
            }
        }



        /// <summary>
        /// Pick-list line for a product item. Its non-separate, non-deleted modifiers are reduced
        /// to strings here, while separate modifiers become their own lines in GetItemPositions.
        /// Here DefaultAmount is scaled by the parent amount unless independent, and Amount is
        /// taken as is.
        /// </summary>
        private static InternalProduct ToInternalProduct(IKitchenOrderProductItem item, IProductTagGroup sgTag)
        {
            var availableModifierGroups = item.Product.GetGroupModifiers();

            var modifiers = item.Modifiers.Where(i => !i.Deleted && !i.IsSeparate && i.Product.Number != IgnoreModifierNumber)
                .Select(i => new InternalModifier
                    {
                        Amount = i.Amount,
                        Name = i.Product.GetKitchenName(),
                        DefaultAmount = availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount * (i.AmountIndependentOfParentAmount ? 1 : item.Amount),
                        SmartGrill = i.Product.ProductTags.Any(t => t.Group.Equals(sgTag) && t.Value == "Enabled")
                }).Concat(item.ZeroAmountModifiersData.Where(i => i.Product.Number != IgnoreModifierNumber).Select(i => new InternalModifier
                {
                    Amount = 0,
                    Name = i.Product.GetKitchenName(),
                    DefaultAmount = availableModifierGroups.SelectMany(mg => mg.Items).First(m => m.Product.Equals(i.Product)).DefaultAmount,
                    SmartGrill = i.Product.ProductTags.Any(t => t.Group.Equals(sgTag) && t.Value == "Enabled")
                })).ToArray();


            return new InternalProduct
            {
                Product = item.Product,
                Amount = item.Amount,
                Modifiers = CompressedModifiers(modifiers).ToArray(),
                Name = item.GetCookingItemName()
            };
        }

        /// <summary>
        /// Pick-list line for a separate modifier: its own amount and name, with no modifier text,
        /// so identical names can merge in GetItemPositions.
        /// </summary>
        private static InternalProduct ToInternalProduct(IKitchenOrderModifierItem item)
        {
            return new InternalProduct
            {
                Product = item.Product,
                Amount = item.Amount,
                Modifiers = Array.Empty<string>(),
                Name = item.Product.GetKitchenName()
            };
        }
    }
}
