/*
 * Turns an OrdersPredicate config object into an immutable order filter, which can only be built
 * through CreateFrom. The order type, queue code and source code lists become immutable sets,
 * status code strings become KitchenOrderState values, and per-status events are grouped under the
 * state they apply to. Missing config lists give empty sets or an empty dictionary, never null, so
 * callers can test membership without null checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Helpers;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing.Predicates;

internal sealed class OrderPredicate
{
    public IImmutableSet<Guid> OrderTypes { get; private set; }

    public IImmutableSet<int> QueueCodes { get; private set; }

    public IImmutableSet<string> SourceCodes { get; private set; }

    public IImmutableSet<KitchenOrderState> OrderStates { get; private set; }

    public KitchenOrderState? NextState { get; private set; }

    public bool EnableCustomBumpStatus { get; private set; }
    
    public IReadOnlyDictionary<KitchenOrderState, IReadOnlyCollection<StatusEvent>> StatusEventsByState { get; private set; }

    private OrderPredicate(
        IImmutableSet<Guid> orderTypes,
        IImmutableSet<int> queueCodes,
        IImmutableSet<string> sourceCodes,
        IImmutableSet<KitchenOrderState> orderStates,
        KitchenOrderState? nextState,
        bool enableCustomBumpStatus,
        IReadOnlyDictionary<KitchenOrderState, IReadOnlyCollection<StatusEvent>> statusEventsByState)
    {
        OrderTypes = orderTypes;
        QueueCodes = queueCodes;
        SourceCodes = sourceCodes;
        OrderStates = orderStates;
        NextState = nextState;
        EnableCustomBumpStatus = enableCustomBumpStatus;
        StatusEventsByState = statusEventsByState;
    }

    public static OrderPredicate CreateFrom(OrdersPredicate ordersPredicate)
    {
        // A null list gives an empty set, and duplicates collapse: for example, [1, 1, 2] becomes
        // {1, 2}.
        var orderTypes = ordersPredicate.ShowOrderTypes?.ToImmutableHashSet() ?? ImmutableHashSet.Create<Guid>();
        var queueCodes = ordersPredicate.ShowQueueCodes?.ToImmutableHashSet() ?? ImmutableHashSet.Create<int>();
        // Source codes match without regard to case, so "POS" and "pos" are a single entry.
        var sourceCodes = ordersPredicate.ShowSourceCodes?.ToImmutableHashSet(StringComparer.OrdinalIgnoreCase)
            ?? ImmutableHashSet.Create<string>();

        IImmutableSet<KitchenOrderState> orderStates = ImmutableHashSet.Create<KitchenOrderState>();
        // Null or empty codes inside the list convert to null and are filtered out, so they add no
        // state.
        if (!ordersPredicate.ShowStatuses.IsNullOrEmpty())
        {
            orderStates = ConvertToOrderStates(ordersPredicate.ShowStatuses).ToImmutableHashSet();
        }
        
        var statusEventsByState = new Dictionary<KitchenOrderState, IReadOnlyCollection<StatusEvent>>();
        // The property pattern is true only for a non-null collection with at least one element.
        // Otherwise the empty dictionary created above is kept.
        if (ordersPredicate.StatusEvents is { Count: > 0 })
        {
            statusEventsByState = ConvertToStatusEventsByState(ordersPredicate.StatusEvents);
        }

        return new OrderPredicate(
            orderTypes,
            queueCodes,
            sourceCodes,
            orderStates,
            ConvertToOrderState(ordersPredicate.BumpToStatusCode),
            ordersPredicate.EnableCustomBumpStatus,
            statusEventsByState);
    }

    /// <summary>
    /// Null or empty codes give null without calling the helper, and every other code goes to
    /// KitchenStatusHelper.
    /// </summary>
    private static KitchenOrderState? ConvertToOrderState(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        return KitchenStatusHelper.ConvertToKitchenOrderState(code);
    }

    private static IEnumerable<KitchenOrderState> ConvertToOrderStates(IEnumerable<string> codes)
    {
        return codes
            .Select(ConvertToOrderState)
            .Where(s => s.HasValue)
            .Select(s => s.Value);
    }
    
    /// <summary>
    /// The input is the config StatusEvent, fully qualified because this namespace has its own
    /// StatusEvent, which is what the method produces. Events with an empty ShowStatus are dropped,
    /// while an empty BumpToStatus keeps the event with a null NextState. Events that share a state
    /// become one entry: for example, two events showing the same state give one key with a
    /// two-item collection, in input order.
    /// </summary>
    private static Dictionary<KitchenOrderState, IReadOnlyCollection<StatusEvent>> ConvertToStatusEventsByState(IEnumerable<Models.Dto.Config.StatusEvent> statusEvents)
    {
        return statusEvents
            .Select(statusEvent => new
            {
                statusEvent,
                convertedOrderState = ConvertToOrderState(statusEvent.ShowStatus),
                convertedNextState = ConvertToOrderState(statusEvent.BumpToStatus)
            })
            .Where(a => a.convertedOrderState.HasValue)
            .Select(a => new StatusEvent(a.convertedOrderState.Value, a.convertedNextState, a.statusEvent.SkipForwardToBump))
            .GroupBy(statusEvent => statusEvent.OrderState)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyCollection<StatusEvent>)g.ToList()
            );
    }
}
