using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that copies order data, such as combo tags, times and payments, onto the
    /// braratroKDS kitchen order; it runs only when the kitchen order updater is enabled.
    /// </summary>
    internal interface IKitchenOrderUpdaterService
    {
        void UpdateKitchenOrder(EventContext eventContext, BumpContext bumpContext);
    }
}
