using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Prints the grill slips and pick lists of an order (written with issue 6).
    /// </summary>
    internal sealed class PrintService : IPrintService
    {
        public void PrintOrder(EventContext eventContext, BumpContext bumpContext, OrderContext orderContext, QueueContext queueContext, TerminalRoutingContext routingContext)
        {
            throw new NotImplementedException("issue 6: PrintService");
        }
    }
}
