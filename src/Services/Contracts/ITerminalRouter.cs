using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that routes an order to the configured terminals and checks bump requests
    /// against that routing.
    /// </summary>
    internal interface ITerminalRouter
    {
        bool CouldBeBumped(Guid kitchenOrderId, string terminalCode, bool needToClear);

        (EventContext, BumpContext) ProcessBumpRequest(EventContext eventContext, BumpContext bumpContext);

        (EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext) Route(EventContext eventContext, BumpContext bumpContext, OrderContext orderContext, QueueContext queueContext);
    }
}
