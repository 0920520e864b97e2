/*
 * Immutable routing result for one terminal: its code, an optional next order state, a view mode
 * string and the per-item routing entries.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing;

public sealed class TerminalRoutingInfo
{
    public string TerminalCode { get; }

    public KitchenOrderState? NextOrderStatus { get; }

    public string ViewMode { get; }

    public IReadOnlyCollection<OrderItemRoutingInfo> OrderItemsRouting { get; }

    public bool IsOffline { get; }

    /// <summary>
    /// Stores each argument as given, keeping the same item collection reference. isOffline is
    /// false when omitted.
    /// </summary>
    public TerminalRoutingInfo(
        string terminalCode,
        KitchenOrderState? nextOrderStatus,
        string viewMode,
        IReadOnlyCollection<OrderItemRoutingInfo> orderItemsRouting,
        bool isOffline = false)
    {
        TerminalCode = terminalCode;
        NextOrderStatus = nextOrderStatus;
        ViewMode = viewMode;
        OrderItemsRouting = orderItemsRouting;
        IsOffline = isOffline;
    }
}
