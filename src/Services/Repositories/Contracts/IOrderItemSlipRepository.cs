using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

/// <summary>
/// Store for the slips printed for kitchen order items, per item and terminal.
/// </summary>
public interface IOrderItemSlipRepository
{
    OrderItemSlip? Get(Guid kitchenOrderItemId, string terminalCode);

    void Upsert(OrderItemSlip printedItemData);
}
