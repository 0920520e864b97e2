// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.Data.Kitchen;

/// <summary>The kitchen's view of an order.</summary>
public interface IKitchenOrder : IEntity, IVersionedEntity
{
    int Number { get; }

    Guid BaseOrderId { get; }

    /// <summary>The first kitchen order of a group of orders, or null.</summary>
    Guid? GroupKitchenOrderId { get; }

    bool IsExternal { get; }

    string OriginName { get; }

    IOrderType OrderType { get; }

    KitchenOrderProcessingStatus ProcessingStatus { get; }

    IReadOnlyList<IKitchenOrderCookingItem> Items { get; }

    IReadOnlyDictionary<string, ExternalDataItem> ExternalData { get; }
}

public interface IKitchenOrderCookingItem : IEntity
{
    Guid BaseOrderItemId { get; }

    DateTime? Processing1BeginTime { get; }

    DateTime? Processing2BeginTime { get; }

    DateTime? Processing3BeginTime { get; }

    DateTime? Processing4BeginTime { get; }

    DateTime? ProcessingCompleteTime { get; }

    DateTime? ServeTime { get; }
}

public interface IKitchenOrderProductItem : IKitchenOrderCookingItem
{
    IProduct Product { get; }

    decimal Amount { get; }

    IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }

    IReadOnlyList<IKitchenOrderZeroAmountModifierData> ZeroAmountModifiersData { get; }

    bool Deleted { get; }

    DateTime PrintTime { get; }

    KitchenOrderItemProcessingStatus ProcessingStatus { get; }

    IRestaurantSection Kitchen { get; }
}

public interface IKitchenOrderModifierItem : IEntity
{
    IProduct Product { get; }

    decimal Amount { get; }

    bool Deleted { get; }

    /// <summary>Cooked and shown as an item of its own.</summary>
    bool IsSeparate { get; }

    bool AmountIndependentOfParentAmount { get; }

    KitchenOrderItemProcessingStatus ProcessingStatus { get; }

    IRestaurantSection Kitchen { get; }
}

/// <summary>A default modifier the guest took away (amount zero).</summary>
public interface IKitchenOrderZeroAmountModifierData
{
    IProduct Product { get; }

    bool AmountIndependentOfParentAmount { get; }
}

/// <summary>Stored and sent as integers: the values are fixed.</summary>
public enum KitchenOrderItemProcessingStatus
{
    PreparationQueued = 0,
    PreparationCooking1 = 1,
    PreparationCooking2 = 2,
    PreparationCooking3 = 3,
    PreparationCooking4 = 4,
    Ready = 5,
    Served = 6,
    Processed = 7,
}

public enum KitchenOrderProcessingStatus
{
    PreparationQueued = 0,
    PreparationCooking = 1,
    Ready = 2,
    Served = 3,
}
