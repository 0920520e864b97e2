/*
 * Holds the next processing status an item should take under one terminal routing, linked to that
 * routing by OrderTerminalRoutingId. NextItemStatus is nullable, and both Create and UpdateStatus
 * accept null, so a routing can exist with no next status set. Only this status can change after
 * creation. The id, the link and the local-time DateCreated stay fixed.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class OrderItemRouting : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        public System.Guid Id { get; private set; }
        public System.Guid OrderTerminalRoutingId { get; private set; }
        public System.Nullable<Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus> NextItemStatus { get; private set; }
        public System.DateTime DateCreated { get; private set; }
        private OrderItemRouting()
        {
        }
        private OrderItemRouting(System.Guid id, System.Guid orderTerminalRoutingId, System.Nullable<Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus> nextItemStatus)
        {
            Id = id;
            OrderTerminalRoutingId = orderTerminalRoutingId;
            NextItemStatus = nextItemStatus;
            DateCreated = System.DateTime.Now;
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemRouting Create(System.Guid id, System.Guid orderTerminalRoutingId, System.Nullable<Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus> nextItemStatus)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemRouting(id, orderTerminalRoutingId, nextItemStatus);
        }
        /// <summary>
        /// Overwrites the stored status unconditionally, including with null.
        /// </summary>
        public void UpdateStatus(System.Nullable<Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus> nextItemStatus)
        {
            NextItemStatus = nextItemStatus;
        }
    }
}
