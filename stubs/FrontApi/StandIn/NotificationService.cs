// Stand-in for the host's plug-in API, written for this project: the host's events.
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.StandIn;

/// <summary>Raises order and kitchen-order changes on the thread that made them.</summary>
internal sealed class NotificationService : INotificationService
{
    private ISubject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged;
    private ISubject<EntityChangedEventArgs<IOrder>> _orderChanged;
    private readonly Notification<Guid, ShortenedChequeExtensions> _cashChequePrinting = new();

    public NotificationService()
    {
        Reset();
    }

    public INotification<Guid, ShortenedChequeExtensions> CashChequePrinting => _cashChequePrinting;

    public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged.AsObservable();

    public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged.AsObservable();

    public void RaiseKitchenOrderChanged(IKitchenOrder kitchenOrder, EntityEventType eventType) =>
        _kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder, eventType));

    public void RaiseOrderChanged(IOrder order, EntityEventType eventType) =>
        _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, eventType));

    /// <summary>Drops every subscriber.</summary>
    public void Reset()
    {
        // Synchronized: changes may come from several threads, and observers get one at a time.
        _kitchenOrderChanged = Subject.Synchronize(new Subject<EntityChangedEventArgs<IKitchenOrder>>());
        _orderChanged = Subject.Synchronize(new Subject<EntityChangedEventArgs<IOrder>>());
    }

    /// <summary>The stand-in prints no cash cheques, so handlers are neither kept nor called.</summary>
    private sealed class Notification<TArg, TResult> : INotification<TArg, TResult>
    {
        public IDisposable Subscribe(Func<TArg, TResult> handler) => Disposable.Empty;
    }
}
