using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.History;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    internal sealed class HistoryManager : IHistoryManager, IHasCache
    {
        private readonly IPluginLogger _logger;
        private readonly IHistoryRepository _historyRepository;
        private readonly IOrderRepository _orderRepository;
        private readonly TimeProvider _timeProvider;

        // Cache for order last time update to prevent history overwriting on server events duplication (LAV-22298).
        private readonly ConcurrentDictionary<Guid, DateTime> _orderLastTimeUpdate;

        // Cache for already-tracked order items: itemId -> last known status + viewers.
        // Rebuilt from DB on startup via lazy initialization per order (avoids expensive
        // full-table scans over order_items_history). Used to:
        //   1) detect status changes on already-tracked items (update path), and
        //   2) detect NEW items possibly added for specific terminal(s)
        //      (must record init for non-viewing terminals, otherwise merged order
        //      shows doubled-up items in GetTerminalLastOrdersData because each item
        //      has history only from the terminal that added it).
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TrackedItemState>> _orderTrackedItems;

        public HistoryManager(
            IPluginLogger logger,
            IHistoryRepository historyRepository,
            IOrderRepository orderRepository,
            TimeProvider timeProvider)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(historyRepository, nameof(historyRepository));
            CheckThat.IsNotNull(orderRepository, nameof(orderRepository));
            CheckThat.IsNotNull(timeProvider, nameof(timeProvider));

            _logger = logger;
            _historyRepository = historyRepository;
            _orderRepository = orderRepository;
            _timeProvider = timeProvider;

            _orderLastTimeUpdate = new ConcurrentDictionary<Guid, DateTime>();
            _orderTrackedItems = new ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TrackedItemState>>();
        }

        public void ClearCache()
        {
            _orderLastTimeUpdate.Clear();
            _orderTrackedItems.Clear();
        }

        public (EventContext EventContext,
                BumpContext BumpContext,
                OrderContext OrderContext,
                QueueContext QueueContext,
                TerminalRoutingContext RoutingContext) RecordChanges(
            EventContext eventContext,
            BumpContext bumpContext,
            OrderContext orderContext,
            QueueContext queueContext,
            TerminalRoutingContext routingContext)
        {
            // Init history and tracked-items cache on the first call for this order
            // (both in memory and in db). Without the cache the very first bump after
            // plugin startup would mis-detect a new status as an initial registration
            // (cache miss + DB had init from a previous session) — LAV-22298.
            // Also record items added to the order after init (e.g. after merging
            // another order) so that other terminals see their initial status
            // (LAV-25478: merged items would otherwise be absent from the target
            // terminal's history, leading to duplicated cards).
            if (!_orderLastTimeUpdate.ContainsKey(eventContext.KitchenOrder.Id))
            {
                // An order with no cache entry but existing DB rows is treated as already
                // initialized; only the tracked-items cache is rebuilt, and the last-update time
                // stays uncached until a later step sets it.
                if (_historyRepository.GetOrderHistory(eventContext.KitchenOrder.Id).Length == 0)
                {
                    InitOrderHistory(orderContext);
                    CacheOrderLastTimeUpdate(eventContext.KitchenOrder.Id);
                }
                else
                {
                    // After a restore, RecordUntrackedVisibleItems below sees the rebuilt cache,
                    // so only items with no history row at all get init rows.
                    RestoreTrackedItemsCache(eventContext.KitchenOrder.Id);
                }
            }

            // Runs on every event, including the final one, before the cache is dropped; it does
            // nothing for orders whose tracked-items cache was never created.
            RecordUntrackedVisibleItems(orderContext);

            // Removal happens after untracked items are recorded, so the final event still writes
            // init rows for late items; the bump below then records into a fresh tracked-items
            // entry that is removed again once its rows are saved.
            if (eventContext.IsFinalOrderProcessing)
            {
                // Clear cache for prepared order.
                _orderLastTimeUpdate.TryRemove(eventContext.KitchenOrder.Id, out _);
                _orderTrackedItems.TryRemove(eventContext.KitchenOrder.Id, out _);
            }

            if (bumpContext == null)
            {
                return (eventContext, bumpContext, orderContext, queueContext, routingContext);
            }

            var noNewOrderState = !bumpContext.NewOrderState.HasValue;
            var noUpdatedItems = bumpContext.ItemUpdates.IsNullOrEmpty();
            if (noNewOrderState && noUpdatedItems)
            {
                // Nothing to record.
                return (eventContext, bumpContext, orderContext, queueContext, routingContext);
            }

            // For the final event the time is not cached again, so the cache entry just removed
            // stays absent and later lookups fall back to the DB.
            if (!eventContext.IsFinalOrderProcessing)
            {
                CacheOrderLastTimeUpdate(eventContext.KitchenOrder.Id);
            }

            var logPrefix = GetLogPrefix(eventContext);
            _logger.Information($"{logPrefix} Update order's [{orderContext.OrderId}] change history.");
            // This uses the system clock, not _timeProvider, unlike the init and cache paths, so
            // bump rows and cached times can come from different clocks under a test provider.
            var now = DateTimeOffset.Now;
            if (bumpContext.NewOrderState.HasValue)
            {
                var orderHistory = OrderHistory.Create(
                    Guid.NewGuid(),
                    orderContext.KitchenOrderId,
                    bumpContext.TerminalCode,
                    bumpContext.NewOrderState.Value,
                    now);

                SaveOrderHistory(orderHistory);
            }

            if (!bumpContext.ItemUpdates.IsNullOrEmpty())
            {
                // An item-only change still writes an order row with the current state, so this
                // terminal gets an order-level record that GetTerminalLastOrdersData can return.
                if (noNewOrderState)
                {
                    // Need to save current order item(s) statuses to separate terminals when new item(s) added,
                    // but current order's status stays the same.
                    var orderHistory = OrderHistory.Create(
                        Guid.NewGuid(),
                        orderContext.KitchenOrderId,
                        bumpContext.TerminalCode,
                        orderContext.State,
                        now);

                    SaveOrderHistory(orderHistory);
                }

                // GetOrAdd is needed because the cache may be missing, for example when a restore
                // found no item rows or after the final event removed it (it is removed again
                // below).
                var trackedItems = _orderTrackedItems.GetOrAdd(orderContext.KitchenOrderId, _ => new ConcurrentDictionary<Guid, TrackedItemState>());

                // Filter out updates that this terminal already recorded:
                //   item is ALREADY tracked, its last known status equals update's status
                //   AND this terminal already appears in its viewers.
                // An item with the matching status but a terminal not in viewers is kept.
                // Anything else is a real change — keep.
                var actualItemUpdates = bumpContext.ItemUpdates
                    .Where(item =>
                        !(trackedItems.TryGetValue(item.ItemId, out var tracked) &&
                          tracked.Status == item.UpdatedStatus &&
                          tracked.SeenTerminalCodes.Contains(bumpContext.TerminalCode)))
                    .ToArray();

                // Returning here skips saving item rows, but an order row written above stays
                // saved.
                if (actualItemUpdates.Length == 0)
                {
                    return (eventContext, bumpContext, orderContext, queueContext, routingContext);
                }

                var itemsHistory = new List<OrderItemHistory>(actualItemUpdates.Length);
                foreach (var updateInfo in actualItemUpdates)
                {
                    // UpdatedStatus can be null; the item then keeps its last tracked status, so
                    // the row repeats a known state for this terminal rather than recording a
                    // change. An item never tracked has no known status and gets no row.
                    if (!updateInfo.UpdatedStatus.HasValue && !trackedItems.ContainsKey(updateInfo.ItemId))
                    {
                        continue;
                    }

                    var updatedStatus = updateInfo.UpdatedStatus
                        ?? (trackedItems.TryGetValue(updateInfo.ItemId, out var tracked)
                                 ? tracked.Status
                                 : default);

                    var itemHistory = OrderItemHistory.Create(
                        Guid.NewGuid(),
                        orderContext.KitchenOrderId,
                        updateInfo.ItemId,
                        bumpContext.TerminalCode,
                        updatedStatus,
                        now);

                    itemsHistory.Add(itemHistory);
                }

                SaveOrderItemsHistory(orderContext.KitchenOrderId, itemsHistory.ToArray());
                if (eventContext.IsFinalOrderProcessing)
                {
                    _orderTrackedItems.TryRemove(orderContext.KitchenOrderId, out _);
                }
            }

            return (eventContext, bumpContext, orderContext, queueContext, routingContext);
        }

        /// <summary>
        /// Returns the cached time when present; otherwise it reads both history tables, caches the
        /// latest date and returns it. Null means no history exists, and nothing is cached in that
        /// case.
        /// </summary>
        public DateTime? GetOrderLastStatusUpdateDate(Guid kitchenOrderId)
        {
            if (_orderLastTimeUpdate.TryGetValue(kitchenOrderId, out var cached))
            {
                return cached;
            }

            var orderHistory = _historyRepository.GetOrderHistory(kitchenOrderId);
            var orderItemsHistory = _historyRepository.GetOrderItemsHistory(kitchenOrderId);

            DateTime? lastOrderStateChange = null;
            if (orderHistory.Length > 0)
            {
                // DateTimeOffset.DateTime drops the offset, so the result is the stored clock time
                // and is compared with cached local times as is.
                lastOrderStateChange = orderHistory.Max(h => h.Date).DateTime;
            }

            DateTime? lastItemStateChange = null;
            if (orderItemsHistory.Length > 0)
            {
                lastItemStateChange = orderItemsHistory.Max(h => h.Date).DateTime;
            }

            var lastHistoryDate = SelectLatest(lastOrderStateChange, lastItemStateChange);
            if (lastHistoryDate.HasValue)
            {
                CacheOrderLastTimeUpdate(kitchenOrderId, lastHistoryDate.Value);
            }

            return lastHistoryDate;
        }

        /// <summary>
        /// Returns an empty list for a null or empty code or when there are no rows; orders missing
        /// from the order repository are skipped, so the result can be shorter than the number of
        /// records.
        /// </summary>
        public IList<OrderHistoryDto> GetTerminalHistory(string terminalCode, int ordersCount = 20)
        {
            if (string.IsNullOrEmpty(terminalCode))
            {
                _logger.Warning("Null or empty terminal code provided for history request.");
                return [];
            }

            var terminalLastOrderRecords = _historyRepository.GetTerminalLastOrdersData(terminalCode, ordersCount);
            if (terminalLastOrderRecords.Length == 0)
            {
                _logger.Warning($"[{terminalCode}] No orders history for terminal were found in database.");
                return [];
            }

            var ordersWithItemsInfo = _orderRepository.GetOrdersWithItems(terminalLastOrderRecords.Select(orderRecord => orderRecord.OrderId));

            var terminalOrdersHistory = new List<OrderHistoryDto>(terminalLastOrderRecords.Length);
            foreach (var orderRecord in terminalLastOrderRecords)
            {
                // A linear search per record, so the cost is records times orders; with the
                // default of 20 orders this is at most 400 comparisons.
                var orderInfo = ordersWithItemsInfo.FirstOrDefault(order => order.Id == orderRecord.OrderId);
                if (orderInfo == null)
                {
                    _logger.Warning($"[{terminalCode}] Order's [{orderRecord.OrderId}] data was not found.");
                    continue;
                }

                var historyInfo = ConvertToOrderHistoryDto(orderRecord, orderInfo);
                terminalOrdersHistory.Add(historyInfo);
            }

            return terminalOrdersHistory;
        }

        private OrderHistoryDto ConvertToOrderHistoryDto(
            OrderHistory orderRecord,
            Order orderInfo)
        {
            var state = new OrderStateHistoryDto(orderRecord.Date.DateTime, orderRecord.State, orderRecord.TerminalCode);

            // Items are looked up by the order record's own terminal code, which matches
            // terminalCode since the records come from that terminal's query.
            var terminalLastOrderItemRecords = _historyRepository.GetTerminalLastOrderItemsData(orderRecord.TerminalCode, orderRecord.OrderId);
            if (terminalLastOrderItemRecords.Length == 0)
            {
                return new OrderHistoryDto(orderInfo.Id, orderInfo.OrderNumber, orderRecord.Date.DateTime, state, []);
            }

            var itemsHistory = new List<OrderItemHistoryDto>(terminalLastOrderItemRecords.Length);
            foreach (var orderItemRecord in terminalLastOrderItemRecords)
            {
                var historyInfo = ConvertToOrderItemHistoryDto(orderItemRecord, orderInfo);
                if (historyInfo != null)
                {
                    itemsHistory.Add(historyInfo);
                }
            }

            return new OrderHistoryDto(orderInfo.Id, orderInfo.OrderNumber, orderRecord.Date.DateTime, state, itemsHistory);
        }

        private OrderItemHistoryDto ConvertToOrderItemHistoryDto(OrderItemHistory orderItemRecord, Order orderInfo)
        {
            // An item row with no matching order item is logged and left out instead of failing
            // the whole order.
            var orderItemInfo = orderInfo.OrderItems.FirstOrDefault(item => item.Id == orderItemRecord.ItemId);
            if (orderItemInfo == null)
            {
                _logger.Error($"Order's [{orderInfo.Id}] item [{orderItemRecord.ItemId}] has no saved info.");
                return null;
            }

            return new OrderItemHistoryDto(orderItemRecord.ItemId, orderItemInfo.ProductId, orderItemInfo.Name);
        }

        /// <summary>
        /// The empty terminal code marks init rows that belong to no terminal; these rows put the
        /// empty string into every item's viewer set through the cache.
        /// </summary>
        private void InitOrderHistory(OrderContext orderContext)
        {
            var now = _timeProvider.GetLocalNow();
            var orderHistory = OrderHistory.Create(
                Guid.NewGuid(),
                orderContext.KitchenOrderId,
                string.Empty,
                orderContext.State,
                now);

            SaveOrderHistory(orderHistory);

            // Only visible items get init rows; hidden ones get a row later only through a bump,
            // or once they become visible.
            var itemsHistory = orderContext.KitchenItems
                .Where(item => item.IsVisible)
                .ToArray()
                .Select(item => OrderItemHistory.Create(
                    Guid.NewGuid(),
                    orderContext.KitchenOrderId,
                    item.Id,
                    string.Empty,
                    item.ProcessingStatus,
                    now))
                .ToArray();

            SaveOrderItemsHistory(orderContext.KitchenOrderId, itemsHistory);
        }

        /// <summary>
        /// Reconstructs per-order tracked-items cache from DB after plugin restart.
        /// For each item we keep the latest status and the set of viewer terminals,
        /// matching what RecordChanges appends incrementally.
        /// Lazy load per order (on first event for that order) avoids
        /// scanning order_items_history for the whole table on startup.
        /// </summary>
        private void RestoreTrackedItemsCache(Guid kitchenOrderId)
        {
            var records = _historyRepository.GetOrderItemsHistory(kitchenOrderId);
            if (records.Length == 0)
            {
                return;
            }

            var trackedItems = _orderTrackedItems.GetOrAdd(kitchenOrderId, _ => new ConcurrentDictionary<Guid, TrackedItemState>());
            foreach (var group in records.GroupBy(h => h.ItemId))
            {
                // The status comes from the newest row by date, while viewers collect terminal
                // codes from every row of the item, matching what UpdateTrackedItemsCache builds
                // step by step.
                var latest = group.OrderByDescending(h => h.Date).First();
                var state = new TrackedItemState
                {
                    Status = latest.Status
                };
                foreach (var rec in group)
                {
                    state.SeenTerminalCodes.Add(rec.TerminalCode);
                }

                trackedItems[group.Key] = state;
            }
        }

        /// <summary>
        /// Records history for visible items that have no tracked state in this order.
        /// Typical trigger: merge of two orders adds new items whose history (and cache)
        /// only contain rows from the source terminal. Without writing init rows for
        /// every other terminal, merged items may show up twice in the merged order.
        /// </summary>
        private void RecordUntrackedVisibleItems(OrderContext orderContext)
        {
            if (!_orderTrackedItems.TryGetValue(orderContext.KitchenOrderId, out var trackedItems))
            {
                return;
            }

            // The cache is keyed per item only, so an item is skipped here once any terminal, or
            // the init step, has recorded it.
            var newItems = orderContext.KitchenItems
                .Where(item => item.IsVisible && !trackedItems.ContainsKey(item.Id))
                .ToArray();
            if (newItems.Length == 0)
            {
                return;
            }

            _logger.Information($"[{nameof(HistoryManager)}] Order [{orderContext.KitchenOrderId}] has [{newItems.Length}] new visible item(s) — recording initial history.");

            var now = _timeProvider.GetLocalNow();
            var itemsHistory = newItems
                .Select(item => OrderItemHistory.Create(
                    Guid.NewGuid(),
                    orderContext.KitchenOrderId,
                    item.Id,
                    string.Empty,
                    item.ProcessingStatus,
                    now.DateTime))
                .ToArray();

            SaveOrderItemsHistory(orderContext.KitchenOrderId, itemsHistory);
            CacheOrderLastTimeUpdate(orderContext.KitchenOrderId);
        }

        private void SaveOrderHistory(OrderHistory orderHistory)
        {
            _historyRepository.Add(orderHistory);
        }

        /// <summary>
        /// An empty array makes neither a DB call nor a cache change, so orders with no visible
        /// items get no tracked-items entry from init.
        /// </summary>
        private void SaveOrderItemsHistory(Guid kitchenOrderId, OrderItemHistory[] itemHistories)
        {
            if (itemHistories.Length == 0)
            {
                return;
            }

            _historyRepository.AddMany(itemHistories);
            // The cache is updated only after AddMany returns, so an exception from the repository
            // leaves the cache unchanged.
            UpdateTrackedItemsCache(kitchenOrderId, itemHistories);
        }

        private void UpdateTrackedItemsCache(Guid kitchenOrderId, IEnumerable<OrderItemHistory> itemHistories)
        {
            var trackedItems = _orderTrackedItems.GetOrAdd(kitchenOrderId, _ => new ConcurrentDictionary<Guid, TrackedItemState>());
            foreach (var itemHistory in itemHistories)
            {
                var state = trackedItems.GetOrAdd(itemHistory.ItemId, _ => new TrackedItemState());
                // The last row in the batch wins; TrackedItemState is not locked, so concurrent
                // events for one item may race here.
                state.Status = itemHistory.Status;
                state.SeenTerminalCodes.Add(itemHistory.TerminalCode);
            }
        }

        private void CacheOrderLastTimeUpdate(Guid kitchenOrderId)
        {
            CacheOrderLastTimeUpdate(kitchenOrderId, _timeProvider.GetLocalNow().DateTime);
        }

        private void CacheOrderLastTimeUpdate(Guid kitchenOrderId, DateTime dateTime)
        {
            // Keeps the later of the cached and the new time, so a DB-derived older date never
            // moves the value backwards; for example, a cached 12:05 stays when 12:01 is offered.
            _orderLastTimeUpdate.AddOrUpdate(kitchenOrderId, _ => dateTime, (_, previous) => previous > dateTime ? previous : dateTime);
        }

        private static string GetLogPrefix(EventContext eventContext)
        {
            return $"[{eventContext.CorrelationId}][{nameof(HistoryManager)}][{eventContext.KitchenOrder.Id}]";
        }

        /// <summary>
        /// A null counts as absent rather than earliest; for example, null and 10:00 give 10:00,
        /// and two nulls give null.
        /// </summary>
        private static DateTime? SelectLatest(DateTime? first, DateTime? second)
        {
            if (!first.HasValue && !second.HasValue)
            {
                return null;
            }

            if (!first.HasValue)
            {
                return second;
            }

            if (!second.HasValue)
            {
                return first;
            }

            return first.Value > second.Value ? first : second;
        }

        /// <summary>
        /// Cache entry for one item within one order: last known status and set of terminals that already recorded it.
        /// Set semantics make repeated "visits" by one terminal cheap and duplicate-free.
        /// </summary>
        private sealed class TrackedItemState
        {
            public KitchenOrderItemProcessingStatus Status { get; set; }

            public HashSet<string> SeenTerminalCodes { get; } = [];
        }
    }
}
