/*
 * Immutable rule that ties one order state to an optional next state and a skip-forward-to-bump
 * flag. OrderPredicate builds these from config and groups them by OrderState, and the debugger
 * shows all three values.
 */
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing.Predicates;

[DebuggerDisplay("Show status: {OrderState}, Bump to status: {NextState}, Skip forward to bump: {SkipForwardToBump}")]
internal sealed class StatusEvent
{
    public StatusEvent(
        KitchenOrderState orderState,
        KitchenOrderState? nextState,
        bool skipForwardToBump)
    {
        OrderState = orderState;
        NextState = nextState;
        SkipForwardToBump = skipForwardToBump;
    }

    public KitchenOrderState OrderState { get; }
    public KitchenOrderState? NextState { get; }
    public bool SkipForwardToBump { get; }
}
