using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that decides whether a kitchen order event goes on to processing.
    /// </summary>
    internal interface IOrderFilter
    {
        (EventContext, BumpContext) FilterOrder(EventContext eventContext, BumpContext bumpContext);
    }
}
