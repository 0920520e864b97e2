/*
 * Assigns each kitchen order to a queue for every queue type, picking the least-loaded active
 * queue. It then works out, for every configured terminal, whether the order and each of its items
 * may be viewed or bumped to a status, and stores the result as JSON external data on the kitchen
 * order. Balance is the entry point: with no stored data it builds queue assignments through
 * FindQueue, CalculateQueueCount and SetQueue, then UpdateOrderData builds action lists through
 * getOrderAction, ResolveActions and resolvePredicateForItem. UpdateKitchenOrderData writes only
 * when the data changed or has no hash, refreshes the plugin's shared kitchenOrdersCache and
 * starts a background printing check. Printing records a content hash per item on the shared
 * terminal objects from Config.Instance, so unchanged content is not printed twice.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Olap.Filters;
using Brarovo.Front.Api.CloudApi.Client.ExternalAnalytics.Model;
using System.Windows.Forms;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Olap.Extensions;
using Brarovo.Front.Api.KDSBalancerPlugin.Properties;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.V9Preview3;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    /// <summary>
    /// Static helpers with no fields of their own besides a key. Shared state lives in the
    /// Config.Instance terminal objects (printed-item records, order_ids) and in
    /// KDSBalancerPlugin.kitchenOrdersCache.
    /// </summary>
    public class Balancer
    {
        /// <summary>
        /// External data key whose value becomes the number printed on grill slips after the "КТ#"
        /// prefix.
        /// </summary>
        private const string OrderCashNumberKey = "ORDER_CASH_NUMBER";

        /// <summary>
        /// Returns a map from queue code to the number of current kitchen orders in that queue for
        /// the given queue type; FindQueue uses it to pick the least-loaded queue. If balancingMode
        /// is neither "Default" nor "BY_TERMINAL", the map is empty, every queue counts as zero,
        /// and FindQueue falls back to the lowest queue code.
        /// </summary>
        private static Dictionary<int, int> CalculateQueueCount(QueueType queue_type)
        {
            PluginContext.Log.Info("BalancingMode:" + Settings.Default.balancingMode);
            // Materialized once because both modes walk this list several times.
            var KVSOrders = PluginContext.Operations.GetKitchenOrders(true).ToList();
            PluginContext.Log.Info("Kitchen orders: " + KVSOrders.Count.ToString());

            Dictionary<int, int> QUEUES = new Dictionary<int, int>();
            
            PluginContext.Log.Info("Calculate for type: " + JsonConvert.SerializeObject(queue_type));
            if (Settings.Default.balancingMode == "Default")
            {
              // In Default mode an order counts only if its stored balancer data parses, it is
              // neither in Deleted state nor flagged deleted, and it still has a non-deleted item
              // in Idle status. Once every item has started cooking, the order no longer adds load
              // to its queue.
              var allOrdersQueues  = KVSOrders
               //Resolve all data
                .Select(a => (a, a.ExternalData?.ContainsKey("Brarovo.Front.Api.KDSBalancePlugin.Data") ?? false ? a.ExternalData["Brarovo.Front.Api.KDSBalancePlugin.Data"] : null))
                .Where(ctx => ctx.Item2 != null)
                .Select(ctx =>
                {
                    try
                    {
                        // Unparsable JSON gives a null pair that the next filter drops, so one bad
                        // record does not stop the count.
                        return (ctx.Item1, JsonConvert.DeserializeObject<KitchenOrderData>(ctx.Item2.Value));
                    }
                    catch (Exception ex)
                    {
                        return (ctx.Item1, (KitchenOrderData) null);
                    }
                })
                .Where(a => a.Item2 != null && a.Item2.order_state != OrderStatus.Deleted && !a.Item2.deleted)
                .Where(a => a.Item2 != null)
                .Where(a => a.Item1.Items.Any(x =>(!x.Deleted) && x.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle))
                .Select(a => a.Item2.queues.FirstOrDefault(x => x.query_type_code == queue_type.code)?.queue_code);
                
                // Here allOrdersQueues is a deferred query, not a list, so each Count below
                // re-runs the whole pipeline, deserialization included, once per distinct code.
                foreach (var code in allOrdersQueues.Where(x => x.HasValue).Distinct().ToList())
                {
                    // Distinct keeps Add from meeting a duplicate key. Example: codes [1, 1, 2,
                    // null] give {1: 2, 2: 1}; orders with no queue of this type (null) are not
                    // counted.
                    QUEUES.Add((int)code, allOrdersQueues.Count(a => a == code));
                }

                PluginContext.Log.Info("Queue: " + JsonConvert.SerializeObject(QUEUES));
            }

            if (Settings.Default.balancingMode == "BY_TERMINAL")
            {
                // Each balancingParameters entry has the form "queue|terminals": the part before
                // the bar is parsed as the queue code and the part after it is split on commas.
                // "3|T1,T2" gives queue 3 with terminals T1 and T2. A non-numeric queue or a
                // missing bar throws, which ends the whole Balance call in its catch. The
                // projection is lazy and is parsed again on each lookup below.
                var settings = Settings.Default.balancingParameters.Cast<string>().Select(a => new { queue = int.Parse(a.Split('|')[0]), terminalsCodes = a.Split('|')[1].Split(',').ToList() });
                var allOrdersQueues = KVSOrders
                  //Resolve all data
                  .Select(a => (a, a.ExternalData.ContainsKey("Brarovo.Front.Api.KDSBalancePlugin.Data") ? a.ExternalData["Brarovo.Front.Api.KDSBalancePlugin.Data"] : null))
                  .Where(ctx => ctx.Item2 != null)
                  .Select(ctx =>
                  {
                      try
                      {
                          return (ctx.Item1, JsonConvert.DeserializeObject<KitchenOrderData>(ctx.Item2.Value));
                      }
                      catch (Exception ex)
                      {
                          return (ctx.Item1, (KitchenOrderData) null);
                      }
                  })
                .Where(a => a.Item2 != null)
                 .Where(a => !a.Item2.deleted)
                 .Where(x => x.Item2.queues != null)
                 .Where(a =>
                 {
                     // An order counts toward its queue only if a terminal listed for that queue
                     // appears among the order-level actions or the actions of its non-deleted
                     // items. Example: the order is in queue 3, an item has an action on T2, and
                     // settings hold "3|T1,T2", so it counts. A queue with no settings entry gets
                     // an empty list, so its orders never count. Item cooking status plays no part
                     // in this mode.
                     var terminalsCodes = settings.FirstOrDefault(s => s.queue == a.Item2.queues?.FirstOrDefault(x => x.query_type_code == queue_type.code)?.queue_code)?.terminalsCodes ?? new List<string>();
                     return a.Item2.actions.Concat(a.Item2.items.Where(x => !x.deleted).SelectMany(x => x.actions)).Select(x => x.terminalCode).Distinct().Intersect(terminalsCodes).Count() > 0;
                 })
                  .ToList()
                  .Select(a => a.Item2.queues?.FirstOrDefault(x => x.query_type_code == queue_type.code)?.queue_code)
                  .ToList();

                foreach (var code in allOrdersQueues.Where(x => x.HasValue).Distinct().ToList())
                {
                    QUEUES.Add((int)code, allOrdersQueues.Count(a => a == code));
                }

                PluginContext.Log.Info("Queue: " + JsonConvert.SerializeObject(QUEUES));
            }

            return QUEUES;
        }

        /// <summary>
        /// Prints to the dish printer of the terminal's restaurant section according to
        /// terminal.printingStatus: 0 prints nothing, 2 prints one pick list for the order, and 1
        /// prints grill slips. data holds the order's queue assignments and is used only to find
        /// the queue name shown on the document. id picks the dish for the older slip path. Every
        /// exception is logged and swallowed.
        /// </summary>
        public static void PrintKitchenOrder(IKitchenOrder kitchenOrder, Terminal terminal, List<KitchenOrderAdditionalData> data, Guid? id = null)
        {
            try
            {
                if (data == null)
                {
                    return;
                }
                // SingleOrDefault throws if two tag groups share the name, and the outer catch
                // then skips printing entirely.
                var smartGrillTagGroup = PluginContext.Operations.GetProductTagGroups().SingleOrDefault(ptg => ptg.Name == "SmartGrill");
                var printGrillSlipTagGroup = PluginContext.Operations.GetProductTagGroups().SingleOrDefault(ptg => ptg.Name == "PrintGrillSlip");
                if (terminal.printingStatus == 0)
                {
                    return;
                }

                PluginContext.Log.Info("Printing on " + terminal.code + " status: " + terminal.printingStatus.ToString());

                // A terminal with no printingSection passes Guid.Empty to the section lookup.
                var printer = PluginContext.Operations.TryGetDishPrinter(PluginContext.Operations.GetRestaurantSectionById(terminal.printingSection.GetValueOrDefault()), false);
                PluginContext.Log.Info("Printer: " + printer?.Id);
                if (printer == null)
                {
                    return;
                }
                // Only the first queue code the terminal shows is used. queueName stays null when
                // no assignment or configured queue matches.
                var queue = data.FirstOrDefault(x => x.queue_code == terminal.ordersPredicate.showQueueCodes.FirstOrDefault());
                var queueName = Config.Instance.queueGroups.FirstOrDefault(a => a.code == queue?.group_code)?.queues
                    .FirstOrDefault(a => a.code == queue?.queue_code)?.name;

                if (terminal.printingStatus == 2)
                {
                    PluginContext.Log.Info("OrderSection: " + kitchenOrder.Table?.RestaurantSection?.Name);
                    // Новая печать
                    if (Settings.Default.UseReceiptTemplate)
                    {
                        // The generated markup is a string parsed into XElement; malformed markup
                        // throws and ends up in the outer catch.
                        var markup = PrintDocumentGenerator.GeneratePickListDocument(kitchenOrder, smartGrillTagGroup, queueName);
                        PluginContext.Log.Info($"Printing pick list on terminal {terminal.code} for order {kitchenOrder.Number}: " + JsonConvert.SerializeObject(markup));
                        PluginContext.Operations.Print(printer, new Document
                        {
                            Markup = XElement.Parse(markup)
                        });
                    }
                    else
                    {
                        // Старая печать
                        var document = PrintDocumentGenerator.GeneratePickListDocumentOld(kitchenOrder, smartGrillTagGroup, queueName);
                        PluginContext.Log.Info($"Printing pick list on terminal {terminal.code} for order {kitchenOrder.Number}: " + JsonConvert.SerializeObject(document));
                        PluginContext.Operations.Print(printer, document);
                    }
                }

                // When the key is absent the concatenation treats null as empty, so the slip
                // number is just the prefix.
                var cashNumber = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(kitchenOrder, OrderCashNumberKey);
                var cashTmpNumber = "КТ#" + cashNumber;
                if (terminal.printingStatus == 1)
                {
                    if (Settings.Default.UseReceiptTemplate)
                    {
                        // In this path every slip the generator yields is printed count times.
                        // terminal and id go to the generator, and no printed-history check is
                        // made here.
                        foreach (var (markup, dish, count) in PrintDocumentGenerator.GenerateSpecGrillDocument(kitchenOrder,
                                            smartGrillTagGroup, printGrillSlipTagGroup, cashTmpNumber, queueName,
                                            terminal, id))
                        {
                            PluginContext.Log.Info("Printing spec grill: " + JsonConvert.SerializeObject(dish, new JsonSerializerSettings()
                            {
                                ReferenceLoopHandling =
                                                      ReferenceLoopHandling.Ignore
                            }) + "\r\n" + JsonConvert.SerializeObject(markup));
                            for (var i = 0; i < count; i++)
                            {
                                PluginContext.Operations.Print(printer, new Document
                                {
                                    Markup = XElement.Parse(markup)
                                });
                            }
                        }
                    }
                    else
                    {
                        // Старая печать
                        foreach (var (markup, dish, count) in PrintDocumentGenerator.GenerateSpecGrillDocumentOld(kitchenOrder,
                            smartGrillTagGroup, printGrillSlipTagGroup, cashTmpNumber, queueName))
                        {
                            // This path prints only the slip for the dish whose id was passed, so
                            // id must be set; a null id throws and the outer catch only logs it.
                            if (dish.Id != id.Value)
                            {
                                continue;
                            }
                            // A deleted dish is printed at most once per terminal: its id is
                            // recorded before printing, and later calls skip it at the check
                            // below.
                            if (terminal.printedDeleteItems == null)
                            {
                                terminal.printedDeleteItems = new List<Guid>();
                            }
                            if (terminal.printedDeleteItems.Contains(dish.Id))
                            {
                                continue;
                            }
                            if (dish.Deleted)
                            {
                                terminal.printedDeleteItems.Add(dish.Id);
                            }
                            // The fingerprint is the MD5 of the dish's JSON. A dish is printed
                            // again only when its serialized content differs from what was last
                            // recorded for its id on this terminal, for example after an amount
                            // change. The record is updated before printing, so a failed print
                            // still counts as printed.
                            var code = KDSBalancerPlugin.CreateMD5(JsonConvert.SerializeObject(dish, new JsonSerializerSettings()
                            {
                                ReferenceLoopHandling =
                                                      ReferenceLoopHandling.Ignore
                            }));
                            // printedKitchenOrders must already exist here; CheckPrinting calls
                            // IsItemPrintedOnTerminal first, and that method creates the
                            // dictionary.
                            if (terminal.printedKitchenOrders.ContainsKey(dish.Id))
                            {
                                if (terminal.printedKitchenOrders[dish.Id] == code)
                                {
                                    continue;
                                }
                                else
                                {
                                    terminal.printedKitchenOrders[dish.Id] = code;
                                }
                            }
                            else
                            {
                                terminal.printedKitchenOrders.Add(dish.Id, code);
                            }
                            PluginContext.Log.Info("Printing spec grill: " + JsonConvert.SerializeObject(dish, new JsonSerializerSettings()
                            {
                                ReferenceLoopHandling =
                                                      ReferenceLoopHandling.Ignore
                            }) + "\r\n" + JsonConvert.SerializeObject(markup));
                            for (var i = 0; i < count; i++)
                            {
                                PluginContext.Operations.Print(printer, new Document
                                {
                                    Markup = (XElement)markup
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Order-level variant: hashes the JSON of the order's whole item list and reports true
        /// only when the entry stored under the order id holds the same hash. It creates the
        /// terminal's dictionary when missing.
        /// </summary>
        private static bool IsItemPrintedOnTerminal(Terminal terminal, IKitchenOrder order)
        {
            var food = order.Items;
            if (terminal.printedKitchenOrders == null)
            {
                terminal.printedKitchenOrders = new Dictionary<Guid, string>();
            }
            var code = KDSBalancerPlugin.CreateMD5(JsonConvert.SerializeObject(food, new JsonSerializerSettings()
            {
                ReferenceLoopHandling =
                                                      ReferenceLoopHandling.Ignore
            }));
            if (terminal.printedKitchenOrders.ContainsKey(order.Id) && terminal.printedKitchenOrders[order.Id] == code)
            {
                return true;

            }
            return false;
        }

        /// <summary>
        /// Entry point for one kitchen order. A null data means no queue assignment exists yet, so
        /// queues are found and initial states stored first. Data with clear set removes the order
        /// from the shared cache and stops. Otherwise the effective order state is derived and all
        /// terminal actions are rebuilt and stored. Any exception is logged and swallowed.
        /// </summary>
        public static void Balance(KitchenOrderData data, IKitchenOrder k_order, IOrder baseorder)
        {
            try
            {
                PluginContext.Log.Info("Balance order: " + k_order.Id.ToString() + ", number: " + k_order.Number.ToString());
                if (data == null)
                {
                    PluginContext.Log.Info("Data is null, find queue");
                    // Kitchen ids as strings, one per item, duplicates kept; they are matched
                    // against the queue types' cookingPlaces and the queues'
                    // restrictedProductionPlaces.
                    var places = k_order.Items.Select(a => a.Kitchen.Id.ToString()).ToList();
                    var source = k_order.OriginName;
                    var queue_datas = new List<KitchenOrderAdditionalData>();
                    foreach (var type in Config.Instance.queueTypes)
                    {
                        // A queue type applies if it uses all cooking places, or if its list
                        // shares at least one place with the order. Example: cookingPlaces [A]
                        // with order places [B, C] skips the type. A type with neither setting is
                        // ignored.
                        if (type.useAllCookingPlaces || type.cookingPlaces != null)
                        {
                            if (!type.useAllCookingPlaces)
                            {
                                // true means no overlap, so the type does not apply to this order.
                                var intersect = type.cookingPlaces?.Intersect(places).Count() == 0;
                                if (intersect == true)
                                {
                                    continue;
                                }
                            }
                            // Each call recounts queue loads over all kitchen orders, so the cost
                            // grows with the number of applicable types.
                            var (group, queue) = FindQueue(k_order, source, places, type);

                            if (group == null || queue == null)
                            {
                                PluginContext.Log.Error("For queue type " + type.id + " there is no queue!");
                                continue;
                            }
                            PluginContext.Log.Info($"SetQueuu for order {k_order.Number}, group {JsonConvert.SerializeObject(group)}, queue {JsonConvert.SerializeObject(queue)}");
                            queue_datas.Add(new KitchenOrderAdditionalData
                            {
                                group_code = group.code,
                                queue_code = queue.code,
                                query_type_code = type.code
                            });
                        }
                    }
                    // SetQueue stores only the initial state history; the returned data is
                    // persisted further down through UpdateOrderData.
                    data = SetQueue(k_order.Id, queue_datas);
                }
                if (data.clear)
                {
                    KDSBalancerPlugin.kitchenOrdersCache.TryRemove(k_order.Id, out var _);
                    return;
                }
                PluginContext.Log.Info("Data is " + JsonConvert.SerializeObject(data));


                // The live order's status wins; the last stored state is used only when the base
                // order is not available.
                var state = baseorder != null ? baseorder.Status : data.order_state;
                var IsSkipCarKey = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(k_order.Id, "IsSkipCarKey");
                // A fully paid order is treated as Closed even before the POS closes it, provided
                // it has no IsSkipCarKey data. Example: ResultSum 500 and ProcessedPaymentsSum 500
                // with status New give Closed, which lets bump rules gated on payment pass.
                if (baseorder != null && IsSkipCarKey is null && baseorder.ProcessedPaymentsSum == baseorder.ResultSum && baseorder.Status != OrderStatus.Closed && baseorder.Status != OrderStatus.Deleted)
                {
                    state = OrderStatus.Closed;
                }
                // Only the first payment's type drives the per-payment display settings; a payment
                // that is not an IPaymentItem gives null.
                var payment_type = ((baseorder != null) ? baseorder.Payments.FirstOrDefault() : null) as IPaymentItem;
                PluginContext.Log.Info("OrderStatus before: " + state.ToString());
                PluginContext.Log.Info("IsSkipCarKey: " + IsSkipCarKey);
                // isScipCarKey is true whenever the key exists, whatever its value.
                UpdateOrderData(k_order, baseorder, data, state, payment_type?.Type.Id, null, IsSkipCarKey != null);
                // Reloaded only for the log line; a vanished order is logged as Deleted.
                baseorder = PluginContext.Operations.TryGetOrderById(k_order.BaseOrderId);
                PluginContext.Log.Info("OrderStatus after: " + ((baseorder != null) ? baseorder.Status : OrderStatus.Deleted).ToString());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Builds fresh balancer data in Queued state holding every queue assignment, with the
        /// first one as the primary queue. It also writes a separate state-history record under the
        /// States key: one Idle entry for the order and one entry per item with its current status.
        /// Items that are not products get a null name, an empty product id and quantity 0.
        /// </summary>
        private static KitchenOrderData SetQueue(Guid id, List<KitchenOrderAdditionalData> kitchenOrderAdditionalData)
        {
            var kitchenOrder = PluginContext.Operations.GetKitchenOrderById(id);
            var kitchenOrderData = new KitchenOrderData()
            {
                actions = new List<KVSAction>(),
                items = new List<KitchenOrderItemData>(),
                state = (int)QueueItemState.Queued,
                queues = kitchenOrderAdditionalData,
                deleted_items = new List<DeletedItemState>(),
                deleted = false,
                queue = kitchenOrderAdditionalData.FirstOrDefault()
            };

            var kitchenOrderStateData = new KitcheOrderStateData()
            {
                states = new List<StateHistory>
                {
                    new StateHistory
                    {
                        state = (int)KitchenOrderItemProcessingStatus.Idle,
                        changed = DateTime.Now
                    }
                },
                item_states = kitchenOrder.Items.Select(a => new ItemStateDate
                {
                    id = a.Id,
                    name = (a as IKitchenOrderProductItem)?.Product.Name,
                    productId = a is IKitchenOrderProductItem ? (a as IKitchenOrderProductItem).Product.Id : Guid.Empty,
                    productQty = (a as IKitchenOrderProductItem)?.Amount ?? 0,
                    states = new List<StateHistory> { new StateHistory
                    {
                        changed = DateTime.Now,
                        state =  (int)a.ProcessingStatus,
                        terminal = ""
                    } }
                }).ToList()
            };

            PluginContext.Log.Info("SetInitialStates " + JsonConvert.SerializeObject(kitchenOrderStateData));

            PluginContext.Operations.AddOrUpdateKitchenOrderExternalData(PluginContext.Operations.GetKitchenOrderById(id), "Brarovo.Front.Api.KDSBalancePlugin.States", new ExternalDataItem(JsonConvert.SerializeObject(kitchenOrderStateData), true));

            return kitchenOrderData;
        }
        /// <summary>
        /// Gathers actions keyed by the order id, each item id and each separate modifier id. For
        /// each terminal it computes the order-level resolution and the effective terminal code,
        /// which may be a backup. Item actions are computed only when both are non-null. The
        /// order-level action is added when some item matched or the terminal shows empty orders.
        /// Several inactive terminals can map to the same backup code; their resolutions are then
        /// merged with getBesResolution. The assembled lists go to UpdateKitchenOrderData.
        /// </summary>
        public static KitchenOrderData UpdateOrderData(IKitchenOrder k_order, IOrder order, KitchenOrderData kitchen_order_data, OrderStatus state, Guid? paymentTypeId, String index, bool isScipCarKey)
        {
            PluginContext.Log.Info("UpdateOrderData for order " + k_order.Id.ToString() + ", number: " + k_order.Number.ToString());
            Dictionary<Guid, List<KVSAction>> actions = new Dictionary<Guid, List<KVSAction>>();
            actions.Add(k_order.Id, new List<KVSAction>());
            foreach (var food in k_order.Items)
            {
                // Item and separate-modifier ids must be distinct from each other and from the
                // order id; a repeated id makes Add throw.
                actions.Add(food.Id, new List<KVSAction>());
                if (food is IKitchenOrderProductItem)
                {
                    foreach (var mod in (food as IKitchenOrderProductItem).Modifiers.Where(a => a.IsSeparate))
                    {
                        actions.Add(mod.Id, new List<KVSAction>());
                    }
                }
            }

            foreach (var terminal in Config.Instance.terminals)
            {
                var resolution = getOrderAction(k_order, terminal, state, paymentTypeId, kitchen_order_data, order, isScipCarKey);

                string terminalCode = getBackupTerminalCode(terminal, k_order.Id);

                // check starts as "no item matched yet" and is threaded through every
                // ResolveActions call, which returns false once any item gets an action on this
                // terminal.
                var check = true;
                if (resolution != null && terminalCode != null)
                {
                    foreach (var item in k_order.Items)
                    {
                        // For a deleted item, the status saved in deleted_items replaces the live
                        // status in predicate matching; when none was saved, the live status is
                        // used.
                        check = ResolveActions(actions, terminal, terminalCode, check,
                        item, item.Deleted ? kitchen_order_data.deleted_items?.FirstOrDefault(a => a.id == item.Id)?.state : null,
                        state, k_order, order, isScipCarKey);

                        foreach (var mod in (item as IKitchenOrderProductItem)?.Modifiers.Where(a => a.IsSeparate) ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                        {
                            check = ResolveActions(actions, terminal, terminalCode, check,
                            mod, mod.Deleted ? kitchen_order_data.deleted_items?.FirstOrDefault(a => a.id == mod.Id)?.state : null,
                            state, k_order, order, isScipCarKey);
                        }
                    }

                    // An order-level action is merged into an existing one for the same code so
                    // that a backup terminal serving several terminals keeps the strongest access.
                    if (!check || terminal.showEmptyOrders)
                    {
                        var action = actions[k_order.Id].FirstOrDefault(a => a.terminalCode == terminalCode);
                        if (action != null)
                        {
                            action.accessLevel = getBesResolution(resolution, action.accessLevel);
                        }
                        else
                        {
                            actions[k_order.Id].Add(new KVSAction
                            {
                                terminalCode = terminalCode,
                                accessLevel = resolution
                            });
                        }
                    }
                }
            }

            // Flattens each item followed by its separate modifiers. A modifier carries its parent
            // id and counts as deleted when either it or its parent is deleted.
            var data = k_order.Items.SelectMany(item =>
            {
                var items = new List<KitchenOrderItemData>();
                items.Add(new KitchenOrderItemData
                {
                    id = item.Id,
                    item = item,
                    deleted = item.Deleted,
                    actions = (actions.ContainsKey(item.Id) ? actions[item.Id] : new List<KVSAction>()).ToList()
                });
                foreach (var mod in (item as IKitchenOrderProductItem)?.Modifiers.Where(a => a.IsSeparate) ?? Enumerable.Empty<IKitchenOrderModifierItem>())
                {
                    items.Add(new KitchenOrderItemData
                    {
                        id = mod.Id,
                        item = mod,
                        deleted = item.Deleted || mod.Deleted,
                        parentItemId = item.Id,
                        actions = actions.ContainsKey(mod.Id) ? actions[mod.Id] : new List<KVSAction>()
                    });
                }
                return items;
            });

            // The lazy SelectMany is materialized here, after all actions are final.
            return UpdateKitchenOrderData(k_order.Id, actions.ContainsKey(k_order.Id) ? actions[k_order.Id] : new List<KVSAction>(), data.ToList(), state, index, kitchen_order_data);
        }

        /// <summary>
        /// Modifier overload: the first entry in terminal.mainItemsPredicates that resolves for the
        /// item wins. A match adds or merges an action for terminalCode and returns false. Without
        /// a match, isEmptyOrder is returned unchanged.
        /// </summary>
        private static bool ResolveActions(Dictionary<Guid, List<KVSAction>> actions, Terminal terminal, string terminalCode, bool isEmptyOrder,
        IKitchenOrderModifierItem item, int? processing_status, OrderStatus state, IKitchenOrder k_order, IOrder order, bool isScipCarKey)
        {
            PredicateResolution resolution = null;
            // The item id must have been registered in UpdateOrderData; otherwise the indexer
            // throws KeyNotFoundException.
            var action = actions[item.Id].FirstOrDefault(a => a.terminalCode == terminalCode);
            foreach (var mainitems in terminal.mainItemsPredicates)
            {
                var main_resolution = resolvePredicateForItem(item, mainitems, processing_status, terminal, state, k_order, order, isScipCarKey);
                if (main_resolution != null)
                {
                   
                    resolution = main_resolution;
                    break;
                }
            }
            if (resolution != null)
            {
                isEmptyOrder = false;
                if (action != null)
                {
                    action.accessLevel = getBesResolution(resolution, action.accessLevel);
                }
                else
                {
                    actions[item.Id].Add(new KVSAction
                    {
                        accessLevel = resolution,
                        terminalCode = terminalCode
                    });
                }
            }

            return isEmptyOrder;
        }

        /// <summary>
        /// Same logic as the modifier overload, for cooking items.
        /// </summary>
        private static bool ResolveActions(Dictionary<Guid, List<KVSAction>> actions, Terminal terminal, string terminalCode, bool isEmptyOrder, 
        IKitchenOrderCookingItem item, int? processing_status, OrderStatus state, IKitchenOrder k_order, IOrder order, bool isScipCarKey)
        {
            PredicateResolution resolution = null;
            var action = actions[item.Id].FirstOrDefault(a => a.terminalCode == terminalCode);
            foreach (var mainitems in terminal.mainItemsPredicates)
            {
                var main_resolution = resolvePredicateForItem(item, mainitems, processing_status, terminal, state, k_order, order, isScipCarKey);
                if (main_resolution != null)
                {
                   
                    resolution = main_resolution;
                    break;
                }
            }
            if (resolution != null)
            {
                isEmptyOrder = false;
                if (action != null)
                {
                    action.accessLevel = getBesResolution(resolution, action.accessLevel);
                }
                else
                {
                    actions[item.Id].Add(new KVSAction
                    {
                        accessLevel = resolution,
                        terminalCode = terminalCode
                    });
                }
            }

            return isEmptyOrder;
        }


        /// <summary>
        /// Overwrites the actions, items, deleted, paid and state fields of the stored or passed
        /// data. It writes to the kitchen order only when the serialized form changed or no hash is
        /// set yet. The object is mutated in place either way, so a caller's instance always
        /// reflects the new values.
        /// </summary>
        private static KitchenOrderData UpdateKitchenOrderData(Guid id, List<KVSAction> kVSActions, List<KitchenOrderItemData> kitchenOrderItemDatas,
        OrderStatus status, string index = null, KitchenOrderData kitchenOrderData = null)
        {
            PluginContext.Log.Info("UpdateKitchenOrderData");
            var orderData = kitchenOrderData ?? GetKitchenOrderData(id);
            // Serialized before the assignments so the comparison below can detect changes; the
            // live item objects inside items are part of this JSON.
            var before_changes = JsonConvert.SerializeObject(orderData, new JsonSerializerSettings { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            orderData.actions = kVSActions;
            orderData.items = kitchenOrderItemDatas;
            orderData.deleted = status == OrderStatus.Deleted;
            orderData.paid = status == OrderStatus.Closed;
            orderData.order_state = status;

            var after_changes = JsonConvert.SerializeObject(orderData, new JsonSerializerSettings { Formatting = Formatting.Indented, ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            var kitchenOrder = PluginContext.Operations.GetKitchenOrderById(id);
            // An empty hash forces the first write even when nothing else differs.
            if (after_changes != before_changes || string.IsNullOrEmpty(orderData.hash))
            {
                foreach (var item in orderData.items)
                {
                    if (item.actions.Count == 0)
                    {
                        PluginContext.Log.Info("No action for item: " + JsonConvert.SerializeObject(item.item, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    }
                }

                // When index is given, only the index and a colon are logged; the JSON is logged
                // only when index is null.
                PluginContext.Log.Info(index != null ? index + ":" : $"Update external data (order number {kitchenOrder.Number}): " + after_changes);
                // The hash is set before NotifyKvs serializes the data, so the stored JSON carries
                // it.
                orderData.hash = KDSBalancerPlugin.CreateMD5(JsonConvert.SerializeObject(KDSBalancerPlugin.GetDataForHash(kitchenOrder, orderData, PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId)), new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                // Not awaited: printing runs on the thread pool while the data is stored, and
                // Balance can return before printing finishes.
                Task.Run(() =>
                {
                    CheckPrinting(id, orderData);
                });
                NotifyKvs(PluginContext.Operations.GetKitchenOrderById(id), new ExternalDataItem(JsonConvert.SerializeObject(orderData), true), orderData);
            }
            else
            {
                PluginContext.Log.Info("Data not changed");
            }

            return orderData;
        }
        /// <summary>
        /// Updates the shared cache first, then writes the data under the key that
        /// GetKitchenOrderData and CalculateQueueCount read.
        /// </summary>
        public static void NotifyKvs(IKitchenOrder kitchenOrder, ExternalDataItem externalDataItem, KitchenOrderData data)
        {
            KDSBalancerPlugin.kitchenOrdersCache[kitchenOrder.Id] = new Tuple<IKitchenOrder, KitchenOrderData>(kitchenOrder, data);

            PluginContext.Operations.AddOrUpdateKitchenOrderExternalData(kitchenOrder, "Brarovo.Front.Api.KDSBalancePlugin.Data", externalDataItem);
        }
        /// <summary>
        /// Re-reads the order so printing uses its current items. For every stored item, each
        /// terminal it has an action on is checked, and the item is printed there unless its
        /// current content was already recorded. Only terminals with printingStatus 1 are handled
        /// here.
        /// </summary>
        private static void CheckPrinting(Guid kitchenOrderId, KitchenOrderData data)
        {
            PluginContext.Log.Info("Check printing for order " + kitchenOrderId.ToString());

            var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(kitchenOrderId);

            if (kitchenOrder == null)
            {
                return;
            };

            foreach (var item in data.items)
            {
                foreach (var action in item.actions)
                {
                    // The action's code may be a backup terminal's code, so the lookup finds the
                    // terminal that actually serves the order.
                    var terminal = Config.Instance.terminals.FirstOrDefault(a => a.code == action.terminalCode);
                    if (terminal.printingStatus == 1)
                    {
                        // Print checks of several orders can run at once, so each check and print
                        // locks the terminal whose printed lists it changes. Separate modifiers are
                        // not cooking items of the order and get no slip of their own.
                        lock (terminal)
                        {
                            var cookingItem = kitchenOrder.Items.FirstOrDefault(a => a.Id == item.id);
                            if (cookingItem != null && !IsItemPrintedOnTerminal(terminal, cookingItem))
                            {
                                PrintKitchenOrder(kitchenOrder, terminal, data.queues, item.id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the hash stored under this item's id equals the MD5 of the item's
        /// current JSON, so any serialized change, such as status or amount, makes it false. It
        /// creates the terminal's dictionary when missing, which PrintKitchenOrder relies on.
        /// </summary>
        private static bool IsItemPrintedOnTerminal(Terminal terminal, IKitchenOrderCookingItem item)
        {
            if (terminal.printedKitchenOrders == null)
            {
                terminal.printedKitchenOrders = new Dictionary<Guid, string>();
            }
            var food = JsonConvert.SerializeObject(item, new JsonSerializerSettings()
            {
                ReferenceLoopHandling =
                                                      ReferenceLoopHandling.Ignore
            });
            PluginContext.Log.Info("#######################Check item for printed on terminal " + terminal.code + "\r\n" + food);
            var code = KDSBalancerPlugin.CreateMD5(food);
            if (terminal.printedKitchenOrders.ContainsKey(item.Id) && terminal.printedKitchenOrders[item.Id] == code)
            {
                return true;

            }
            return false;
        }

        private static PredicateResolution getBesResolution(params PredicateResolution[] resolutions)
        {
            // Scores 10 for Bump plus the bump status code, and the highest score wins. Example:
            // View with no code scores 0 and Bump to code 3 scores 13, so the Bump wins.
            // OrderByDescending is stable, so on a tie the first argument wins; callers pass the
            // new resolution first.
            return resolutions.OrderByDescending(a => (a.action == KVSAccessLevel.Bump ? 10 : 0) + (a.bumpToStatusCode ?? 0)).FirstOrDefault();
        }

        /// <summary>
        /// A predicate applies only when its production place code equals the item's kitchen id as
        /// a string. An optional status filter is then checked, using the processing_status
        /// override when given, before the result becomes View or Bump. Null means the predicate
        /// does not apply.
        /// </summary>
        private static PredicateResolution resolvePredicateForItem(IKitchenOrderCookingItem item, MainItemsPredicate predicate, int? processing_status, Terminal terminal, OrderStatus state, IKitchenOrder k_order, IOrder order, bool IsSkipCarKey)
        {
            PredicateResolution res = null;
            if (predicate.productionPlaceCode == item.Kitchen.Id.ToString())
            {
                if (predicate.preparationStatusCode != null)
                {
                    var statusCode = getPreparationItemStatusCode(predicate.preparationStatusCode);
                    // An unknown status name maps to null and never equals an int, so such a
                    // predicate never matches. QUEUED and READY_FOR_COOKING both match Idle.
                    if (statusCode != (processing_status ?? (int)item.ProcessingStatus))
                    {
                        return res;
                    }
                }

                if (!string.IsNullOrEmpty(predicate.bumpToStatusCode))
                {
                    if (!terminal.bumpUnpaidOrders)
                    {
                        PluginContext.Log.Info($"BumpToStatusCode: {predicate.bumpToStatusCode}, order status:{state}, bumpUnpaidOrders: {terminal.bumpUnpaidOrders}");

                        // With bumping of unpaid orders off, Bump is granted only when the state
                        // is Closed or Deleted, or when payments equal the total and the skip key
                        // is off. Example: state New, processed 300 of 500 gives View. With no
                        // order both sums are null and compare equal, so only the skip key can
                        // force View.
                        if (state != OrderStatus.Closed && state != OrderStatus.Deleted && (order?.ProcessedPaymentsSum != order?.ResultSum || IsSkipCarKey == true))
                        {
                            res = new PredicateResolution
                            {
                                action = KVSAccessLevel.View
                            };
                        }
                        else
                        {
                            res = new PredicateResolution
                            {
                                action = KVSAccessLevel.Bump,
                                bumpToStatusCode = getPreparationItemStatusCode(predicate.bumpToStatusCode)
                            };
                        }

                    }
                    else
                    {
                        res = new PredicateResolution
                        {
                            action = KVSAccessLevel.Bump,
                            bumpToStatusCode = getPreparationItemStatusCode(predicate.bumpToStatusCode)
                        };
                    }
                }
                else
                {
                    res = new PredicateResolution
                    {
                        action = KVSAccessLevel.View
                    };
                }

            }
            return res;
        }

        /// <summary>
        /// Same matching as the cooking-item overload, for separate modifiers.
        /// </summary>
        private static PredicateResolution resolvePredicateForItem(IKitchenOrderModifierItem item, MainItemsPredicate predicate, int? processing_status, Terminal terminal, OrderStatus state, IKitchenOrder k_order, IOrder order, bool IsSkipCarKey)
        {
            PredicateResolution res = null;
            if (predicate.productionPlaceCode == item.Kitchen.Id.ToString())
            {
                if (predicate.preparationStatusCode != null)
                {
                    var statusCode = getPreparationItemStatusCode(predicate.preparationStatusCode);
                    if (statusCode != (processing_status ?? (int)item.ProcessingStatus))
                    {
                        return res;
                    }
                }

                if (!string.IsNullOrEmpty(predicate.bumpToStatusCode))
                {
                    if (!terminal.bumpUnpaidOrders)
                    {
                        PluginContext.Log.Info($"BumpToStatusCode: {predicate.bumpToStatusCode}, order status:{state}, bumpUnpaidOrders: {terminal.bumpUnpaidOrders}");

                        if (state != OrderStatus.Closed && state != OrderStatus.Deleted && (order?.ProcessedPaymentsSum != order?.ResultSum || IsSkipCarKey == true))
                        {
                            res = new PredicateResolution
                            {
                                action = KVSAccessLevel.View
                            };
                        }
                        else
                        {
                            res = new PredicateResolution
                            {
                                action = KVSAccessLevel.Bump,
                                bumpToStatusCode = getPreparationItemStatusCode(predicate.bumpToStatusCode)
                            };
                        }

                    }
                    else
                    {
                        res = new PredicateResolution
                        {
                            action = KVSAccessLevel.Bump,
                            bumpToStatusCode = getPreparationItemStatusCode(predicate.bumpToStatusCode)
                        };
                    }
                }
                else
                {
                    res = new PredicateResolution
                    {
                        action = KVSAccessLevel.View
                    };
                }

            }
            return res;
        }

        /// <summary>
        /// Maps configured status names to item processing statuses; both QUEUED and
        /// READY_FOR_COOKING map to Idle, and unknown names give null.
        /// </summary>
        private static int? getPreparationItemStatusCode(string preparationStatusCode)
        {
            switch (preparationStatusCode)
            {
                case "QUEUED":
                    return (int)KitchenOrderItemProcessingStatus.Idle;
                case "READY_FOR_COOKING":
                    return (int)KitchenOrderItemProcessingStatus.Idle;
                case "COOKING_1":
                    return (int)KitchenOrderItemProcessingStatus.Processing1;
                case "COOKING_2":
                    return (int)KitchenOrderItemProcessingStatus.Processing2;
                case "COOKING_3":
                    return (int)KitchenOrderItemProcessingStatus.Processing3;
                case "COOKING_4":
                    return (int)KitchenOrderItemProcessingStatus.Processing4;
                case "COMPLETED":
                    return (int)KitchenOrderItemProcessingStatus.Processed;
                case "SERVED":
                    return (int)KitchenOrderItemProcessingStatus.Served;
            }
            return null;
        }
        /// <summary>
        /// Order-level mapping to queue states. COOKING_1 to COOKING_3 are not listed, so an order
        /// bump to them gets a null bumpToStatusCode, which scores as a plain Bump in
        /// getBesResolution.
        /// </summary>
        private static int? getPreparationOrderStatusCode(string preparationStatusCode)
        {
            switch (preparationStatusCode)
            {
                case "QUEUED":
                    return (int)QueueItemState.Queued;
                case "READY_FOR_COOKING":
                    return (int)QueueItemState.ReadyToCook;
                case "COOKING_4":
                    return (int)QueueItemState.Cooking4;
                case "COMPLETED":
                    return (int)QueueItemState.Completed;
                case "SERVED":
                    return (int)QueueItemState.Served;
            }
            return null;
        }

        /// <summary>
        /// Reverse item mapping: Idle becomes READY_FOR_COOKING, never QUEUED; unknown codes give
        /// an empty string.
        /// </summary>
        static string getItemStatusName(int preparationStatusCode)
        {
            switch (preparationStatusCode)
            {
                case (int)KitchenOrderItemProcessingStatus.Idle:
                    return "READY_FOR_COOKING";
                case (int)KitchenOrderItemProcessingStatus.Processing1:
                    return "COOKING_1";
                case (int)KitchenOrderItemProcessingStatus.Processing2:
                    return "COOKING_2";
                case (int)KitchenOrderItemProcessingStatus.Processing3:
                    return "COOKING_3";
                case (int)KitchenOrderItemProcessingStatus.Processing4:
                    return "COOKING_4";
                case (int)KitchenOrderItemProcessingStatus.Processed:
                    return "COMPLETED";
                case (int)KitchenOrderItemProcessingStatus.Served:
                    return "SERVED";
            }
            return "";
        }

        /// <summary>
        /// Turns the stored order state back into a name for the showStatuses filter; an unknown
        /// state gives an empty string, which matches only if that is configured.
        /// </summary>
        static string getOrderStatusName(int preparationStatusCode)
        {
            switch (preparationStatusCode)
            {
                case (int)QueueItemState.Queued:
                    return "QUEUED";
                case (int)QueueItemState.ReadyToCook:
                    return "READY_FOR_COOKING";
                case (int)QueueItemState.Cooking4:
                    return "COOKING_4";
                case (int)QueueItemState.Completed:
                    return "COMPLETED";
                case (int)QueueItemState.Served:
                    return "SERVED";
            }
            return "";
        }

        /// <summary>
        /// An active terminal serves itself. An inactive one still keeps the orders listed in its
        /// order_ids. Otherwise the first active terminal in backupTerminalCodes order takes over,
        /// and null means no one serves the order, so UpdateOrderData skips this terminal.
        /// </summary>
        private static string getBackupTerminalCode(Terminal terminal
        , Guid orderId)
        {
            if (terminal.isActive)
            {
                return terminal.code;
            }
            else if (terminal.order_ids?.Contains(orderId) == true)
            {
                PluginContext.Log.Info("Keep order " + orderId.ToString() + " on terminal " + terminal.code);
                return terminal.code;
            }
            else
            {
                return terminal.backupTerminalCodes.Select(a => Config.Instance.terminals.FirstOrDefault(x => x.code == a)).FirstOrDefault(a => a.isActive)?.code;
            }
        }

        /// <summary>
        /// Decides the order-level access for a terminal. A payment type set to INVISIBLE hides the
        /// order. The order type, queue, source (case-insensitive) and stored status filters must
        /// all pass, and an empty filter list passes everything. Deleted orders are hidden unless
        /// showCancelledOrders is set. The result is View or Bump, gated on payment as for items,
        /// and carries the payment view mode.
        /// </summary>
        private static PredicateResolution getOrderAction(IKitchenOrder k_order, Terminal terminal, OrderStatus state, Guid? paymentTypeId,
        KitchenOrderData kitchen_order_data, IOrder order, bool IsSkipCarKey)
        {
            PredicateResolution res = null;
            var orderPredicate = terminal.ordersPredicate;
            var paymentSettings = terminal.DisplayOrdersByPayment?.FirstOrDefault(a => a.PaymentTypeId == paymentTypeId);
            if (paymentSettings?.ViewMode == "INVISIBLE")
            {
                return null;
            }
            if (orderPredicate.showOrderTypes.Count == 0 || orderPredicate.showOrderTypes.Contains(k_order.OrderType?.Id.ToString()))
            {
                // Compares against the order's queue codes of every queue type, not just one.
                if (orderPredicate.showQueueCodes.Count == 0 || orderPredicate.showQueueCodes.Intersect(kitchen_order_data.queues?.Select(x => x.queue_code) ?? new List<int>()).Count() > 0)
                {
                    if (orderPredicate.showSourceCodes.Count == 0 || orderPredicate.showSourceCodes.Select(a => a.ToLower()).Contains(k_order.OriginName?.ToLower()))
                    {
                        if (orderPredicate.showStatuses.Count == 0 || orderPredicate.showStatuses.Contains(getOrderStatusName(kitchen_order_data.state)))
                        {
                            if (state == OrderStatus.Deleted && !terminal.showCancelledOrders)
                            {
                                PluginContext.Log.Info("showCancelledOrders false and order state is Deleted");
                                return null;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(orderPredicate.bumpToStatusCode))
                                {
                                    if (!terminal.bumpUnpaidOrders)
                                    {
                                        PluginContext.Log.Info($"BumpToStatusCode: {orderPredicate.bumpToStatusCode}, order status:{state}, bumpUnpaidOrders: {terminal.bumpUnpaidOrders}");

                                        if (state != OrderStatus.Closed && state != OrderStatus.Deleted && (order?.ProcessedPaymentsSum != order?.ResultSum || IsSkipCarKey == true))
                                        {
                                            res = new PredicateResolution
                                            {
                                                action = KVSAccessLevel.View
                                            };
                                        }
                                        else
                                        {
                                            res = new PredicateResolution
                                            {
                                                action = KVSAccessLevel.Bump,
                                                bumpToStatusCode = getPreparationOrderStatusCode(orderPredicate.bumpToStatusCode)
                                            };
                                        }

                                    }
                                    else
                                    {
                                        res = new PredicateResolution
                                        {
                                            action = KVSAccessLevel.Bump,
                                            bumpToStatusCode = getPreparationOrderStatusCode(orderPredicate.bumpToStatusCode)
                                        };
                                    }
                                }
                                else
                                {
                                    res = new PredicateResolution
                                    {
                                        action = KVSAccessLevel.View
                                    };
                                }
                            }

                        }
                    }
                }
            }
            if (res != null)
            {
                res.viewMode = paymentSettings?.ViewMode;
            }
            return res;

        }

        /// <summary>
        /// Picks the first group listing the order's source that has an active queue with none of
        /// the order's places restricted; failing that, the first group with no sources. The group
        /// is chosen without regard to queue type, so it may hold no queue of this type. Queues are
        /// then filtered by type and restrictions and sorted by load, then code. Example: loads {1:
        /// 4, 2: 2, 3: 2} pick queue 2.
        /// </summary>
        private static (QueueGroup, Queue) FindQueue(IKitchenOrder order, string source, List<string> places, QueueType queue_type)
        {
            PluginContext.Log.Info("Places for check " + JsonConvert.SerializeObject(places));
            var queue_count = CalculateQueueCount(queue_type);
            var group = Config.Instance.queueGroups.FirstOrDefault(a => a.sources.Contains(source) && a.queues.Any(b => b.isActive && b.restrictedProductionPlaces.Intersect(places).Count() == 0)) ?? Config.Instance.queueGroups.FirstOrDefault(a => a.sources.Count == 0 && a.queues.Any(b => b.isActive && b.restrictedProductionPlaces.Intersect(places).Count() == 0));
            PluginContext.Log.Info("Find groups: " + JsonConvert.SerializeObject(group));
            var queues = group?.queues?.Where(a => a.isActive && a.typeId == queue_type.id && a.restrictedProductionPlaces?.Intersect(places)?.Count() == 0)
                .Select(a => (a, queue_count.ContainsKey(a.code) ? queue_count[a.code] : 0))
                .OrderBy(a => a.Item2).ThenBy(a => a.Item1.code);
            PluginContext.Log.Info("Queues for order " + order.Number.ToString() + ": " + JsonConvert.SerializeObject(queues));
            // With no group the query is null; with no candidate queues, FirstOrDefault yields a
            // default tuple whose queue is null, and Balance logs an error for the type.
            var queue = queues?.FirstOrDefault().Item1;

            return (group, queue);
        }

        /// <summary>
        /// Reads the stored balancer data for a kitchen order; a missing key and unparsable JSON
        /// both give null.
        /// </summary>
        public static KitchenOrderData GetKitchenOrderData(Guid id)
        {
            try
            {
                var res = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(id, "Brarovo.Front.Api.KDSBalancePlugin.Data");
                if (res == null)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<KitchenOrderData>(res);
            }
            catch
            {
                return null;
            }
        }
    }
}
