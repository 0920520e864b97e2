using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that writes the processing result into the kitchen order's external data and
    /// sends the kitchen order notification.
    /// </summary>
    internal interface IExternalDataAdapter
    {
        (EventContext eventContext, BumpContext bumpContext, OrderContext orderContext, QueueContext queueContext, TerminalRoutingContext routingContext)
            SaveExternalData(
                EventContext eventContext,
                BumpContext bumpContext,
                OrderContext orderContext,
                QueueContext queueContext,
                TerminalRoutingContext routingContext);
    }
}
