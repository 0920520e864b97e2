/*
 * Describes how one order is routed to one terminal: the terminal code, an optional next order
 * state, a view mode string and the per-item routing entries. Create is the public entry point and
 * always starts with an empty item routing list. AddItemRouting appends to that list, while
 * SetOrderItemRouting swaps the whole list instead. NextOrderStatus and ViewMode can be replaced
 * at any time, and null is accepted for the status.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class OrderTerminalRouting : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        public System.Guid Id { get; private set; }
        public System.Guid OrderId { get; private set; }
        public string TerminalCode { get; private set; }
        public System.Nullable<Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState> NextOrderStatus { get; private set; }
        public string ViewMode { get; private set; }
        public System.Collections.Generic.ICollection<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemRouting> ItemRouting { get; private set; }
        public System.DateTime DateCreated { get; private set; }
        /// <summary>
        /// Sets nothing, so ItemRouting stays null and AddItemRouting throws until
        /// SetOrderItemRouting assigns a list.
        /// </summary>
        private OrderTerminalRouting()
        {
        }
        private OrderTerminalRouting(System.Guid id, System.Guid orderId, string terminalCode, System.Nullable<Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState> nextOrderStatus, string viewMode, System.Collections.Generic.ICollection<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemRouting> itemRouting)
        {
            Id = id;
            OrderId = orderId;
            TerminalCode = terminalCode;
            NextOrderStatus = nextOrderStatus;
            ViewMode = viewMode;
            ItemRouting = itemRouting;
            DateCreated = System.DateTime.Now;
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderTerminalRouting Create(System.Guid id, System.Guid orderId, string terminalCode, System.Nullable<Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState> nextOrderStatus, string viewMode)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderTerminalRouting(id, orderId, terminalCode, nextOrderStatus, viewMode, new System.Collections.Generic.List<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemRouting>());
        }
        /// <summary>
        /// No duplicate check: adding the same entry twice leaves it in the list twice.
        /// </summary>
        public void AddItemRouting(Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemRouting itemRouting)
        {
            ItemRouting.Add(itemRouting);
        }
        public void UpdateStatus(System.Nullable<Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState> nextOrderStatus)
        {
            NextOrderStatus = nextOrderStatus;
        }
        public void UpdateViewMode(string viewMode)
        {
            ViewMode = viewMode;
        }
        /// <summary>
        /// Stores the given list itself, so later edits to it by the caller show through
        /// ItemRouting. Passing null makes the next AddItemRouting throw.
        /// </summary>
        public void SetOrderItemRouting(System.Collections.Generic.List<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemRouting> orderItemRouting)
        {
            ItemRouting = orderItemRouting;
        }
    }
}
