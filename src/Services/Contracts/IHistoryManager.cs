using System;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.History;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that records order and item status changes, and reads that history back per
    /// order and per terminal.
    /// </summary>
    internal interface IHistoryManager
    {
        (EventContext EventContext,
            BumpContext BumpContext,
            OrderContext OrderContext,
            QueueContext QueueContext,
            TerminalRoutingContext RoutingContext) RecordChanges(
            EventContext eventContext,
            BumpContext bumpContext,
            OrderContext orderContext,
            QueueContext queueContext,
            TerminalRoutingContext routingContext);

        DateTime? GetOrderLastStatusUpdateDate(Guid kitchenOrderId);

        IList<OrderHistoryDto> GetTerminalHistory(string terminalCode, int ordersCount = 20);
    }
}
