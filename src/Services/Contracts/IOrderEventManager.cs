using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Takes order and kitchen order change events from the host and queues them for processing.
    /// </summary>
    internal interface IOrderEventManager
    {
        void Enqueue(EntityChangedEventArgs<IKitchenOrder> ctx);

        void Enqueue(EntityChangedEventArgs<IOrder> ctx);
    }
}
