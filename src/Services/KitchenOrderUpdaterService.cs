/*
 * Copies order-level data onto a kitchen order as external-data entries when a kitchen order is
 * created or its order changes. UpdateKitchenOrder chooses which order to use. ProcessOrderData
 * then skips deleted orders and stale revisions and builds a context whose two dictionaries
 * collect only values that differ from what the kitchen order already holds. Each Try helper
 * catches and logs its own exceptions, so one failing step does not stop the others. If anything
 * was collected, the ORDER_REVISION marker is added and everything is written in a single
 * ComplexAddOrUpdateKitchenOrderAndItemsExternalData call.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Updates braratroKDS order
    /// </summary>
    internal sealed class KitchenOrderUpdaterService : IKitchenOrderUpdaterService
    {
        #region Private fields

        private IPluginContextService _pluginContextService;

        private ILog _log;

        private IComboSpecificationProvider _comboSpecificationProvider;

        private IKitchenOrderUpdaterContextFactory _kitchenOrderUpdaterContextFactory;

        /// <summary>
        /// Read only to compare a write-off payment type name with the employee-meals name.
        /// </summary>
        private PluginSettings _pluginSettings;

        /// <summary>
        /// Receives every combo tag that is resolved, including tags whose stored value did not
        /// change.
        /// </summary>
        private IComboTagService _comboTagService;

        #endregion

        #region Ctor

        public KitchenOrderUpdaterService(IPluginContextService pluginContextService, 
            ILog logger, 
            IComboSpecificationProvider comboSpecificationProvider, 
            IKitchenOrderUpdaterContextFactory kitchenOrderUpdaterContextFactory,
            PluginSettings pluginSettings,
            IComboTagService comboTagService)
        {
            _pluginContextService = pluginContextService;
            _log = logger;
            _comboSpecificationProvider = comboSpecificationProvider;
            _kitchenOrderUpdaterContextFactory = kitchenOrderUpdaterContextFactory;
            _pluginSettings = pluginSettings;
            _comboTagService = comboTagService;
        }

        #endregion

        #region Public methods

        /// <inheritdoc />
        public void UpdateKitchenOrder(EventContext eventContext, BumpContext bumpContext)
        {
            // Has the form [correlationId][KitchenOrderUpdaterService][kitchenOrderId] and is used
            // in every log line of this pass.
            var logPrefix = GetLogPrefix(eventContext);
            // Without a base order id there is no order to read, so nothing is changed.
            if (eventContext.KitchenOrder.BaseOrderId == Guid.Empty)
            {
                _log.Warn($"{logPrefix} Base order id is empty!");
                return;
            }

            // For a newly created kitchen order the order is looked up by BaseOrderId. In any
            // other case the event itself must carry both an order event type and the order.
            if (eventContext.KitchenOrderEventType == EntityEventType.Created)
            {

                _log.InfoFormat("{0} KitchenOrder id: {1}, number: {2}, revision: {3}, isExternal: {4}",
                    logPrefix,
                    eventContext.KitchenOrder.Id,
                    eventContext.KitchenOrder.Number,
                    eventContext.KitchenOrder.Revision,
                    eventContext.KitchenOrder.IsExternal);

                var order = _pluginContextService.TryGetOrderById(eventContext.KitchenOrder.BaseOrderId);

                // A null result means the lookup found no order, and the pass only logs a warning.
                if (order != null)
                {
                    ProcessOrderData(order, eventContext.KitchenOrder, logPrefix);
                }
                else
                {
                    _log.WarnFormat("{0} Order with id: {1} was not found for kitchen order with id: {2}.",
                        logPrefix,
                        eventContext.KitchenOrder.BaseOrderId,
                        eventContext.KitchenOrder.Id);
                }
            } 
            else if (eventContext.OrderEventType.HasValue && eventContext.Order != null)
            {
                ProcessOrderData(eventContext.Order, eventContext.KitchenOrder, logPrefix);
            }
            else 
            {
                // Neither case applies, so the pass only logs, writing "null" for any missing
                // event type.
                _log.InfoFormat("{0} No need to update kitchen order. Order event type: {1}, kitchen order event type: {2}.",
                    logPrefix,
                    eventContext.OrderEventType?.ToString() ?? "null",
                    eventContext.KitchenOrderEventType?.ToString() ?? "null");
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Applies one order revision to the kitchen order. Key-value pairs are added to the
        /// context dictionaries by the helpers below and saved together at the end.
        /// </summary>
        private void ProcessOrderData(IOrder order, IKitchenOrder kitchenOrder, string logPrefix)
        {
            _log.InfoFormat("{0} Processing of IOrder number: {1} revision: {2} id: {3}.",
                logPrefix,
                order.Number.ToString(),
                order.Revision.ToString(),
                order.Id.ToString("D"));
            _log.InfoFormat("{0} IKitchenOrder number: {1}, id: {2}",
                logPrefix,
                kitchenOrder.Number.ToString(),
                kitchenOrder.Id.ToString("D"));

            // Deleted orders are never copied.
            if (order.Status == OrderStatus.Deleted)
            {
                _log.InfoFormat("{0} Processing was skipped. Because the order is deleted.", logPrefix);
                return;
            }

            // ORDER_REVISION is written by this method on an earlier pass. TryParse leaves 0 when
            // the key is missing or not numeric, so the first pass of any positive revision goes
            // ahead. For example, if "5" is stored, revision 5 is skipped and revision 6 is
            // processed.
            int.TryParse(_pluginContextService.TryGetKitchenOrderExternalDataByKey(kitchenOrder, "ORDER_REVISION"), out var kitchenOrderRevision);

            if (order.Revision <= kitchenOrderRevision)
            {
                _log.WarnFormat("{0} Processing was skipped. Because this revision was too old.", logPrefix);
                return;
            }

            // Get external data
            KitchenOrderUpdaterContext kitchenOrderUpdaterContext = _kitchenOrderUpdaterContextFactory.CreateInstance(
                order,
                kitchenOrder);

            // Combo tags go into the item-level dictionary, while the steps below fill the
            // order-level dictionary.
            TryProcessCombo(kitchenOrderUpdaterContext, logPrefix);

            // Add order data
            TryAddOrderCreateTimeToKitchenOrder(kitchenOrderUpdaterContext);
            // Each key may be added to a context dictionary only once per pass. A second Add
            // throws, and the helper's catch logs it.
            TryAddWriteOffPaymentNameToKitchenOrderIfChanged(kitchenOrderUpdaterContext);
            // The round-trip "O" format gives the same string for the same open time, so an
            // unchanged time adds nothing.
            UpdateKitchenExternalDataIfNeed(kitchenOrderUpdaterContext, "OrderOpenTimeStamp",
                order.OpenTime.ToString("O"));
            TryAddPrintedItemsCount(kitchenOrderUpdaterContext);

            // Check order external data
            if (kitchenOrderUpdaterContext.AllExternalData.Any())
            {
                // Status and payment time are set only inside this branch, even though both come
                // from CloseTime. An order with no external data therefore never gets them.
                TryAddOrderStatusToKitchenOrder(kitchenOrderUpdaterContext);
                TryAddPaymentTimeToKitchenOrder(kitchenOrderUpdaterContext, "PaymentTime");
                // Each listed key is copied under the same name, and only when it is present and
                // not blank.
                TryToMoveExternalData(kitchenOrderUpdaterContext, "SaveTime");
                TryToMoveExternalData(kitchenOrderUpdaterContext, "IsSkipCarKey");
                TryToMoveExternalData(kitchenOrderUpdaterContext, "ORDER_CASH_NUMBER");
                TryToMoveExternalData(kitchenOrderUpdaterContext, "TotalTimeStamp");
                TryToMoveExternalData(kitchenOrderUpdaterContext, "IsPaymentTerminal");
                TryToMoveExternalData(kitchenOrderUpdaterContext, "OpenForPaymentTime");
                TryToMoveExternalData(kitchenOrderUpdaterContext, "CallButtonClickTimeStamp");
            }
            else
            {
                _log.InfoFormat("{0} There is no data in IOrder to move to IKitchenOrder.", logPrefix);
            }

            // Save data to IKitchenOrder
            if (kitchenOrderUpdaterContext.KitchenOrderCookingItemExternalDataDictionary.Any() ||
                kitchenOrderUpdaterContext.KitchenOrderExternalDataDictionary.Any())
            {
                // The revision marker is added only when something else changed. A revision that
                // changes nothing is not recorded, so a later pass with the same revision runs the
                // checks again.
                kitchenOrderUpdaterContext.KitchenOrderExternalDataDictionary.Add("ORDER_REVISION",
                    new ExternalDataItem(order.Revision.ToString(), false));

                _log.InfoFormat(
                    "{0} Try to add or update IKitchenOrder with next new data: '{1}', '{2}'.",
                    logPrefix,
                    JsonConvert.SerializeObject(kitchenOrderUpdaterContext.KitchenOrderExternalDataDictionary,
                        Formatting.Indented),
                    JsonConvert.SerializeObject(kitchenOrderUpdaterContext.KitchenOrderCookingItemExternalDataDictionary, Formatting.Indented));

                // Order-level and item-level entries are written in one call.
                _pluginContextService.ComplexAddOrUpdateKitchenOrderAndItemsExternalData(kitchenOrder,
                    kitchenOrderUpdaterContext.KitchenOrderExternalDataDictionary,
                    kitchenOrderUpdaterContext.KitchenOrderCookingItemExternalDataDictionary);

                _log.InfoFormat("{0} Success added or updated keys.", logPrefix);
            }
            else
            {
                _log.InfoFormat("{0} There is no new data to update the kitchen order.", logPrefix);
            }

            _log.InfoFormat("{0} Order revision: {1} was processed.", logPrefix, order.Revision.ToString());
        }

        /// <summary>
        /// For each order combo whose SourceActionId matches a specification with a non-blank
        /// kitchen tag, this tags the kitchen items that match each combo group's root item. The
        /// catch at the end aborts all remaining combos when one step throws.
        /// </summary>
        private void TryProcessCombo(KitchenOrderUpdaterContext ctx, string logPrefix)
        {
            try
            {
                if (!ctx.Order.Combos.Any())
                {
                    return;
                }

                // Skipped when there is nothing to match against, so the provider is called only
                // for orders that have combos.
                var combosWithKitchenTags = _comboSpecificationProvider.GetCombosWithKitchenTags();

                if (!combosWithKitchenTags.Any())
                {
                    return;
                }

                foreach (var orderCombo in ctx.Order.Combos)
                {
                    var comboSpecification = combosWithKitchenTags.FirstOrDefault(x => x.SourceActionId == orderCombo.SourceActionId);
                    var kitchenTag = comboSpecification?.KitchenTag;
                    if (string.IsNullOrWhiteSpace(kitchenTag))
                    {
                        continue;
                    }

                    foreach (var comboGroup in orderCombo.OrderRootItemsByGroups)
                    {
                        // A group's value is the order item id, which is matched against each
                        // kitchen item's BaseOrderItemId. The first match wins.
                        var comboPositionInKitchenOrder = ctx.KitchenOrder.Items.FirstOrDefault(x => x.BaseOrderItemId == comboGroup.Value);
                        if (comboPositionInKitchenOrder != null)
                        {
                            var itemExternalData = _pluginContextService.GetKitchenOrderItemAllExternalData(ctx.KitchenOrder, comboPositionInKitchenOrder.BaseOrderItemId, false);
                            // The tag is cut to its first three characters, so "BURGER" becomes
                            // "BUR" and "AB" stays "AB".
                            var comboTag = kitchenTag.Length >= 3 ? kitchenTag.Substring(0, 3) : kitchenTag;
                            // Queues a write when no ComboTag is stored or when a stored non-null
                            // value differs. A stored null value is left as it is.
                            if (!itemExternalData.TryGetValue("ComboTag", out string oldComboTagValue) || (oldComboTagValue != null && !oldComboTagValue.Equals(comboTag)))
                            {
                                _log.InfoFormat("{0} Try add to kitchen order item '{1}' value: '{2}'.", logPrefix, comboPositionInKitchenOrder.Id, comboTag);

                                var updateCombo = new ExternalDataItem(comboTag, true);
                                var externalData = new Dictionary<string, ExternalDataItem>(1) { { "ComboTag", updateCombo } };
                                // Keyed by kitchen item. If two groups point at the same item, the
                                // second Add throws and the catch below ends the combo pass.
                                ctx.KitchenOrderCookingItemExternalDataDictionary.Add(comboPositionInKitchenOrder, externalData);
                            }

                            // Runs for every matched item, whether or not a write was queued.
                            _comboTagService.AddOrUpdate(comboPositionInKitchenOrder.Id, comboTag);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        private void TryAddPaymentTimeToKitchenOrder(KitchenOrderUpdaterContext context, string externalDataKey)
        {
            try
            {
                // Open orders have no CloseTime and produce an empty string, so nothing is written
                // for them.
                string paymentTime = context.Order.CloseTime?.ToString("O") ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(paymentTime))
                {
                    UpdateKitchenExternalDataIfNeed(context, externalDataKey, paymentTime);
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        private void TryToMoveExternalData(KitchenOrderUpdaterContext ctx, string externalDataKey)
        {
            try
            {
                // Missing, empty and whitespace-only values are skipped, so a stored value is
                // never cleared by this method.
                if (ctx.AllExternalData.TryGetValue(externalDataKey, out var externalData) &&
                    !string.IsNullOrWhiteSpace(externalData))
                {
                    UpdateKitchenExternalDataIfNeed(ctx, externalDataKey, externalData);
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        private void TryAddOrderStatusToKitchenOrder(KitchenOrderUpdaterContext ctx)
        {
            try
            {
                var retrieveOrderFromRmsMonitor = false;
                // A missing or unparsable flag leaves retrieveOrderFromRmsMonitor false.
                // bool.TryParse accepts "true" in any letter case.
                if (ctx.AllExternalData.TryGetValue("ORDER_TOTAL_SCREEN", out var totalScreen))
                {
                    bool.TryParse(totalScreen, out retrieveOrderFromRmsMonitor);
                }

                // Any closed order gets "Оплачен". An open order gets "Итого" only when the flag
                // is true, and otherwise an empty string. The empty string is still written when
                // it differs, for example clearing "Итого" after the flag is dropped.
                var status = !ctx.Order.CloseTime.HasValue && retrieveOrderFromRmsMonitor ? "Итого" :
                    ctx.Order.CloseTime.HasValue ? "Оплачен" : string.Empty;

                var statusKey = "ORDER_STATUS";

                UpdateKitchenExternalDataIfNeed(ctx, statusKey, status);
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        private void TryAddWriteOffPaymentNameToKitchenOrderIfChanged(
            KitchenOrderUpdaterContext ctx)
        {
            try
            {
                // Only the first payment is inspected. If there are no payments, or the first one
                // is not a write-off, nothing is written.
                var payment = ctx.Order.Payments.FirstOrDefault();

                if (payment?.Type.Kind == PaymentTypeKind.WriteOff)
                {
                    // The type name is compared with the configured employee-meals name to pick
                    // the label. Both the label and the raw type name are stored.
                    var paymentName = payment.Type.Name == _pluginSettings.KouEmployeeMealsPaymentTypeName ?
                        "Еда сотрудника" : "Списание";

                    UpdateKitchenExternalDataIfNeed(ctx, "WRITEOFF_NAME", paymentName);
                    UpdateKitchenExternalDataIfNeed(ctx, "WriteOffPaymentTypeName", payment.Type.Name);
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        private void TryAddOrderCreateTimeToKitchenOrder(KitchenOrderUpdaterContext ctx)
        {
            try
            {
                var externalKey = "CreateTime";
                var createTime =
                    _pluginContextService.TryGetKitchenOrderExternalDataByKey(ctx.KitchenOrder, externalKey);

                // CreateTime is set only when the kitchen order has none, so later passes never
                // overwrite it. The value is the local time of this pass, not a time taken from
                // the order.
                if (string.IsNullOrWhiteSpace(createTime))
                {
                    var createTimeEx = new ExternalDataItem(DateTime.Now.ToString("O"), false);
                    ctx.KitchenOrderExternalDataDictionary.Add(externalKey, createTimeEx);
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Compares the currently stored value with the new one using string equality. Only a
        /// differing value is queued, and nothing is written here directly.
        /// </summary>
        private void UpdateKitchenExternalDataIfNeed(KitchenOrderUpdaterContext ctx, string externalDataKey,
            string data)
        {
            try
            {
                var oldValue =
                    _pluginContextService.TryGetKitchenOrderExternalDataByKey(ctx.KitchenOrder, externalDataKey);

                if (oldValue != data)
                {
                    ctx.KitchenOrderExternalDataDictionary.Add(externalDataKey, new ExternalDataItem(data, false));
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        private void TryAddPrintedItemsCount(KitchenOrderUpdaterContext updateContext)
        {
            try
            {
                // Counts items that have a print time, split by the deleted flag. For example,
                // three printed items with one deleted give "2" and "1".
                int printedCount = updateContext.Order.Items.Count(a => a.PrintTime.HasValue && !a.Deleted);
                int deletedPrintedCount = updateContext.Order.Items.Count(a => a.PrintTime.HasValue && a.Deleted);

                UpdateKitchenExternalDataIfNeed(updateContext, "PrintedItemsCount", printedCount.ToString());
                UpdateKitchenExternalDataIfNeed(updateContext, "DeletedPrintedItemsCount", deletedPrintedCount.ToString());
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
            }
        }

        private static string GetLogPrefix(EventContext eventContext)
        {
            return $"[{eventContext.CorrelationId}][{nameof(KitchenOrderUpdaterService)}][{eventContext.KitchenOrder.Id}]";
        }

        #endregion
    }
}
