using System;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts
{
    /// <summary>
    /// Store for the kitchen orders tracked by the plugin, with their items.
    /// </summary>
    internal interface IOrderRepository
    {
        void Add(Order order);

        Order GetOrderWithItems(Guid orderId);

        void Update(Order order);

        Order[] GetOrdersWithItems(IEnumerable<Guid> orderIds);
    }
}
