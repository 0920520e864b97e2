/*
 * Decides whether a kitchen-order event continues through processing or is aborted, by comparing
 * the live kitchen order and its base order with previously extracted order data. FilterOrder
 * loads the current kitchen order and base order through the context service. It lets bump
 * requests with updates or clear requests through, then runs a chain of checks where the first one
 * that finds a change returns early. If none finds a change, the event context is aborted. Four
 * concurrent dictionaries keep state across calls until ClearCache empties them: highest revision
 * and newest print time per kitchen order, base orders already reported as paid, and skip-car
 * kitchen orders already let through once.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    internal sealed class OrderFilter : IOrderFilter, IHasCache
    {
        private readonly IPluginLogger _logger;
        private readonly IPluginContextService _pluginContextService;
        private readonly IOrderDataExtractor _orderDataExtractor;
        /// <summary>
        /// Highest revision seen per kitchen order id; CacheOrderRevision only ever raises the
        /// stored value.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, long> _revisionCache;
        /// <summary>
        /// Newest item print time seen per kitchen order id; it splits items into added ones
        /// (printed later) and existing ones (printed at or before it).
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> _printTimeCache;
        /// <summary>
        /// Base order ids already reported as fully paid, so payment lets an event through only
        /// once per order.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> _paidOrdersCache;
        /// <summary>
        /// Kitchen order ids whose skip-car event has already been let through once.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> _skipCarCache;

        public OrderFilter(IPluginLogger logger, IPluginContextService pluginContextService, IOrderDataExtractor orderDataExtractor)
        {
            Utils.CheckThat.IsNotNull(logger, nameof(logger));
            Utils.CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
            Utils.CheckThat.IsNotNull(orderDataExtractor, nameof(orderDataExtractor));

            _logger = logger;
            _pluginContextService = pluginContextService;
            _orderDataExtractor = orderDataExtractor;

            _revisionCache = new ConcurrentDictionary<Guid, long>();
            _printTimeCache = new ConcurrentDictionary<Guid, DateTime>();
            _paidOrdersCache = new ConcurrentDictionary<Guid, bool>();
            _skipCarCache = new ConcurrentDictionary<Guid, bool>();
        }

        /// <summary>
        /// After clearing, the next event for any order is handled as if first seen: no revision
        /// guard, the print-time cache is rebuilt, and payment and skip-car pass again.
        /// </summary>
        public void ClearCache()
        {
            _skipCarCache.Clear();
            _paidOrdersCache.Clear();
            _printTimeCache.Clear();
            _revisionCache.Clear();
        }

        /// <summary>
        /// Returns the same two objects it received; rejection is signalled by calling Abort on
        /// eventContext, not by the tuple. bumpContext may be null, in which case the bump
        /// shortcuts are skipped.
        /// </summary>
        public (EventContext, BumpContext) FilterOrder(EventContext eventContext, BumpContext bumpContext)
        {
            if (eventContext.KitchenOrder == null)
            {
                _logger.Error($"[{eventContext.CorrelationId}] Null kitchen order provided with request. Abort processing.");
                eventContext.Abort();
                return (eventContext, bumpContext);
            }

            // Re-reads the kitchen order by id so later checks see its current state rather than
            // the snapshot carried by the event.
            var kitchenOrder = _pluginContextService.TryGetKitchenOrderById(eventContext.KitchenOrder.Id);
            if (kitchenOrder == null)
            {
                _logger.Error($"[{eventContext.CorrelationId}] Kitchen order with provided id [{eventContext.KitchenOrder.Id}] is no longer exists. Abort processing.");
                eventContext.Abort();
                return (eventContext, bumpContext);
            }

            // Must come before GetOrder, which reads BaseOrderId from eventContext.KitchenOrder.
            eventContext.SetKitchenOrder(kitchenOrder);
            var logPrefix = GetLogPrefix(eventContext);
            _logger.Information($"{logPrefix} Check if order should be filtered.");

            var order = GetOrder(eventContext, logPrefix);
            if (order == null)
            {
                _logger.Warning($"{logPrefix} Cannot retrieve cash order for kitchen order. Abort processing.");
                eventContext.Abort();
                return (eventContext, bumpContext);
            }

            eventContext.SetOrder(order);
            // A bump with updates or a clear request skips all change detection and leaves every
            // cache untouched.
            if (bumpContext != null)
            {
                if (bumpContext.HasAnyUpdates)
                {
                    _logger.Information($"{logPrefix} Bump request has order updates. Continue processing.");
                    return (eventContext, bumpContext);
                }

                if (bumpContext.NeedToClear)
                {
                    _logger.Information($"{logPrefix} Bump request is clear request. Continue processing.");
                    return (eventContext, bumpContext);
                }
            }

            _logger.Information($"{logPrefix} " +
                $"Order status [{eventContext.Order.Status}], revision [{eventContext.Order.Revision}]. " +
                $"Kitchen order revision [{eventContext.KitchenOrder.Revision}]");

            // No extracted data is treated as a first sighting, so the event passes without
            // writing to any cache.
            var orderData = _orderDataExtractor.GetOrderData(eventContext.KitchenOrder);
            if (orderData == null)
            {
                _logger.Information($"{logPrefix} New order retrieved. Continue processing.");
                return (eventContext, bumpContext);
            }

            _orderDataExtractor.UpdateSkipCarValue(orderData, logPrefix);
            // A skip-car order passes only while its id is absent from _skipCarCache; later
            // skip-car events fall through to the remaining checks.
            if (orderData.SkipCar && !_skipCarCache.ContainsKey(eventContext.KitchenOrder.Id))
            {
                _skipCarCache.AddOrUpdate(eventContext.KitchenOrder.Id, _ => true, (_, previous) => true);
                _logger.Information($"{logPrefix} First time skip car order received. Continue processing.");
                return (eventContext, bumpContext);
            }

            // Checked after the skip-car step, so a skip-car order's first sighting is recorded
            // even when this flag is set.
            if (eventContext.SkipFiltering)
            {
                _logger.Information($"{logPrefix} Skip filtering flag is set. Continue processing.");
                return (eventContext, bumpContext);
            }

            // Order matters: the kitchen-order check writes the revision and print-time caches, so
            // it does not run when the base order already changed. The parked and skip-forward
            // updates run only when both earlier checks found nothing.
            if (ShouldBeProcessedByBaseOrder(eventContext.Order, orderData, logPrefix))
            {
                _logger.Information($"{logPrefix} Order was changed. Continue processing.");
                return (eventContext, bumpContext);
            }

            if (ShouldBeProcessedByKitchenOrder(eventContext.KitchenOrder, orderData, logPrefix))
            {
                _logger.Information($"{logPrefix} Kitchen order was changed. Continue processing.");
                return (eventContext, bumpContext);
            }

            if (_orderDataExtractor.UpdateIsParkedValue(orderData, logPrefix))
            {
                _logger.Information($"{logPrefix} IsParked value updated. Continue processing.");
                return (eventContext, bumpContext);
            }

            if (_orderDataExtractor.UpdateSkipForwardValue(orderData, logPrefix))
            {
                _logger.Information($"{logPrefix} SkipForward value updated. Continue processing.");
                return (eventContext, bumpContext);
            }

            _logger.Information($"{logPrefix} Order has no changes. Abort processing.");
            eventContext.Abort();
            return (eventContext, bumpContext);
        }

        /// <summary>
        /// Returns null both for an empty BaseOrderId and for an id the context service cannot
        /// find; FilterOrder aborts in both cases.
        /// </summary>
        private IOrder GetOrder(EventContext eventContext, string logPrefix)
        {
            if (IsTestEnvironmentOrder(eventContext.KitchenOrder, logPrefix))
            {
                return null;
            }

            var order = _pluginContextService.TryGetOrderById(eventContext.KitchenOrder.BaseOrderId);
            if (order == null)
            {
                _logger.Error($"{logPrefix} Order [{eventContext.KitchenOrder.BaseOrderId}] was not found.");
                return null;
            }

            return order;
        }

        private bool IsTestEnvironmentOrder(IKitchenOrder kitchenOrder, string logPrefix)
        {
            // Only Guid.Empty counts here; it is logged as a warning rather than an error.
            if (kitchenOrder.BaseOrderId.Equals(Guid.Empty))
            {
                _logger.Warning($"{logPrefix} Empty base order id provided for kitchen order.");
                return true;
            }

            return false;
        }

        private bool ShouldBeProcessedByBaseOrder(IOrder order, Order orderData, string logPrefix)
        {
            // Only a move to a higher status counts. Example: stored status 2 and live status 3
            // continues; stored 3 and live 2 does not.
            if (orderData.OrderStatus != order.Status && order.Status > orderData.OrderStatus)
            {
                _logger.Information($"{logPrefix} Order status was changed. Continue processing.");
                return true;
            }

            if (IsFirstTimePaid(order))
            {
                // Marking the order as paid makes later events return false from IsFirstTimePaid
                // even while the order stays fully paid.
                _paidOrdersCache.AddOrUpdate(order.Id, true, (key, oldValue) => true);
                _logger.Information($"{logPrefix} Order was paid. Continue processing.");
                return true;
            }

            return false;
        }

        private bool IsFirstTimePaid(IOrder order)
        {
            // True only for an order not yet cached as paid whose processed payments are positive
            // and exactly equal ResultSum.
            if (_paidOrdersCache.TryGetValue(order.Id, out var cachedValue) && cachedValue)
            {
                return false;
            }

            // Example: ResultSum 100 with 60 processed is false and with 100 processed is true. A
            // 0 total with 0 processed stops here as false.
            if (order.ProcessedPaymentsSum <= 0)
            {
                return false;
            }

            return order.ProcessedPaymentsSum == order.ResultSum;
        }

        private bool ShouldBeProcessedByKitchenOrder(IKitchenOrder kitchenOrder, Order orderData, string logPrefix)
        {
            // A stale revision returns false, which leaves FilterOrder to its parked and
            // skip-forward checks rather than aborting directly. An equal revision is not stale.
            if (IsOlderThanProcessedRevision(kitchenOrder))
            {
                _logger.Information($"{logPrefix} Kitchen order revision is older than already processed event. Abort processing.");
                return false;
            }

            // Cached before the item comparison, so even an event that finds no change raises the
            // revision guard.
            CacheOrderRevision(kitchenOrder);
            // Without a cached print time, the added-item check is skipped and every item is
            // compared as a possible update, where an item missing from orderData counts as
            // changed.
            var lastPrintTime = GetLastCachedPrintTime(kitchenOrder);
            if (lastPrintTime.HasValue && HasAnyAddedItem(kitchenOrder, orderData, lastPrintTime.Value, logPrefix))
            {
                return true;
            }

            if (HasAnyUpdatedItem(kitchenOrder, orderData, lastPrintTime, logPrefix))
            {
                return true;
            }

            // The print-time cache is initialized only when no change was found. After a change
            // with no cached time, the next event again compares all items.
            if (!lastPrintTime.HasValue)
            {
                InitializePrintTimeCache(kitchenOrder, logPrefix);
            }

            return false;
        }

        private DateTime? InitializePrintTimeCache(IKitchenOrder kitchenOrder, string logPrefix)
        {
            // DefaultIfEmpty yields one null when there are no product items, so Max returns null
            // and nothing is cached. Example: items printed 10:00 and 10:05 cache 10:05.
            var checkPrintTime = kitchenOrder.Items
                    .OfType<IKitchenOrderProductItem>()
                    .Select(i => (DateTime?)i.PrintTime)
                    .DefaultIfEmpty()
                    .Max();

            if (checkPrintTime.HasValue)
            {
                _logger.Information($"{logPrefix} Initializing print time cache with [{checkPrintTime.Value:o}].");
                CacheLastPrintTime(kitchenOrder, checkPrintTime.Value);
            }

            return checkPrintTime;
        }

        private bool HasAnyAddedItem(IKitchenOrder kitchenOrder, Order orderData, DateTime lastPrintTime, string logPrefix)
        {
            var cachedPrintTime = lastPrintTime;
            // Candidates are items printed strictly after the cached time. An item counts as added
            // if it, or any of its modifiers, has no entry with the same id in
            // orderData.OrderItems.
            var itemsToCheck = kitchenOrder.Items
                .OfType<IKitchenOrderProductItem>()
                .Where(i => i.PrintTime > cachedPrintTime);
            var hasAddedItem = false;
            // Raising lastPrintTime inside the loop changes nothing in which items are checked,
            // because the Where filter above runs lazily against its own copy, cachedPrintTime.
            // It only carries the newest print time seen so far to the cache write below.
            foreach (var item in itemsToCheck)
            {
                if (lastPrintTime < item.PrintTime)
                {
                    lastPrintTime = item.PrintTime;
                }

                if (!orderData.OrderItems.Any(i => i.Id == item.Id))
                {
                    _logger.Information($"{logPrefix} Kitchen order has new items. Continue processing.");
                    hasAddedItem = true;
                    break;
                }

                // A break here leaves only the modifier loop, so the outer loop continues with
                // hasAddedItem already true and may still raise lastPrintTime.
                foreach (var modifier in item.Modifiers)
                {
                    if (!orderData.OrderItems.Any(i => i.Id == modifier.Id))
                    {
                        _logger.Information($"{logPrefix} Kitchen order has new modifiers. Continue processing.");
                        hasAddedItem = true;
                        break;
                    }
                }
            }

            // Stores the newest print time among items visited before the loop stopped. Example:
            // cached 10:00, and a new item at 10:02 is met first, so 10:02 is stored and an item
            // at 10:04 is checked again next time. CacheLastPrintTime never lowers the value.
            CacheLastPrintTime(kitchenOrder, lastPrintTime);
            return hasAddedItem;
        }

        private bool HasAnyUpdatedItem(IKitchenOrder kitchenOrder, Order orderData, DateTime? lastPrintTime, string logPrefix)
        {
            // With a cached time, only items printed at or before it are compared, so items
            // already handled as added are not counted twice.
            var itemsToCheck = kitchenOrder.Items.OfType<IKitchenOrderProductItem>();
            if (lastPrintTime.HasValue)
            {
                itemsToCheck = itemsToCheck.Where(i => i.PrintTime <= lastPrintTime.Value);
            }

            var hasUpdatedItem = false;
            foreach (var item in itemsToCheck)
            {
                var savedItem = orderData.OrderItems
                    .FirstOrDefault(i => i.Id == item.Id);

                if (ItemWasChanged(item, savedItem))
                {
                    _logger.Information($"{logPrefix} Kitchen order has updated item [{item.Product.Name}]. Continue processing.");
                    hasUpdatedItem = true;
                    break;
                }

                // Modifiers are looked up in the same OrderItems list as items. Breaking on a
                // changed modifier leaves only this inner loop, and the outer loop keeps running
                // with hasUpdatedItem already true.
                foreach (var modifier in item.Modifiers)
                {
                    var savedModifier = orderData.OrderItems
                        .FirstOrDefault(i => i.Id == modifier.Id);

                    if (ModifierWasChanged(modifier, savedModifier))
                    {
                        _logger.Information($"{logPrefix} Kitchen order item [{item.Product.Name}] has updated modifier [{modifier.Product.Name}]. Continue processing.");
                        hasUpdatedItem = true;
                        break;
                    }
                }
            }

            return hasUpdatedItem;
        }

        private bool ItemWasChanged(IKitchenOrderProductItem item, OrderItem savedItem)
        {
            // A missing saved item counts as a change, as does any difference in processing
            // status, deleted flag, or quantity against Amount.
            return savedItem == null
                || savedItem.ProcessingStatus != item.ProcessingStatus
                || savedItem.IsDeleted != item.Deleted
                || savedItem.ProductQuantity != item.Amount;
        }

        private static bool ModifierWasChanged(IKitchenOrderModifierItem modifier, OrderItem savedItem)
        {
            return savedItem == null
                || savedItem.ProcessingStatus != modifier.ProcessingStatus
                || savedItem.IsDeleted != modifier.Deleted
                || savedItem.ProductQuantity != modifier.Amount;
        }

        private bool IsOlderThanProcessedRevision(IKitchenOrder kitchenOrder)
        {
            // No cached revision means this is not older; only a cached value strictly greater
            // than the current revision is.
            if (!_revisionCache.TryGetValue(kitchenOrder.Id, out var cachedRevision))
            {
                return false;
            }

            return cachedRevision > kitchenOrder.Revision;
        }

        private DateTime? GetLastCachedPrintTime(IKitchenOrder kitchenOrder)
        {
            if (!_printTimeCache.TryGetValue(kitchenOrder.Id, out var lastPrintTime))
            {
                return null;
            }

            return lastPrintTime;
        }

        private void CacheLastPrintTime(IKitchenOrder kitchenOrder, DateTime lastPrintTimeValue)
        {
            // The update keeps the larger value, so under concurrent calls the stored print time
            // can only move forward.
            _printTimeCache.AddOrUpdate(kitchenOrder.Id,
                _ => lastPrintTimeValue,
                (_, previous) => previous > lastPrintTimeValue ? previous : lastPrintTimeValue);
        }
        private void CacheOrderRevision(IKitchenOrder kitchenOrder)
        {
            // Same max rule as the print time. Example: cached 7 and event revision 5 keeps 7, so
            // a later event at revision 5 is treated as stale.
            _revisionCache.AddOrUpdate(kitchenOrder.Id,
                _ => kitchenOrder.Revision,
                (_, previous) => previous > kitchenOrder.Revision ? previous : kitchenOrder.Revision);
        }

        private static string GetLogPrefix(EventContext eventContext)
        {
            // Reads eventContext.KitchenOrder.Id, so it runs only after the null check and
            // SetKitchenOrder in FilterOrder.
            return $"[{eventContext.CorrelationId}][{nameof(OrderFilter)}][{eventContext.KitchenOrder.Id}]";
        }

    }
}
