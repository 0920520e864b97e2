// Stand-in for the host's plug-in API, written for this project: in-memory kitchen orders the driver fills.
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.StandIn;

/// <summary>
/// A kitchen order. The host changes statuses, times, revision and external data of the object
/// it holds, so a driver that updates an order passes the same objects again.
/// </summary>
public sealed class KitchenOrder : IKitchenOrder
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Set by the host on every change.</summary>
    public int Revision { get; internal set; }

    public int Number { get; set; }

    /// <summary>Set by the host to the id of the order it is stored with.</summary>
    public Guid BaseOrderId { get; internal set; }

    public Guid? GroupKitchenOrderId { get; set; }

    public bool IsExternal { get; set; }

    public string OriginName { get; set; }

    public IOrderType OrderType { get; set; }

    public KitchenOrderProcessingStatus ProcessingStatus { get; set; }

    public IReadOnlyList<IKitchenOrderCookingItem> Items { get; set; } = Array.Empty<IKitchenOrderCookingItem>();

    /// <summary>Kept by the host; write it through <see cref="PluginContext.Operations"/>.</summary>
    public IReadOnlyDictionary<string, ExternalDataItem> ExternalData { get; internal set; } = new Dictionary<string, ExternalDataItem>();
}

public sealed class KitchenOrderProductItem : IKitchenOrderProductItem
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The id of the order item this kitchen item cooks.</summary>
    public Guid BaseOrderItemId { get; set; }

    public IProduct Product { get; set; }

    public decimal Amount { get; set; }

    public IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; set; } = Array.Empty<IKitchenOrderModifierItem>();

    public IReadOnlyList<IKitchenOrderZeroAmountModifierData> ZeroAmountModifiersData { get; set; } = Array.Empty<IKitchenOrderZeroAmountModifierData>();

    public bool Deleted { get; set; }

    public DateTime PrintTime { get; set; }

    public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }

    public IRestaurantSection Kitchen { get; set; }

    // Stamped by the host when the item reaches the matching status.
    public DateTime? Processing1BeginTime { get; set; }

    public DateTime? Processing2BeginTime { get; set; }

    public DateTime? Processing3BeginTime { get; set; }

    public DateTime? Processing4BeginTime { get; set; }

    public DateTime? ProcessingCompleteTime { get; set; }

    public DateTime? ServeTime { get; set; }
}

public sealed class KitchenOrderModifierItem : IKitchenOrderModifierItem
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public IProduct Product { get; set; }

    public decimal Amount { get; set; }

    public bool Deleted { get; set; }

    public bool IsSeparate { get; set; }

    public bool AmountIndependentOfParentAmount { get; set; }

    public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }

    public IRestaurantSection Kitchen { get; set; }
}

public sealed class KitchenOrderZeroAmountModifierData : IKitchenOrderZeroAmountModifierData
{
    public IProduct Product { get; set; }

    public bool AmountIndependentOfParentAmount { get; set; }
}
