/*
 * Records one kitchen state of an order at a given terminal and moment. Create is the only public
 * way to build one, and every setter is private, so a record never changes after creation. Date is
 * the moment supplied by the caller, with its offset. DateCreated is the local time at which this
 * object was made.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class OrderHistory : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        public System.Guid Id { get; private set; }
        public System.Guid OrderId { get; private set; }
        public string TerminalCode { get; private set; }
        public Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState State { get; private set; }
        public System.DateTimeOffset Date { get; private set; }
        public System.DateTime DateCreated { get; private set; }
        /// <summary>
        /// Sets nothing; every value stays at its default.
        /// </summary>
        private OrderHistory()
        {
        }
        private OrderHistory(System.Guid id, System.Guid orderId, string terminalCode, Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState state, System.DateTimeOffset date)
        {
            Id = id;
            OrderId = orderId;
            TerminalCode = terminalCode;
            State = state;
            Date = date;
            DateCreated = System.DateTime.Now;
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderHistory Create(System.Guid id, System.Guid orderId, string terminalCode, Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState state, System.DateTimeOffset date)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderHistory(id, orderId, terminalCode, state, date);
        }
    }
}
