using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that builds the order context from a kitchen order and keeps the stored
    /// order data and its flags up to date.
    /// </summary>
    internal interface IOrderDataExtractor
    {
        void UpdateSkipCarValue(Order orderData, string logPrefix);

        bool UpdateIsParkedValue(Order orderData, string logPrefix);

        bool UpdateSkipForwardValue(Order orderData, string logPrefix);

        Order GetOrderData(IKitchenOrder kitchenOrder);

        (EventContext EventContext, BumpContext BumpContext, OrderContext OrderContext) ExtractOrderData(EventContext eventContext,
            BumpContext bumpContext);
    }
}
