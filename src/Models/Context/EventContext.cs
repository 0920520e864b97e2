/*
 * Holds the state of one order event while it is processed: the correlation id, the kitchen order
 * and the order, either of which can be set or replaced later, the event types, and flags for
 * skipping filtering, aborting and final processing. Each context gets its own EventCompleted,
 * whose Task a caller can await, and any error is kept separately in Exception.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Context
{
    public sealed class EventContext
    {
        public bool SkipFiltering { get; private set; }

        public Guid CorrelationId { get; private set; }

        [CanBeNull]
        public IKitchenOrder KitchenOrder { get; private set; }

        [CanBeNull]
        public IOrder Order { get; private set; }

        public bool AbortProcessing { get; private set; }

        public bool IsFinalOrderProcessing { get; private set; }

        [NotNull]
        public TaskCompletionSource<bool> EventCompleted { get; private set; }

        [CanBeNull]
        public Exception Exception { get; private set; }

        public EntityEventType? KitchenOrderEventType { get; }

        public EntityEventType? OrderEventType { get; }

        public EventContext(
            Guid processId,
            IKitchenOrder kitchenOrder,
            IOrder order = null,
            EntityEventType? kitchenOrderEventType = null,
            EntityEventType? orderEventType = null,
            bool skipFiltering = false)
        {
            // The constructor's processId becomes CorrelationId.
            CorrelationId = processId;
            KitchenOrder = kitchenOrder;
            Order = order;
            KitchenOrderEventType = kitchenOrderEventType;
            OrderEventType = orderEventType;
            SkipFiltering = skipFiltering;
            // The TaskCompletionSource is created without options, so continuations may run
            // synchronously on the completing thread.
            EventCompleted = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Abort and Finish only set their flags to true, and no member resets them.
        /// </summary>
        public void Abort() => AbortProcessing = true;

        public void SetOrder([NotNull] IOrder order) => Order = order;

        public void SetKitchenOrder([NotNull] IKitchenOrder kitchenOrder) => KitchenOrder = kitchenOrder;

        public void Finish() => IsFinalOrderProcessing = true;

        public void SetException([CanBeNull] Exception exception) => Exception = exception;
    }
}
