// Stand-in for the host's plug-in API, written for this project: in-memory orders the driver fills.
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.StandIn;

public sealed class Order : IOrder
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Set by the host on every <see cref="Host.AddOrUpdateOrder"/>.</summary>
    public int Revision { get; internal set; }

    public int Number { get; set; }

    public OrderStatus Status { get; set; }

    public decimal ResultSum { get; set; }

    public decimal ProcessedPaymentsSum { get; set; }

    public DateTime OpenTime { get; set; }

    public DateTime? CloseTime { get; set; }

    public IReadOnlyList<IPaymentItem> Payments { get; set; } = Array.Empty<IPaymentItem>();

    public IReadOnlyList<IOrderCombo> Combos { get; set; } = Array.Empty<IOrderCombo>();

    public IReadOnlyList<IOrderRootItem> Items { get; set; } = Array.Empty<IOrderRootItem>();

    /// <summary>The order's external data, written by the driver (other plug-ins, in a real host).</summary>
    public Dictionary<string, ExternalDataItem> ExternalData { get; } = new();

    public IReadOnlyDictionary<string, string> GetOrderAllExternalData(bool publicOnly) =>
        ExternalData.Where(entry => !publicOnly || entry.Value.IsPublic)
            .ToDictionary(entry => entry.Key, entry => entry.Value.Value);
}

public sealed class OrderRootItem : IOrderRootItem
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime? PrintTime { get; set; }

    public bool Deleted { get; set; }
}

public sealed class OrderCombo : IOrderCombo
{
    public Guid SourceActionId { get; set; }

    public IReadOnlyDictionary<Guid, Guid> OrderRootItemsByGroups { get; set; } = new Dictionary<Guid, Guid>();
}

public sealed class PaymentItem : IPaymentItem
{
    public IPaymentType Type { get; set; }
}

public sealed class PaymentType : IPaymentType
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; }

    public PaymentTypeKind Kind { get; set; }
}
