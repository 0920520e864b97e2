// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.Data.Orders;

public interface IOrder : IEntity, IVersionedEntity
{
    int Number { get; }

    OrderStatus Status { get; }

    decimal ResultSum { get; }

    decimal ProcessedPaymentsSum { get; }

    DateTime OpenTime { get; }

    DateTime? CloseTime { get; }

    IReadOnlyList<IPaymentItem> Payments { get; }

    IReadOnlyList<IOrderCombo> Combos { get; }

    IReadOnlyList<IOrderRootItem> Items { get; }

    /// <summary>The order's external data as key/value; only public entries when publicOnly.</summary>
    IReadOnlyDictionary<string, string> GetOrderAllExternalData(bool publicOnly);
}

public interface IOrderRootItem : IEntity
{
    /// <summary>When the item was sent to the kitchen, or null if not yet.</summary>
    DateTime? PrintTime { get; }

    bool Deleted { get; }
}

public interface IOrderCombo
{
    /// <summary>The promotion the combo comes from.</summary>
    Guid SourceActionId { get; }

    /// <summary>Combo group id → id of the order root item chosen for it.</summary>
    IReadOnlyDictionary<Guid, Guid> OrderRootItemsByGroups { get; }
}

/// <summary>Stored as integers and compared with &gt;: values rise along the order's life.</summary>
public enum OrderStatus
{
    New = 0,
    Bill = 1,
    Closed = 2,
    Deleted = 3,
}

public interface IPriceCategory
{
}
