// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Payments;

public interface IPaymentItem
{
    IPaymentType Type { get; }
}

public interface IPaymentType : IEntity
{
    string Name { get; }

    PaymentTypeKind Kind { get; }
}

public enum PaymentTypeKind
{
    Cash = 0,
    Card = 1,
    WriteOff = 2,
}
