/*
 * Immutable record of a change to one order item: the item id, the terminal code, and an optional
 * new processing status. Values are set once in the constructor and only readable after; a null
 * status means none was supplied.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump
{
    public sealed class OrderItemUpdate
    {
        public Guid ItemId { get; }
        public KitchenOrderItemProcessingStatus? UpdatedStatus { get; }
        public string TerminalCode { get; }

        public OrderItemUpdate(Guid itemId, KitchenOrderItemProcessingStatus? updatedStatus, string terminalCode)
        {
            ItemId = itemId;
            UpdatedStatus = updatedStatus;
            TerminalCode = terminalCode;
        }
    }
}
