using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that prints the order's documents; it runs after the history is recorded and
    /// before the external data is saved.
    /// </summary>
    internal interface IPrintService
    {
        void PrintOrder(
            EventContext eventContext,
            BumpContext bumpContext,
            OrderContext orderContext,
            QueueContext queueContext,
            TerminalRoutingContext routingContext);
    }
}
