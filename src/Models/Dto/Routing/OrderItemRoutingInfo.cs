/*
 * Immutable routing entry for one order item. NextItemStatus stays null when the constructor is
 * called without it.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing;

public sealed class OrderItemRoutingInfo
{
    public Guid ItemId { get; }

    public KitchenOrderItemProcessingStatus? NextItemStatus { get; }

    public OrderItemRoutingInfo(Guid itemId, KitchenOrderItemProcessingStatus? nextItemStatus = null)
    {
        ItemId = itemId;
        NextItemStatus = nextItemStatus;
    }
}
