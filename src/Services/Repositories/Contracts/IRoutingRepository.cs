using System;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

/// <summary>
/// Store for the "OrderTerminalRouting" table, the routing of kitchen orders to terminals, with
/// the routing of their items.
/// </summary>
internal interface IRoutingRepository
{
    void Add(OrderTerminalRouting orderTerminalRouting);

    OrderTerminalRouting[] GetWithItemsRouting(Guid orderId);

    void Update(IEnumerable<OrderTerminalRouting> orderTerminalRoutings);

    void AddMany(IEnumerable<OrderTerminalRouting> orderTerminalRoutings);

    Guid[] GetKitchenOrderIdsByTerminalCodes(IEnumerable<string> terminalCodes);

    void Remove(Guid orderId);

    bool HasAny(Guid orderId);
}
