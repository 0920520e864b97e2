using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Context
{
    /// <summary>
    /// Immutable snapshot of an order and its kitchen side, used to compare previous and current
    /// state.
    /// </summary>
    public sealed class OrderContext
    {
        public Guid OrderId { get; }

        public Guid KitchenOrderId { get; }

        public int OrderNumber { get; }

        public OrderStatus PreviousOrderStatus { get; }

        public OrderStatus OrderStatus { get; }

        public KitchenOrderState State { get; }

        /// <summary>
        /// Filled from the originName constructor argument.
        /// </summary>
        public string SourceName { get; }

        public bool IsPaymentProcessed { get; }

        public bool SkipCar { get; }

        public IReadOnlyCollection<Guid> PaymentTypeIds { get; }

        public Guid? OrderTypeId { get; }

        public KitchenOrderProcessingStatus KitchenProcessingStatus { get; }

        /// <summary>
        /// Последняя сохраненная версия позиций заказа. Будет <see langword="null"/>, если при загрузки заказа ранее не было сохраненных позиций.
        /// </summary>
        public IReadOnlyCollection<OrderItem>? PreviousOrderItems { get; }

        /// <summary>
        /// Актуальный список позиций заказа. Не может быть <see langword="null"/>, даже если заказ только создается и ему
        /// еще не присвоен номер
        /// </summary>
        public IReadOnlyCollection<OrderItem> OrderItems { get; }

        /// <summary>
        /// Хэш список кухонных позиций заказа
        /// </summary>
        public IReadOnlyCollection<KitchenOrderItem> KitchenItems { get; }

        /// <summary>
        /// Kitchen items already recorded as deleted for this order.
        /// </summary>
        public IReadOnlyCollection<DeletedKitchenItem> SavedDeletedItems { get; }

        public bool IsParked { get; }

        public bool SkipForward { get; }

        /// <summary>
        /// Code of the order's queue as last published in its kitchen order data; -1 when the
        /// order has no queue yet, which skips the queue check of the routing.
        /// </summary>
        public int QueueCode { get; }

        /// <summary>
        /// Values are stored as given; orderItems is not checked for null here even though
        /// OrderItems is documented as never null.
        /// </summary>
        public OrderContext(
            Guid orderId,
            Guid kitchenOrderId,
            int orderNumber,
            OrderStatus previousOrderStatus,
            OrderStatus orderStatus,
            KitchenOrderState state,
            string originName,
            bool isPaymentProcessed,
            bool skipCar,
            IReadOnlyCollection<Guid> paymentTypeIds,
            Guid? orderTypeId,
            KitchenOrderProcessingStatus kitchenProcessingStatus,
            IReadOnlyCollection<KitchenOrderItem> kitchenItems,
            IReadOnlyCollection<DeletedKitchenItem> savedDeletedItems,
            bool isParked,
            bool skipForward,
            IReadOnlyCollection<OrderItem>? previousOrderItems,
            IReadOnlyCollection<OrderItem>? orderItems,
            int queueCode)
        {
            OrderId = orderId;
            KitchenOrderId = kitchenOrderId;
            OrderNumber = orderNumber;
            PreviousOrderStatus = previousOrderStatus;
            OrderStatus = orderStatus;
            State = state;
            SourceName = originName;
            IsPaymentProcessed = isPaymentProcessed;
            SkipCar = skipCar;
            PaymentTypeIds = paymentTypeIds;
            OrderTypeId = orderTypeId;
            KitchenProcessingStatus = kitchenProcessingStatus;
            KitchenItems = kitchenItems;
            SavedDeletedItems = savedDeletedItems;
            IsParked = isParked;
            SkipForward = skipForward;
            PreviousOrderItems = previousOrderItems;
            OrderItems = orderItems;
            QueueCode = queueCode;
        }
    }
}
