using System;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

/// <summary>
/// Store for the status history of kitchen orders and their items, per order and per terminal.
/// </summary>
internal interface IHistoryRepository
{
    OrderHistory[] GetOrderHistory(Guid orderId);

    OrderItemHistory[] GetOrderItemsHistory(Guid orderId);

    void Add(OrderHistory orderChangeRecord);

    void AddMany(IEnumerable<OrderItemHistory> orderItemChangeRecords);

    OrderHistory[] GetTerminalLastOrdersData(string terminalCode, int ordersCount);

    OrderItemHistory[] GetTerminalLastOrderItemsData(string terminalCode, Guid orderId);
}
