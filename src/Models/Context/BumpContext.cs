/*
 * Carries one bump request for an order. The order id, the clear flag and the terminal code are
 * fixed at construction, while the new state and the item updates are set later through Update.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Context
{
    public sealed class BumpContext
    {
        public Guid OrderId { get; }

        public bool NeedToClear { get; }

        public string TerminalCode { get; }

        public KitchenOrderState? NewOrderState { get; private set; }

        public IReadOnlyCollection<OrderItemUpdate> ItemUpdates { get; private set; }

        /// <summary>
        /// A null or empty terminal code marks the bump as automatic.
        /// </summary>
        public bool IsAutomatic => string.IsNullOrEmpty(TerminalCode);

        public bool HasAnyUpdates => NewOrderState.HasValue || !ItemUpdates.IsNullOrEmpty();

        public BumpContext(Guid orderId, bool needToClear, string terminalCode = null)
        {
            OrderId = orderId;
            NeedToClear = needToClear;
            TerminalCode = terminalCode;
        }

        /// <summary>
        /// Overwrites both values together, so passing nulls resets them.
        /// </summary>
        public void Update(KitchenOrderState? newOrderState, IReadOnlyCollection<OrderItemUpdate> itemUpdates)
        {
            NewOrderState = newOrderState;
            ItemUpdates = itemUpdates;
        }
    }
}
