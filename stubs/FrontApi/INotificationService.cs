// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api;

/// <summary>Host events a plug-in can subscribe to.</summary>
public interface INotificationService
{
    /// <summary>Raised before a cash cheque is printed; the handler returns additions to it.</summary>
    INotification<Guid, ShortenedChequeExtensions> CashChequePrinting { get; }

    IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }

    IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
}

/// <summary>A host event whose handler answers the host with a result.</summary>
public interface INotification<TArg, TResult>
{
    /// <summary>Adds a handler; disposing the result removes it.</summary>
    IDisposable Subscribe(Func<TArg, TResult> handler);
}
