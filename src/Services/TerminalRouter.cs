using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Helpers;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing.Predicates;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Публичные методы класса реализуют интерфейс <see cref="ITerminalRouter"/>
    /// Также в нем есть публичные методы, не являющиеся частью интерфейса, их можно вызывать явно
    /// </summary>
    internal sealed partial class TerminalRouter : ITerminalRouter, IDisposable, IHasCache
    {
        /// <summary>
        /// Наша враппи для логгера
        /// </summary>
        private readonly IPluginLogger _logger;

        /// <summary>
        /// Репозиторий для работы с данными маршрутизации
        /// </summary>
        private readonly IRoutingRepository _routingRepository;

        /// <summary>
        /// Сервис для работы с операциями плагина
        /// </summary>
        private readonly IPluginContextService _pluginContextService;

        /// <summary>
        /// МЕнеджер для работы с настройками маршрутизации
        /// </summary>
        private readonly TerminalRouterSettingsManager _settings;

        /// <summary>
        /// Менеджер конфигурации
        /// </summary>
        private readonly IConfigurationManager _configurationManager;

        /// <summary>
        /// Кэш для маршрутизации заказа
        /// </summary>
        private readonly ConcurrentDictionary<Guid, List<OrderTerminalRouting>> _cachedRouting = new ConcurrentDictionary<Guid, List<OrderTerminalRouting>>();

        /// <summary>
        /// Создает новый экземпляр роутера
        /// </summary>
        /// <param name="logger">Объект файла журнала</param>
        /// <param name="routingRepository">Репозиторий для работы с данными маршрутизации</param>
        /// <param name="pluginContextService">Сервис для работы с данными и операциями плагина</param>
        /// <param name="configurationManager">Менеджер конфигурации</param>
        public TerminalRouter(
            IPluginLogger logger,
            IRoutingRepository routingRepository,
            IPluginContextService pluginContextService,
            IConfigurationManager configurationManager)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(routingRepository, nameof(routingRepository));
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
            CheckThat.IsNotNull(configurationManager, nameof(configurationManager));

            _logger = logger;
            _routingRepository = routingRepository;
            _pluginContextService = pluginContextService;
            _settings = new TerminalRouterSettingsManager(configurationManager.GetConfiguration());

            _configurationManager = configurationManager;
            _configurationManager.ConfigurationChanged += OnConfigurationChanged;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The handler is unsubscribed before the settings manager is disposed, so a
            // configuration change after disposal does not reach UpdateSettings on it.
            _configurationManager.ConfigurationChanged -= OnConfigurationChanged;
            _settings?.Dispose();
        }

        /// <inheritdoc />
        public void ClearCache()
        {
            // Empties only the in-memory cache. Stored rows stay, so the next lookup for an order
            // reads it back from the repository.
            _cachedRouting.Clear();
        }

        /// <inheritdoc />
        public bool CouldBeBumped(Guid kitchenOrderId, string terminalCode, bool needToClear)
        {
            // A clear request is always allowed through, even when nothing was routed, so stale
            // routing can still be removed for an order.
            if (needToClear)
            {
                return true;
            }

            var terminalRoutings = GetOrderRouting(kitchenOrderId);
            // Returns false when no routing exists, either because the order was never routed or
            // because its routing was already cleared by an earlier bump.
            if (terminalRoutings == null || terminalRoutings.Count == 0)
            {
                return false;
            }

            // Matches only the exact terminal code that was stored. A backup terminal code written
            // by Route matches only when the bump comes from that backup, not from the original
            // screen.
            var targetRouting = terminalRoutings.FirstOrDefault(r => r.TerminalCode == terminalCode);

            return HasAnyUpdates(targetRouting);
        }

        /// <inheritdoc />
        public (EventContext, BumpContext) ProcessBumpRequest(EventContext eventContext, BumpContext bumpContext)
        {
            var logPrefix = GetLogPrefix(eventContext);

            _logger.Information($"{logPrefix} Get bump request for terminal [{bumpContext.TerminalCode}].");

            // Reads the cache first and falls back to the repository, so routing survives a plugin
            // restart.
            var terminalsRouting = GetOrderRouting(eventContext.KitchenOrder.Id);
            if (terminalsRouting == null || terminalsRouting.Count == 0)
            {
                _logger.Warning($"{logPrefix} No routing info was saved. Skip bump request.");
                return (eventContext, bumpContext);
            }

            var terminalRouting = terminalsRouting.FirstOrDefault(r => r.TerminalCode == bumpContext.TerminalCode);
            // With no pending status change, nothing is applied. Routing is kept unless a clear
            // was requested, so a later Route call can still overwrite it.
            if (!HasAnyUpdates(terminalRouting))
            {
                _logger.Information($"{logPrefix} No updates for terminal [{bumpContext.TerminalCode}].");
                if (bumpContext.NeedToClear)
                {
                    _logger.Information($"{logPrefix} Requested to clear routing data.");
                    ClearOrderRouting(eventContext.KitchenOrder.Id);
                }
                return (eventContext, bumpContext);
            }

            // Builds one update per routed item, including items whose next status is null.
            // ChangeItemsStatus leaves those out when it groups by status.
            var updatedItems = terminalRouting.ItemRouting
                .Select(item => new OrderItemUpdate(item.Id, item.NextItemStatus, terminalRouting.TerminalCode))
                .ToArray();
            // The bump context carries the planned statuses before they are applied.
            bumpContext.Update(terminalRouting.NextOrderStatus, updatedItems);
            try
            {
                // Items are changed before the order. ChangeItemsStatus catches its own API errors
                // and only logs them; a failed order status change reaches this catch.
                ChangeItemsStatus(eventContext.KitchenOrder, updatedItems, logPrefix);
                ChangeOrderStatus(eventContext.KitchenOrder, terminalRouting, logPrefix);
            }
            catch (Exception exc)
            {
                _logger.Error($"{logPrefix} Error trying to update order and items status: {exc.Message}.");
                // The failure goes on to the pipeline, which aborts the event, so routing is not
                // cleared and the planned statuses are not saved; a repeated bump for the same
                // terminal tries the same updates again.
                throw;
            }

            _logger.Information($"{logPrefix} Order and order's items statuses were updated.");
            // Routing is cleared after the first successful bump from any terminal. Routing saved
            // for the other terminals of this order is dropped with it.
            ClearOrderRouting(eventContext.KitchenOrder.Id);
            _logger.Information($"{logPrefix} Routing for order was cleared.");

            // Reloads the order so later steps see the statuses just written. If the reload finds
            // no order, the old object is kept.
            var newKitchenOrder = _pluginContextService.TryGetKitchenOrderById(eventContext.KitchenOrder.Id);
            if (newKitchenOrder != null)
            {
                _logger.Information($"{logPrefix} Update kitchen order entity in event context.");
                eventContext.SetKitchenOrder(newKitchenOrder);
            }

            _logger.Information($"{logPrefix} End bump request processing.");

            return (eventContext, bumpContext);
        }

        /// <inheritdoc />
        public (EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext) Route(EventContext eventContext, BumpContext bumpContext, OrderContext orderContext, QueueContext queueContext)
        {
            var logPrefix = GetLogPrefix(eventContext);

            _logger.Information($"{logPrefix} Got route request for order.");

            // An automatic bump ends the event without any routing. Saved routing is cleared so a
            // later manual bump finds nothing to apply.
            if (bumpContext != null && bumpContext.IsAutomatic)
            {
                _logger.Information($"{logPrefix} Autobump requested was retrieved. Clear routing data for order.");
                ClearOrderRouting(eventContext.KitchenOrder.Id);

                eventContext.Finish();

                var emptyRoutingContext = new TerminalRoutingContext(Array.Empty<TerminalRoutingInfo>());
                return (eventContext, bumpContext, orderContext, queueContext, emptyRoutingContext);
            }

            _logger.Information($"{logPrefix} Finding routing for order.");

            // A HashSet, because a terminal and its backup may resolve to the same code. Repeated
            // codes are therefore logged once.
            var offlineTerminals = new HashSet<string>();
            var orderRouting = new List<OrderTerminalRouting>(_settings.TerminalsCount);
            var terminalRouting = new List<TerminalRoutingInfo>(_settings.TerminalsCount);

            foreach (var terminal in _settings.Terminals)
            {
                var routing = GetTerminalRouting(terminal, orderContext, queueContext, logPrefix);
                if (routing == null)
                {
                    continue;
                }

                // A DTR Expo screen holding a parked order is treated like an offline screen. Its
                // routing is still saved below, so a later bump can apply it.
                var parkedOnDTRExpo = IsParkedOnDTRExpo(terminal, orderContext);
                if (parkedOnDTRExpo)
                {
                    _logger.Information($"{logPrefix} Order is parked on DTR Expo terminal [{terminal.Code}]. Routing saved but not forwarded.");
                }

                if (routing.IsOffline || parkedOnDTRExpo)
                {
                    offlineTerminals.Add(routing.TerminalCode);
                }
                else
                {
                    terminalRouting.Add(routing);
                }
                
                // A row is saved for every terminal that got routing, whether offline or not. Item
                // rows point to it through routingRow.Id.
                var routingRow = OrderTerminalRouting.Create(
                    Guid.NewGuid(),
                    eventContext.KitchenOrder.Id,
                    routing.TerminalCode,
                    routing.NextOrderStatus,
                    routing.ViewMode);

                foreach (var itemRouting in routing.OrderItemsRouting)
                {
                    routingRow.AddItemRouting(OrderItemRouting.Create(
                        itemRouting.ItemId,
                        routingRow.Id,
                        itemRouting.NextItemStatus));
                }

                orderRouting.Add(routingRow);
            }

            // Replaces all stored routing for the order. When no terminal matched, the old routing
            // is removed and nothing new is written.
            UpdateOrderRouting(eventContext, orderRouting);

            var terminalsString = string.Join(", ", terminalRouting.Select(r => r.TerminalCode));
            _logger.Information($"{logPrefix} Create routing context for active terminals [{terminalsString}].");
            _logger.Information($"{logPrefix} Offline terminals [{string.Join(", ", offlineTerminals)}].");

            var routingContext = new TerminalRoutingContext(terminalRouting);

            // A closed order that no terminal shows has nothing left to wait for, so the event is
            // finished here.
            if (terminalRouting.Count == 0 && orderContext.OrderStatus == OrderStatus.Closed)
            {
                // Finish event if order on all terminals have been parked to the archive, in case queue processing still active.
                eventContext.Finish();
            }

            return (eventContext, bumpContext, orderContext, queueContext, routingContext);
        }

        /// <summary>
        /// Вызывается при изменении конфигурации
        /// </summary>
        /// <param name="sender">Источник события</param>
        /// <param name="e">Данные события</param>
        private void OnConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            _settings.UpdateSettings(e.Configuration);
        }

        /// <summary>
        /// Обновление данных маршрутизации для заказа
        /// </summary>
        /// <param name="eventContext">Данные о событии</param>
        /// <param name="orderRouting">Данные маршрутизации заказа</param>
        private void UpdateOrderRouting(EventContext eventContext, List<OrderTerminalRouting> orderRouting)
        {
            // Removing first and then adding makes routing a full replace, never a merge. Old rows
            // for terminals that no longer match do not survive.
            _routingRepository.Remove(eventContext.KitchenOrder.Id);
            if (orderRouting.Count == 0)
            {
                // When the list is empty, the cache entry is removed rather than left as an empty
                // list. Reads then fall back to the repository, which was just emptied.
                _cachedRouting.TryRemove(eventContext.KitchenOrder.Id, out _);
            }
            else
            {
                // The cache holds the same list object that is passed to AddMany, not a copy.
                _cachedRouting.AddOrUpdate(eventContext.KitchenOrder.Id, _ => orderRouting, (_, existing) => orderRouting);
                _routingRepository.AddMany(orderRouting);
            }
        }

        /// <summary>
        /// Получение данных маршрутизации для заказа
        /// </summary>
        /// <param name="kitchenOrderId">Идентификатор кухонного заказа</param>
        /// <returns>Данные маршрутизации</returns>
        private ICollection<OrderTerminalRouting> GetOrderRouting(Guid kitchenOrderId)
        {
            if (_cachedRouting.TryGetValue(kitchenOrderId, out var orderRouting))
            {
                return orderRouting;
            }

            // May return null or an empty collection. Callers check for both.
            return _routingRepository.GetWithItemsRouting(kitchenOrderId);
        }

        /// <summary>
        /// Удаление данных маршрутизации для заказа и очистка кэша
        /// </summary>
        /// <param name="kitchenOrderId">Идентификатор кухонного заказа</param>
        private void ClearOrderRouting(Guid kitchenOrderId)
        {
            _cachedRouting.TryRemove(kitchenOrderId, out _);
            _routingRepository.Remove(kitchenOrderId);
        }

        /// <summary>
        /// Проверяет наличие обновлений для заданной маршрутизации терминала
        /// </summary>
        /// <param name="terminalRouting">Маршрутизация терминала</param>
        /// <returns>True, если есть обновления статуса заказа или его позиций</returns>
        private static bool HasAnyUpdates(OrderTerminalRouting terminalRouting)
        {
            if (terminalRouting == null)
            {
                return false;
            }

            // A pending order status alone counts as an update, even when the item list is empty.
            if (terminalRouting.NextOrderStatus != null)
            {
                return true;
            }

            if (terminalRouting.ItemRouting.Count == 0)
            {
                return false;
            }

            return terminalRouting.ItemRouting.Any(item => item.NextItemStatus != null);
        }

        /// <summary>
        /// Обновляет статус кухонного заказа
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <param name="terminalRouting">Данные маршрутизации терминала.</param>
        /// <param name="logPrefix">Префикс сообщения журнала</param>
        private void ChangeOrderStatus(IKitchenOrder kitchenOrder, OrderTerminalRouting terminalRouting, string logPrefix)
        {
            if (terminalRouting.NextOrderStatus == null)
            {
                return;
            }

            // Maps the stored order state to the API processing status before it is written.
            var newStatus = KitchenStatusHelper.GetKitchenOrderProcessingStatus(terminalRouting.NextOrderStatus.Value);

            _logger.Information($"{logPrefix} Update order status to [{newStatus}].");
            try
            {
                _pluginContextService.SetKitchenOrderProcessingStatus(kitchenOrder.Id, newStatus);
            }
            catch (Exception exc)
            {
                _logger.Error(exc, $"{logPrefix} Error while updating order's status.");
                throw;
            }

            _logger.Information($"{logPrefix} Order status was successfully updated.");
        }

        /// <summary>
        /// Обновляет статус позиций кухонного заказа
        /// </summary>
        /// <param name="kitchenOrder">Кухонный заказ</param>
        /// <param name="itemsUpdate">Обновления для позиций заказа</param>
        /// <param name="logPrefix">Префикс сообщения журнала</param>
        private void ChangeItemsStatus(IKitchenOrder kitchenOrder, OrderItemUpdate[] itemsUpdate, string logPrefix)
        {
            if (itemsUpdate.Length == 0)
            {
                return;
            }

            // Deferred LINQ queries are re-run for every lookup below, so each update scans the
            // order's items again.
            var items = kitchenOrder.Items.OfType<IKitchenOrderProductItem>();
            var separateModifiers = items
                .SelectMany(item => item.Modifiers.Where(mod => mod.IsSeparate));

            // Updates are grouped by target status so that each status needs one API call. Updates
            // with no status are dropped here.
            var updatesByStatus = itemsUpdate
                .Where(item => item.UpdatedStatus.HasValue)
                .GroupBy(item => item.UpdatedStatus.Value)
                .ToDictionary(i => i.Key, i => i.AsEnumerable());

            foreach (var updatesInfo in updatesByStatus)
            {
                var cookingItems = new List<IKitchenOrderCookingItem>();
                var modifierItems = new List<IKitchenOrderModifierItem>();
                var itemNames = new List<string>();

                foreach (var itemUpdate in updatesInfo.Value)
                {
                    var orderItem = items.FirstOrDefault(item => item.Id == itemUpdate.ItemId);
                    // Deleted items are skipped. An id that matches no product item is then looked
                    // up among the separate modifiers.
                    if (orderItem != null && !orderItem.Deleted)
                    {
                        cookingItems.Add(orderItem);
                        itemNames.Add(orderItem.Product.Name);
                        continue;
                    }

                    var modifierItem = separateModifiers.FirstOrDefault(item => item.Id == itemUpdate.ItemId);
                    if (modifierItem != null && !modifierItem.Deleted)
                    {
                        modifierItems.Add(modifierItem);
                        itemNames.Add(modifierItem.Product.Name);
                    }
                }

                var newStatus = updatesInfo.Key;
                // If every item in a group is deleted or missing, the API call is skipped for that
                // status.
                if (cookingItems.Count == 0 && modifierItems.Count == 0)
                {
                    _logger.Information($"{logPrefix} No not deleted items were " +
                        $"found to update to new status [{newStatus}].");
                    continue;
                }

                _logger.Information($"{logPrefix} Update items [{string.Join(", ", itemNames)}]" +
                    $" status to [{newStatus}].");
                try
                {
                    _pluginContextService.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder.Id, cookingItems, modifierItems, newStatus);
                }
                catch (Exception exc)
                {
                    _logger.Error(exc, $"{logPrefix} Error while updating order item's status.");
                    // A failure for one status group is only logged. The other groups are still
                    // applied.
                    continue;
                }

                _logger.Information($"{logPrefix} Order item's statuses were successfully updated.");
            }
        }

        /// <summary>
        /// Вычисляет следующий статус заказа на основе в состояния заказа и предиката маршрутизации
        /// </summary>
        /// <param name="predicate">Предикат маршрутизации</param>
        /// <param name="orderContext">Контекст заказа</param>
        /// <param name="allowNextStatusTransition">Разрешение перевода заказа на следующий статус</param>
        /// <returns>Следующий статус</returns>
        private static KitchenOrderState? GetNextStatus(OrderPredicate predicate, OrderContext orderContext, bool allowNextStatusTransition)
        {
            // Payment rules can block any status change. In that case no next status is stored and
            // the bump changes nothing for the order.
            if (!allowNextStatusTransition)
            {
                return null;
            }

            if (!predicate.EnableCustomBumpStatus)
            {
                return predicate.NextState;
            }

            // In custom mode, the order's state must have status events defined. Otherwise there
            // is no next status.
            if (!predicate.StatusEventsByState.TryGetValue(orderContext.State, out var statusEventsByState)
                || statusEventsByState.Count == 0)
            {
                return null;
            }

            foreach (var statusEvent in statusEventsByState)
            {
                // The first event whose SkipForwardToBump flag matches the order's SkipForward
                // flag is used. Events are checked in their configured order.
                if (statusEvent.SkipForwardToBump == orderContext.SkipForward)
                {
                    return statusEvent.NextState;
                }
            }

            return null;
        }

        /// <summary>
        /// Проверяет, припаркован ли заказ на терминале DTR Expo
        /// </summary>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderContext">Заказ</param>
        /// <returns>True, если заказ припаркован</returns>
        private bool IsParkedOnDTRExpo(Terminal terminal, OrderContext orderContext)
        {
            if (terminal.TerminalMode != "DTREXPO")
            {
                return false;
            }

            return orderContext.IsParked;
        }

        /// <summary>
        /// Получает код терминала с учетом резервирования
        /// </summary>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <returns>Код терминала или код резервного терминала, если целевой терминал неактивен.
        /// Если резервный терминал не определен, вернет исходный код.
        /// Вторым параметром возвращает результат (True), если целевой терминал
        /// неактивен и не определен резервный терминал</returns>
        private (string TerminalCode, bool Offline) GetTerminalCode(
            Terminal terminal,
            Guid orderId)
        {
            (string, bool) OnlineResult(string terminalCode) => (terminalCode, false);
            (string, bool) OfflineResult(string terminalCode) => (terminalCode, true);

            // An active terminal is never replaced by its backup. If the order is not assigned to
            // it, a null code is returned as online.
            if (terminal.IsActive)
            {
                if (!IsTerminalAvailableForOrder(terminal, orderId))
                {
                    return OnlineResult(null);
                }

                return OnlineResult(terminal.Code);
            }

            // An inactive terminal sends its routing to its backup. Without a backup, the original
            // code is kept and marked offline.
            var backupTerminalCode = _settings.GetBackupTerminalCode(terminal.Code);
            if (string.IsNullOrEmpty(backupTerminalCode))
            {
                return OfflineResult(terminal.Code);
            }

            return OnlineResult(backupTerminalCode);
        }

        /// <summary>
        /// Получает данные маршрутизации позиций заказа
        /// </summary>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderContext">Данные заказа</param>
        /// <param name="allowNextStatusTransition">Разрешает изменение статуса</param>
        /// <param name="logPrefix">Префикс сообщения в журнале</param>
        /// <returns>Список данных по маршрутизации</returns>
        private List<OrderItemRoutingInfo> GetItemsRouting(
            Terminal terminal,
            OrderContext orderContext,
            bool allowNextStatusTransition,
            string logPrefix)
        {
            var routingList = new List<OrderItemRoutingInfo>(orderContext.KitchenItems.Count);
            // Only visible items are routed. The list is sized for all kitchen items, hidden ones
            // included.
            foreach (var item in orderContext.KitchenItems.Where(i => i.IsVisible))
            {
                var routing = GetItemRouting(item, terminal, orderContext, allowNextStatusTransition);
                if (routing == null)
                {
                    continue;
                }

                _logger.Information($"{logPrefix} Route item [{item.ProductName}] on terminal [{terminal.Code}]. " +
                    $"Next item status [{routing.NextItemStatus}].");

                routingList.Add(routing);
            }
            return routingList;
        }

        /// <summary>
        /// Проверяет возможность изменить статус заказа на следующий
        /// </summary>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderContext">Данные заказа</param>
        /// <returns>True, если статус заказа можно изменить</returns>
        private static bool AllowNextStatusTransition(Terminal terminal, OrderContext orderContext)
        {
            // BumpUnpaidOrders overrides every payment check.
            if (terminal.BumpUnpaidOrders)
            {
                return true;
            }

            // Closed or deleted orders may always move on, paid or not.
            if (orderContext.OrderStatus == OrderStatus.Closed
                || orderContext.OrderStatus == OrderStatus.Deleted)
            {
                return true;
            }

            if (!orderContext.IsPaymentProcessed)
            {
                return false;
            }

            // A paid order still may not move on while SkipCar is set.
            return !orderContext.SkipCar;
        }

        /// <summary>
        /// Проверяет, может ли терминал отображать информацию о заказе.
        /// </summary>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <returns>True, если заказ доступен на заданном терминале</returns>
        private static bool IsTerminalAvailableForOrder(Terminal terminal, Guid orderId)
        {
            // An empty or null OrderIds list means the terminal shows every order. A non-empty
            // list limits it to the orders listed.
            if (terminal.OrderIds.IsNullOrEmpty())
            {
                return true;
            }

            return terminal.OrderIds.Contains(orderId);
        }

        /// <summary>
        /// Проверяет, нужно ли отображать заказ на данном терминале
        /// </summary>
        /// <param name="predicate">Правила для отображения заказа на терминале</param>
        /// <param name="orderContext">Контекст заказа</param>
        /// <param name="queueCodes">Коды открытых экранов</param>
        /// <returns>True, если заказ можно отображать</returns>
        private bool ShouldBeShownOnTerminal(OrderPredicate predicate, OrderContext orderContext, IReadOnlyCollection<int> queueCodes)
        {
            // An empty OrderTypes list accepts any order type. A non-empty list rejects an order
            // that has no type.
            if (predicate.OrderTypes.Count > 0
                && (orderContext.OrderTypeId == null || !predicate.OrderTypes.Contains(orderContext.OrderTypeId.Value)))
            {
                return false;
            }

            // A queue code of -1 skips the queue check. Any other code must be among the open
            // screens' codes.
            if (orderContext.QueueCode != -1 && !queueCodes.Contains(orderContext.QueueCode))
            {
                return false;
            }

            if (predicate.SourceCodes.Count > 0
                && (orderContext.SourceName == null || !predicate.SourceCodes.Contains(orderContext.SourceName)))
            {
                return false;
            }

            // In default mode, an empty OrderStates list accepts every state.
            if (!predicate.EnableCustomBumpStatus)
            {
                return predicate.OrderStates.Count == 0 || predicate.OrderStates.Contains(orderContext.State);
            }

            // In custom mode, the order's state must have at least one non-null status event, or
            // the terminal is skipped.
            return predicate.StatusEventsByState.Count > 0 && predicate.StatusEventsByState.TryGetValue(
                orderContext.State, out var statusEventsByState) && statusEventsByState.FirstOrDefault() != null;
        }

        /// <summary>
        /// Получает данные маршрутизации позиции заказа
        /// </summary>
        /// <param name="item">Позиция заказа</param>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderContext">данные заказа</param>
        /// <param name="allowNextStatusTransition">Разрешает изменение статуса</param>
        /// <returns>Данные по маршрутизации</returns>
        private OrderItemRoutingInfo GetItemRouting(
            KitchenOrderItem item,
            Terminal terminal,
            OrderContext orderContext,
            bool allowNextStatusTransition)
        {
            var orderItemPredicates = _settings.GetOrderItemPredicates(terminal.Code);
            // The first predicate that matches wins, so the order of predicates in the settings
            // sets priority.
            foreach (var routingPredicate in orderItemPredicates)
            {
                if (!HasValidProductionPlace(item, routingPredicate)
                    || !HasValidPreparationStatus(item, orderContext, routingPredicate))
                {
                    continue;
                }

                // A matched item is still routed when status changes are not allowed, but with no
                // next status. It shows on the screen, and a bump leaves it unchanged.
                if (!allowNextStatusTransition)
                {
                    return new OrderItemRoutingInfo(item.Id, null);
                }

                return new OrderItemRoutingInfo(item.Id, routingPredicate.NextStatus);
            }

            return null;
        }

        /// <summary>
        /// Проверяет, корректное ли производственное место для позиции заказа
        /// </summary>
        /// <param name="item">Позиция заказа</param>
        /// <param name="predicate">Предикат маршрутизации</param>
        /// <returns>True, если производственное место дейтвительное</returns>
        private static bool HasValidProductionPlace(KitchenOrderItem item, OrderItemPredicate predicate)
        {
            return predicate.ProductionPlaceCode == item.CookingPlaceId;
        }

        /// <summary>
        /// Проверяет, подходит ли статус обработки
        /// позиции заказа для данного предиката маршрутизации
        /// </summary>
        /// <param name="item">Позиция заказа</param>
        /// <param name="orderContext">Данные о кухонном заказе</param>
        /// <param name="predicate">Предикат маршрутизации</param>
        /// <returns>True, если статус позиции подходит</returns>
        private static bool HasValidPreparationStatus(KitchenOrderItem item, OrderContext orderContext, OrderItemPredicate predicate)
        {
            return predicate.PreparationStatus == null
                || predicate.PreparationStatus == GetLastItemStatus(item, orderContext);
        }

        /// <summary>
        /// Получает последний известный статус позиции заказа
        /// </summary>
        /// <param name="item">Позиция заказа</param>
        /// <param name="orderContext">Данные заказа</param>
        /// <returns>Статус позиции</returns>
        private static KitchenOrderItemProcessingStatus GetLastItemStatus(KitchenOrderItem item, OrderContext orderContext)
        {
            // A deleted item's current status may no longer reflect its state. The status saved
            // when it was deleted is used instead when one exists.
            if (!item.Deleted)
            {
                return item.ProcessingStatus;
            }

            if (orderContext.SavedDeletedItems.IsNullOrEmpty())
            {
                return item.ProcessingStatus;
            }

            var savedDeletedItem = orderContext.SavedDeletedItems
                .FirstOrDefault(deletedItem => deletedItem.ItemId == item.Id);
            if (savedDeletedItem == null)
            {
                return item.ProcessingStatus;
            }

            return savedDeletedItem.ProcessingStatus;
        }

        /// <summary>
        /// Возвращает префикс для сообщений журнала
        /// </summary>
        /// <returns>Префикс для сообщения</returns>
        private static string GetLogPrefix(EventContext eventContext)
        {
            // The prefix joins the correlation id and the kitchen order id so that the log lines
            // of one event can be traced together.
            return $"[{eventContext.CorrelationId}][{nameof(TerminalRouter)}][{eventContext.KitchenOrder.Id}]";
        }
    }
}
