using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Builds the kitchen order updater context for an order and its kitchen order.
    /// </summary>
    public interface IKitchenOrderUpdaterContextFactory
    {
        KitchenOrderUpdaterContext CreateInstance(IOrder order, IKitchenOrder kitchenOrder);
    }
}
