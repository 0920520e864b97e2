/*
 * Mutable kitchen order holding its number, order status, kitchen state, parked and skip flags,
 * and its items. Create is the only public way to build one. It always starts with an empty item
 * list and DateCreated set to local time, not UTC. After that, each setter replaces one value with
 * no checks. Items are appended with AddItem, or the whole collection is swapped with
 * SetOrderItems.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class Order : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        public System.Guid Id { get; private set; }
        public int OrderNumber { get; private set; }
        public Brarovo.Front.Api.Data.Orders.OrderStatus OrderStatus { get; private set; }
        public Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState State { get; private set; }
        public bool SkipCar { get; private set; }
        public System.Collections.Generic.ICollection<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItem> OrderItems { get; private set; }
        public System.DateTime DateCreated { get; private set; }
        public bool IsParked { get; private set; }
        public bool SkipForward { get; private set; }
        /// <summary>
        /// Sets nothing, so OrderItems stays null and AddItem throws NullReferenceException until
        /// SetOrderItems assigns a list.
        /// </summary>
        private Order()
        {
        }
        private Order(System.Guid id, int orderNumber, Brarovo.Front.Api.Data.Orders.OrderStatus orderStatus, Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState state, bool skipCar, System.Collections.Generic.ICollection<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItem> orderItems, bool isParked, bool skipForward)
        {
            Id = id;
            OrderNumber = orderNumber;
            OrderStatus = orderStatus;
            State = state;
            SkipCar = skipCar;
            OrderItems = orderItems;
            IsParked = isParked;
            SkipForward = skipForward;
            DateCreated = System.DateTime.Now;
        }
        /// <summary>
        /// Passes a new List so AddItem works straight after creation. Callers cannot supply
        /// starting items here.
        /// </summary>
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.Order Create(System.Guid id, int orderNumber, Brarovo.Front.Api.Data.Orders.OrderStatus orderStatus, Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState state, bool skipCar, bool isParked, bool skipForward)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.Order(id, orderNumber, orderStatus, state, skipCar, new System.Collections.Generic.List<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItem>(), isParked, skipForward);
        }
        public void UpdateState(Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.KitchenOrderState state)
        {
            State = state;
        }
        public void UpdateOrderStatus(Brarovo.Front.Api.Data.Orders.OrderStatus orderStatus)
        {
            OrderStatus = orderStatus;
        }
        public void SetSkipCarStatus(bool skipCar)
        {
            SkipCar = skipCar;
        }
        /// <summary>
        /// Stores the passed list itself rather than copying its contents, so later changes to that
        /// list show through OrderItems. Passing null makes the next AddItem throw.
        /// </summary>
        public void SetOrderItems(System.Collections.Generic.List<Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItem> orderItems)
        {
            OrderItems = orderItems;
        }
        public void AddItem(Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItem item)
        {
            OrderItems.Add(item);
        }
        public void SetIsParked(bool isParked)
        {
            IsParked = isParked;
        }
        public void SetSkipForward(bool skipForward)
        {
            SkipForward = skipForward;
        }
    }
}
