/*
 * Builds the OrderContext for one kitchen-order event by merging the live order and kitchen order
 * with a persisted Order record. ExtractOrderData first looks the record up in an in-memory cache,
 * then in the repository. A missing record is created and added. An existing record is compared
 * field by field and written back only when something changed. The skip-car, parked and
 * skip-forward flags come from the external data manager, and a failed lookup there is logged and
 * treated as no change. Every write updates the cache and the repository together, so the cache
 * keeps the last written object until ClearCache empties it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Represents a data extractor for order data.
    /// </summary>
    internal sealed class OrderDataExtractor : IOrderDataExtractor, IHasCache
    {
        private readonly IPluginLogger _logger;
        private readonly IOrderRepository _orderRepository;
        private readonly IExternalDataManager _externalDataManager;
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Maps Order.Id to the last Order written by this instance, and GetOrderData probes it
        /// with the kitchen order's Id. ConcurrentDictionary only makes each lookup or replace
        /// atomic: the cached Order objects are mutated in place by the update methods below.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Order> _cachedData;

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderDataExtractor"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="orderRepository">The order repository.</param>
        /// <param name="externalDataManager">The external data manager.</param>
        /// <param name="timeProvider">The time provider.</param>
        public OrderDataExtractor(IPluginLogger logger, IOrderRepository orderRepository,
            IExternalDataManager externalDataManager, TimeProvider timeProvider)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(orderRepository, nameof(orderRepository));
            CheckThat.IsNotNull(externalDataManager, nameof(externalDataManager));
            CheckThat.IsNotNull(timeProvider, nameof(timeProvider));

            _logger = logger;
            _orderRepository = orderRepository;
            _externalDataManager = externalDataManager;
            _timeProvider = timeProvider;
            // The cache starts empty, so the first lookup for any order falls through to the
            // repository.
            _cachedData = new ConcurrentDictionary<Guid, Order>();
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void ClearCache()
        {
            // After clearing, GetOrderData reloads records from the repository. Order instances
            // already handed out keep whatever state they had.
            _cachedData.Clear();
        }

        /// <summary>
        /// Updates the skip car value.
        /// </summary>
        /// <param name="orderData">The order data.</param>
        /// <param name="logPrefix">The log prefix.</param>
        public void UpdateSkipCarValue(Order orderData, string logPrefix)
        {
            // A null order is ignored: nothing is queried and nothing is written.
            if (orderData == null)
            {
                return;
            }

            // The internal method returns false when SkipCar is already true, when the external
            // lookup throws, or when the value is unchanged. In each of those cases the database
            // is not touched.
            var isUpdated = UpdateSkipCarValueInternal(orderData, logPrefix);
            if (!isUpdated)
            {
                return;
            }

            _logger.Information(logPrefix + " Update order data in database (SkipCar updated).");
            // Replaces the cached instance and persists the change through the repository.
            UpdateOrderData(orderData);
        }

        /// <summary>
        /// Updates the is parked value.
        /// </summary>
        /// <param name="orderData">The order data.</param>
        /// <param name="logPrefix">The log prefix.</param>
        /// <returns>True if the value was updated, false otherwise.</returns>
        public bool UpdateIsParkedValue(Order orderData, string logPrefix)
        {
            // Null input reports false, just as "unchanged" does, so callers cannot tell the two
            // apart.
            if (orderData == null)
            {
                return false;
            }

            // A false result also covers an exception from the external lookup, which the internal
            // method has already logged.
            var isUpdated = UpdateIsParkedValueInternal(orderData, logPrefix);
            if (!isUpdated)
            {
                return false;
            }

            _logger.Information(logPrefix + " Update order data in database (IsParked updated).");
            UpdateOrderData(orderData);

            return true;
        }

        /// <summary>
        /// Updates the skip forward value.
        /// </summary>
        /// <param name="orderData">The order data.</param>
        /// <param name="logPrefix">The log prefix.</param>
        /// <returns>True if the value was updated, false otherwise.</returns>
        public bool UpdateSkipForwardValue(Order orderData, string logPrefix)
        {
            if (orderData == null)
            {
                return false;
            }

            // Same pattern as the parked flag: the write happens only on a real change.
            var isUpdated = UpdateSkipForwardValueInternal(orderData, logPrefix);
            if (!isUpdated)
            {
                return false;
            }

            _logger.Information(logPrefix + " Update order data in database (SkipForward updated).");
            UpdateOrderData(orderData);

            return true;
        }

        /// <summary>
        /// Gets the order data.
        /// </summary>
        /// <param name="kitchenOrder">The kitchen order.</param>
        /// <returns>The order data.</returns>
        public Order GetOrderData(IKitchenOrder kitchenOrder)
        {
            // A cache hit returns the very instance that later updates mutate. A repository result
            // is not cached here; it enters the cache only when written through UpdateOrderData or
            // AddOrderData.
            if (_cachedData.TryGetValue(kitchenOrder.Id, out var orderData))
            {
                return orderData;
            }

            // A null result is what ExtractOrderData treats as "no record yet", which triggers
            // creation.
            return _orderRepository.GetOrderWithItems(kitchenOrder.Id);
        }

        /// <summary>
        /// Extracts the order data.
        /// </summary>
        /// <param name="eventContext">The event context.</param>
        /// <param name="bumpContext">The bump context.</param>
        /// <returns>The order context.</returns>
        public (EventContext EventContext, BumpContext BumpContext, OrderContext OrderContext) ExtractOrderData(EventContext eventContext,
            BumpContext bumpContext)
        {
            var kitchenOrder = eventContext.KitchenOrder;
            var order = eventContext.Order;
            var logPrefix = GetLogPrefix(eventContext);
            _logger.Information(logPrefix + " Extract order's info.");

            // Collects only the payment type ids, one per payment, duplicates included.
            var paymentTypes = order.Payments.Select(payment => payment.Type.Id).ToArray();
            // Counts as paid only on an exact match with a positive total. For example, 12 of 12
            // is paid, 10 of 12 is not, and 0 of 0 is not.
            var isPaymentProcessed = order.ProcessedPaymentsSum == order.ResultSum && order.ResultSum > 0;
            // Kitchen items are read before the saved record is touched, so both the create path
            // and the update path compare against the same snapshot.
            var items = GetKitchenOrderItems(kitchenOrder);

            // Stays empty for a newly created record, so the context then reports no previous
            // items.
            var previousOrderItems = new List<OrderItem>();
            OrderStatus previousOrderStatus;
            var orderData = GetOrderData(kitchenOrder);

            if (orderData == null)
            {
                orderData = CreateNewOrderData(eventContext, items, isPaymentProcessed, logPrefix);
                // For a new record the "previous" status is read after creation, so it already
                // includes the Closed adjustment made by UpdateOrderStatus. Previous and current
                // status are therefore equal.
                previousOrderStatus = orderData.OrderStatus;
            }
            else
            {
                previousOrderItems = orderData.OrderItems.Select(item => OrderItem.Create(item.Id, item.OrderId, item.ProductId,
                    item.ProductQuantity, item.Name, item.ProcessingStatus, item.IsDeleted, item.IsModifier, item.IsSeparate)).ToList();
                previousOrderStatus = orderData.OrderStatus;
                UpdateOrderData(orderData, items, bumpContext, order, isPaymentProcessed, logPrefix);
            }

            // Includes items deleted in earlier events too, because saved items keep IsDeleted
            // once it is set.
            var deletedItems = orderData.OrderItems.Where(item => item.IsDeleted)
                .Select(item => new DeletedKitchenItem(item.Id, item.ProcessingStatus)).ToArray();

            var orderTypeId = kitchenOrder.OrderType?.Id;

            _logger.Information(logPrefix + " Order info:" +
                                $"\nNumber [{eventContext.Order.Number}]," +
                                $"\nPrevious status [{previousOrderStatus}]," +
                                $"\nStatus [{orderData.OrderStatus}]," +
                                $"\nState [{orderData.State}]," +
                                $"\nKitchen status [{kitchenOrder.ProcessingStatus}]," +
                                $"\nSkip car [{orderData.SkipCar}]," +
                                $"\nPayment processed [{isPaymentProcessed}]," +
                                $"\nOrder type id [{orderTypeId}]," +
                                $"\nDeleted items count [{deletedItems.Length}]");

            // The queue code falls back to -1 when the external manager has no kitchen order data
            // or that data has no queue.
            var orderContext = new OrderContext(kitchenOrder.BaseOrderId, kitchenOrder.Id, kitchenOrder.Number,
                previousOrderStatus,  orderData.OrderStatus, orderData.State, kitchenOrder.OriginName, isPaymentProcessed, orderData.SkipCar,
                paymentTypes, orderTypeId, kitchenOrder.ProcessingStatus, items, deletedItems, orderData.IsParked,
                orderData.SkipForward, previousOrderItems, orderData.OrderItems.ToList(),
                _externalDataManager.GetKitchenOrderData<KitchenOrderData>(kitchenOrder)?.Queue?.QueueCode ?? -1);

            return (eventContext, bumpContext, orderContext);
        }

        /// <summary>
        /// Flattens the kitchen order into one list: each product item is followed by its own
        /// modifiers. Products get a null parent id and default values for the last three flags.
        /// Modifiers get their product's id as parent and IsModifier set to true. Items that are
        /// not product items are skipped by OfType.
        /// </summary>
        private List<KitchenOrderItem> GetKitchenOrderItems(IKitchenOrder kitchenOrder)
        {
            var items = new List<KitchenOrderItem>();

            foreach (var cookingItem in kitchenOrder.Items.OfType<IKitchenOrderProductItem>())
            {
                items.Add(new KitchenOrderItem(
                    cookingItem.Id,
                    null,
                    cookingItem.Product.Name,
                    cookingItem.Product.Id,
                    cookingItem.ProcessingStatus,
                    cookingItem.Kitchen.Id,
                    cookingItem.Amount,
                    cookingItem.Deleted,
                    default,
                    default,
                    default
                ));

                foreach (var modifier in cookingItem.Modifiers)
                {
                    items.Add(new KitchenOrderItem(
                        modifier.Id,
                        cookingItem.Id,
                        modifier.Product.Name,
                        modifier.Product.Id,
                        modifier.ProcessingStatus,
                        modifier.Kitchen.Id,
                        modifier.Amount,
                        modifier.Deleted,
                        true,
                        modifier.AmountIndependentOfParentAmount,
                        isSeparate: modifier.IsSeparate
                    ));
                }
            }

            return items;
        }

        private void UpdateOrderData(Order orderData)
        {
            // Both factories return the same object, so whatever instance was cached under this id
            // is replaced by this one.
            _cachedData.AddOrUpdate(orderData.Id, _ => orderData, (_, previous) => orderData);
            // The cache is set before the repository call, so it already holds the changed object
            // when Update runs.
            _orderRepository.Update(orderData);
        }

        private void AddOrderData(Order orderData)
        {
            // Creation goes through Add instead of Update; the cache handling is the same as in
            // UpdateOrderData.
            _cachedData.AddOrUpdate(orderData.Id, _ => orderData, (_, previous) => orderData);
            _orderRepository.Add(orderData);
        }

        private Order CreateNewOrderData(EventContext eventContext, List<KitchenOrderItem> kitchenOrderItems,
            bool isPaymentProcessed, string logPrefix)
        {
            // Starts from the live order status with state Queued and all three flags false. The
            // calls that follow then fill those values from external data and payment.
            var orderData = Order.Create(
                eventContext.KitchenOrder.Id,
                eventContext.KitchenOrder.Number,
                eventContext.Order.Status,
                KitchenOrderState.Queued,
                false,
                false,
                false
            );

            // Must run before UpdateOrderStatus, which reads SkipCar. For example, a paid order
            // whose external skip-car value is true keeps its live status instead of being forced
            // to Closed.
            UpdateSkipCarValueInternal(orderData, logPrefix);
            UpdateOrderStatus(orderData, eventContext.Order, isPaymentProcessed);

            UpdateIsParkedValueInternal(orderData, logPrefix);
            UpdateSkipForwardValueInternal(orderData, logPrefix);

            // Every kitchen item is copied, including items already marked deleted.
            foreach (var item in kitchenOrderItems)
            {
                orderData.OrderItems.Add(
                    OrderItem.Create(
                        item.Id,
                        orderData.Id,
                        item.ProductId,
                        item.Amount,
                        item.ProductName,
                        item.ProcessingStatus,
                        item.Deleted,
                        item.IsModifier,
                        item.IsSeparate
                    ));
            }

            _logger.Information(logPrefix + " Create order data in database.");
            AddOrderData(orderData);

            return orderData;
        }

        /// <summary>
        /// Each step's result is stored before the OR, so all six steps always run; a
        /// short-circuited expression would skip later updates. Skip-car is again updated before
        /// the order status for the same reason as in CreateNewOrderData.
        /// </summary>
        private void UpdateOrderData(Order orderData, List<KitchenOrderItem> items, BumpContext bumpContext,
            IOrder order, bool isPaymentProcessed, string logPrefix)
        {
            var isOrderItemsUpdated = UpdateOrderItems(orderData, items, bumpContext);
            var isStateUpdated = UpdateState(orderData, bumpContext);
            var isSkipCarUpdated = UpdateSkipCarValueInternal(orderData, logPrefix);
            var isOrderStatusUpdated = UpdateOrderStatus(orderData, order, isPaymentProcessed);
            var isParkedValueUpdated = UpdateIsParkedValueInternal(orderData, logPrefix);
            var isSkipForwardValueUpdated = UpdateSkipForwardValueInternal(orderData, logPrefix);

            var isOrderDataUpdated = isOrderItemsUpdated || isStateUpdated || isSkipCarUpdated ||
                                     isOrderStatusUpdated || isParkedValueUpdated || isSkipForwardValueUpdated;
            if (!isOrderDataUpdated)
            {
                return;
            }

            _logger.Information(logPrefix + " Update order data in database.");
            UpdateOrderData(orderData);
        }

        /// <summary>
        /// Matches incoming items to saved items by Id using a linear search per item. Unknown ids
        /// are appended. Saved items missing from the incoming list are left untouched.
        /// </summary>
        private bool UpdateOrderItems(Order orderData, List<KitchenOrderItem> kitchenOrderItems, BumpContext bumpContext)
        {
            var isUpdated = false;
            kitchenOrderItems.ForEach(item =>
            {
                var savedItem = orderData.OrderItems.FirstOrDefault(i => i.Id == item.Id);

                if (savedItem == null)
                {
                    orderData.AddItem(OrderItem.Create(item.Id, orderData.Id, item.ProductId, item.Amount,
                        item.ProductName, item.ProcessingStatus, item.Deleted, item.IsModifier, item.IsSeparate));
                    isUpdated = true;
                    return;
                }

                // A deletion copies status and amount only the first time it is seen. After that,
                // only an explicit bump update can change the status of a deleted item.
                if (item.Deleted)
                {
                    if (!savedItem.IsDeleted)
                    {
                        savedItem.Delete();
                        savedItem.UpdateStatus(item.ProcessingStatus);
                        savedItem.UpdateProductQuantity(item.Amount);
                        isUpdated = true;
                    }

                    // Runs on every event for a deleted item, not only on the event that first
                    // deleted it.
                    if (UpdateFromBumpContext(item, savedItem, bumpContext))
                    {
                        isUpdated = true;
                    }

                    return;
                }

                // For live items the status and quantity are synced independently, and either
                // change marks the record as updated.
                if (savedItem.ProcessingStatus != item.ProcessingStatus)
                {
                    savedItem.UpdateStatus(item.ProcessingStatus);
                    isUpdated = true;
                }

                if (savedItem.ProductQuantity != item.Amount)
                {
                    savedItem.UpdateProductQuantity(item.Amount);
                    isUpdated = true;
                }
            });

            return isUpdated;
        }

        /// <summary>
        /// Applies only the first bump update for this item id, and only when it carries a status
        /// that differs from the saved one. A null context or a null update list yields false.
        /// </summary>
        private bool UpdateFromBumpContext(KitchenOrderItem item, OrderItem savedItem, BumpContext bumpContext)
        {
            if (bumpContext == null)
            {
                return false;
            }

            var orderItemUpdate = bumpContext.ItemUpdates?.FirstOrDefault(u => u.ItemId == item.Id);
            if (orderItemUpdate == null)
            {
                return false;
            }

            if (!orderItemUpdate.UpdatedStatus.HasValue)
            {
                return false;
            }

            if (orderItemUpdate.UpdatedStatus.Value == savedItem.ProcessingStatus)
            {
                return false;
            }

            savedItem.UpdateStatus(orderItemUpdate.UpdatedStatus.Value);
            return true;
        }

        private bool UpdateSkipCarValueInternal(Order orderData, string logPrefix)
        {
            // One-way flag: once true it is never queried again and never reset to false.
            if (orderData.SkipCar)
            {
                return false;
            }

            bool newSkipCarValue;
            try
            {
                // The method name is passed along as a caller label for the external manager.
                newSkipCarValue = _externalDataManager.IsSkipCar(orderData.Id, nameof(UpdateSkipCarValueInternal));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, logPrefix + " Cannot retrieve skip car value in external data.");
                return false;
            }

            if (orderData.SkipCar == newSkipCarValue)
            {
                return false;
            }

            orderData.SetSkipCarStatus(newSkipCarValue);
            return true;
        }

        /// <summary>
        /// Unlike skip-car, this flag is queried on every call and can switch in both directions.
        /// </summary>
        private bool UpdateIsParkedValueInternal(Order orderData, string logPrefix)
        {
            bool newIsParkedValue;
            try
            {
                newIsParkedValue = _externalDataManager.GetIsParked(orderData.Id, nameof(UpdateIsParkedValueInternal));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, logPrefix + " Cannot retrieve is parked value in external data.");
                return false;
            }

            if (orderData.IsParked == newIsParkedValue)
            {
                return false;
            }

            orderData.SetIsParked(newIsParkedValue);
            return true;
        }

        private bool UpdateSkipForwardValueInternal(Order orderData, string logPrefix)
        {
            bool newSkipForwardValue;
            try
            {
                newSkipForwardValue = _externalDataManager.GetSkipForward(orderData.Id, nameof(UpdateSkipForwardValueInternal));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, logPrefix + " Cannot retrieve skip forward value in external data.");
                return false;
            }

            if (orderData.SkipForward == newSkipForwardValue)
            {
                return false;
            }

            orderData.SetSkipForward(newSkipForwardValue);
            return true;
        }

        /// <summary>
        /// Forces Closed when skip-car is off, payment is processed, and the live status is neither
        /// Closed nor Deleted. For example, a paid order with live status New and SkipCar false
        /// becomes Closed, while the same order with SkipCar true keeps New.
        /// </summary>
        private bool UpdateOrderStatus(Order orderData, IOrder order, bool isPaymentProcessed)
        {
            var newStatus = order.Status;
            if (!orderData.SkipCar && isPaymentProcessed &&
                order.Status != OrderStatus.Closed && order.Status != OrderStatus.Deleted)
            {
                newStatus = OrderStatus.Closed;
            }

            if (newStatus == orderData.OrderStatus)
            {
                return false;
            }

            orderData.UpdateOrderStatus(newStatus);
            return true;
        }

        /// <summary>
        /// Returns true whenever a new state is supplied, even if it equals the current state, so
        /// such a bump always causes a database write.
        /// </summary>
        private bool UpdateState(Order orderData, BumpContext bumpContext)
        {
            if (bumpContext == null || !bumpContext.NewOrderState.HasValue)
            {
                return false;
            }

            orderData.UpdateState(bumpContext.NewOrderState.Value);
            return true;
        }

        private static string GetLogPrefix(EventContext eventContext)
        {
            // Produces a prefix of the form "[correlation id][OrderDataExtractor][kitchen order
            // id]" that is shared by every log line of one extraction.
            return $"[{eventContext.CorrelationId}][{nameof(OrderDataExtractor)}][{eventContext.KitchenOrder.Id}]";
        }
    }
}
