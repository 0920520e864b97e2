/*
 * Records one processing status of an order item at a given terminal and moment. It carries both
 * the order id and the item id, so it can be matched to either. Create is the only public way to
 * build one and every setter is private, so a record never changes once made. Date is the caller's
 * moment with its offset; DateCreated is the local creation time.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class OrderItemHistory : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        public System.Guid Id { get; private set; }
        public System.Guid OrderId { get; private set; }
        public System.Guid ItemId { get; private set; }
        public string TerminalCode { get; private set; }
        public Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus Status { get; private set; }
        public System.DateTimeOffset Date { get; private set; }
        public System.DateTime DateCreated { get; private set; }
        private OrderItemHistory()
        {
        }
        private OrderItemHistory(System.Guid id, System.Guid orderId, System.Guid itemId, string terminalCode, Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus status, System.DateTimeOffset date)
        {
            Id = id;
            OrderId = orderId;
            ItemId = itemId;
            TerminalCode = terminalCode;
            Status = status;
            Date = date;
            DateCreated = System.DateTime.Now;
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemHistory Create(System.Guid id, System.Guid orderId, System.Guid itemId, string terminalCode, Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus status, System.DateTimeOffset date)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItemHistory(id, orderId, itemId, terminalCode, status, date);
        }
    }
}
