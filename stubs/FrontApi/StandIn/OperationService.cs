// Stand-in for the host's plug-in API, written for this project: the host's operations, in memory.
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.StandIn;

/// <summary>
/// Holds orders, kitchen orders and their external data, menu buttons, external operations and
/// notifications, and what was printed. Every change to a kitchen order raises its revision and
/// KitchenOrderChanged (Updated); events are raised after the lock is released.
/// </summary>
internal sealed class OperationService : IOperationService
{
    private readonly object _gate = new();
    private readonly NotificationService _notifications;
    private readonly Dictionary<Guid, Order> _orders = new();
    private readonly Dictionary<Guid, KitchenOrder> _kitchenOrders = new();
    private readonly Dictionary<(Guid KitchenOrderId, Guid BaseOrderItemId), IReadOnlyDictionary<string, ExternalDataItem>> _itemExternalData = new();
    private readonly List<MenuButton<(IViewManager ViewManager, IReceiptPrinter Printer)>> _pluginsMenu = new();
    private readonly List<MenuButton<IViewManager>> _serviceMenu = new();
    private readonly Dictionary<(string Service, string Operation), Func<object, object>> _externalOperations = new();
    private readonly Dictionary<string, ISubject<string>> _externalNotifications = new();
    private readonly List<(string Name, string Data)> _invokedNotifications = new();
    private readonly Dictionary<Guid, Printer> _sectionPrinters = new();
    private readonly List<(Printer Printer, string Text)> _prints = new();
    private readonly Printer _defaultPrinter = new(null);
    private readonly ReceiptPrinter _receiptPrinter = new();

    public OperationService(NotificationService notifications)
    {
        _notifications = notifications;
    }

    public ViewManager ViewManager { get; } = new();

    public bool IsMainTerminal { get; set; } = true;

    public List<IRestaurantSection> RestaurantSections { get; } = new();

    public List<IProductTagGroup> ProductTagGroups { get; } = new();

    public IReadOnlyList<(string Name, string Data)> InvokedNotifications
    {
        get { lock (_gate) return _invokedNotifications.ToArray(); }
    }

    public IReadOnlyList<(Printer Printer, string Text)> Prints
    {
        get { lock (_gate) return _prints.ToArray(); }
    }

    public IReadOnlyList<string> PluginsMenuCaptions
    {
        get { lock (_gate) return _pluginsMenu.Select(button => button.Caption).ToArray(); }
    }

    public IReadOnlyList<string> ServiceMenuCaptions
    {
        get { lock (_gate) return _serviceMenu.Select(button => button.Caption).ToArray(); }
    }

    public IReadOnlyList<(string Service, string Operation)> ExternalOperationNames
    {
        get { lock (_gate) return _externalOperations.Keys.ToArray(); }
    }

    #region Driver side

    public void Reset()
    {
        lock (_gate)
        {
            _orders.Clear();
            _kitchenOrders.Clear();
            _itemExternalData.Clear();
            _pluginsMenu.Clear();
            _serviceMenu.Clear();
            _externalOperations.Clear();
            _externalNotifications.Clear();
            _invokedNotifications.Clear();
            _sectionPrinters.Clear();
            _prints.Clear();
            IsMainTerminal = true;
            RestaurantSections.Clear();
            ProductTagGroups.Clear();
        }

        ViewManager.Reset();
    }

    /// <summary>
    /// Stores the order (and its kitchen order), raises their revisions and raises OrderChanged,
    /// then KitchenOrderChanged: Created the first time, Updated after. A kitchen order keeps the
    /// external data the host holds for it.
    /// </summary>
    public void AddOrUpdateOrder(Order order, KitchenOrder kitchenOrder)
    {
        if (order == null)
        {
            throw new ArgumentNullException(nameof(order));
        }

        EntityEventType orderEvent;
        var kitchenOrderEvent = EntityEventType.Created;
        lock (_gate)
        {
            _orders.TryGetValue(order.Id, out var oldOrder);
            order.Revision = (oldOrder?.Revision ?? 0) + 1;
            _orders[order.Id] = order;
            orderEvent = oldOrder == null ? EntityEventType.Created : EntityEventType.Updated;

            if (kitchenOrder != null)
            {
                _kitchenOrders.TryGetValue(kitchenOrder.Id, out var oldKitchenOrder);
                kitchenOrder.Revision = (oldKitchenOrder?.Revision ?? 0) + 1;
                kitchenOrder.ExternalData = oldKitchenOrder?.ExternalData ?? new Dictionary<string, ExternalDataItem>();
                kitchenOrder.BaseOrderId = order.Id;
                _kitchenOrders[kitchenOrder.Id] = kitchenOrder;
                kitchenOrderEvent = oldKitchenOrder == null ? EntityEventType.Created : EntityEventType.Updated;
            }
        }

        _notifications.RaiseOrderChanged(order, orderEvent);
        if (kitchenOrder != null)
        {
            _notifications.RaiseKitchenOrderChanged(kitchenOrder, kitchenOrderEvent);
        }
    }

    /// <summary>Removes the order and its kitchen orders, raising Removed for each kitchen order, then the order.</summary>
    public bool RemoveOrder(Guid orderId)
    {
        Order order;
        List<KitchenOrder> kitchenOrders;
        lock (_gate)
        {
            if (!_orders.TryGetValue(orderId, out order))
            {
                return false;
            }

            _orders.Remove(orderId);
            kitchenOrders = _kitchenOrders.Values.Where(k => k.BaseOrderId == orderId).ToList();
            foreach (var kitchenOrder in kitchenOrders)
            {
                _kitchenOrders.Remove(kitchenOrder.Id);
                foreach (var key in _itemExternalData.Keys.Where(k => k.KitchenOrderId == kitchenOrder.Id).ToList())
                {
                    _itemExternalData.Remove(key);
                }
            }
        }

        foreach (var kitchenOrder in kitchenOrders)
        {
            _notifications.RaiseKitchenOrderChanged(kitchenOrder, EntityEventType.Removed);
        }

        _notifications.RaiseOrderChanged(order, EntityEventType.Removed);
        return true;
    }

    public bool PressPluginsMenuButton(string caption)
    {
        var button = FindButton(_pluginsMenu, caption);
        button?.Callback((ViewManager, _receiptPrinter));
        return button != null;
    }

    public bool PressServiceMenuButton(string caption)
    {
        var button = FindButton(_serviceMenu, caption);
        button?.Callback(ViewManager);
        return button != null;
    }

    /// <summary>Calls an operation as another plug-in would; the sender is "StandIn", version 0, id empty.</summary>
    public string CallExternalOperation(string serviceName, string operationName, string request)
    {
        Func<object, object> operation;
        lock (_gate)
        {
            if (!_externalOperations.TryGetValue((serviceName, operationName), out operation))
            {
                throw new InvalidOperationException($"No external operation {operationName} is registered by {serviceName}.");
            }
        }

        return operation(request)?.ToString();
    }

    #endregion

    #region Menus, external operations and notifications

    public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter Printer)> callback) =>
        AddButton(_pluginsMenu, caption, callback);

    public IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback) =>
        AddButton(_serviceMenu, caption, callback);

    public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
        Func<(TRequest argument, string senderName, int senderVersion, Guid senderId), TResponse> callback,
        SerializationBinder binder, ISurrogateSelector surrogateSelector)
    {
        if (callback == null)
        {
            throw new ArgumentNullException(nameof(callback));
        }

        var key = (serviceName, operationName);
        Func<object, object> operation = request => callback(((TRequest)request, "StandIn", 0, Guid.Empty));
        lock (_gate)
        {
            if (_externalOperations.ContainsKey(key))
            {
                throw new InvalidOperationException($"External operation {operationName} of {serviceName} is already registered.");
            }

            _externalOperations.Add(key, operation);
        }

        return Disposable.Create(() =>
        {
            lock (_gate)
            {
                if (_externalOperations.TryGetValue(key, out var registered) && registered == operation)
                {
                    _externalOperations.Remove(key);
                }
            }
        });
    }

    /// <summary>A subscriber to the cloud connection status is told the state as it subscribes.</summary>
    public IObservable<string> GetExternalNotificationSubscription(string subscriptionName)
    {
        IObservable<string> channel;
        lock (_gate)
        {
            channel = GetNotificationChannel(subscriptionName).AsObservable();
        }

        return subscriptionName != CloudConnection.SubscriptionName
            ? channel
            : Observable.Create<string>(observer =>
            {
                var subscription = channel.Subscribe(observer);
                CloudConnection.Probe();
                return subscription;
            });
    }

    /// <summary>Records the notification, then delivers it to the subscribers of its name.</summary>
    public void InvokeExternalNotification(string subscriptionName, string notificationData)
    {
        ISubject<string> channel;
        lock (_gate)
        {
            channel = GetNotificationChannel(subscriptionName);
            _invokedNotifications.Add((subscriptionName, notificationData));
        }

        channel.OnNext(notificationData);
    }

    /// <summary>Every name that was subscribed to or invoked.</summary>
    public IReadOnlyList<string> GetAllExternalNotificationsNames()
    {
        lock (_gate)
        {
            return _externalNotifications.Keys.ToArray();
        }
    }

    #endregion

    #region Orders and kitchen orders

    public IHostTerminalSettings GetHostTerminalSettings() => new HostTerminalSettings(IsMainTerminal);

    public IOrder GetOrderById(Guid orderId) =>
        TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found.");

    public IOrder TryGetOrderById(Guid orderId)
    {
        lock (_gate)
        {
            return _orders.TryGetValue(orderId, out var order) ? order : null;
        }
    }

    public string TryGetOrderExternalDataByKey(IOrder order, string key)
    {
        lock (_gate)
        {
            return _orders.TryGetValue(IdOf(order), out var stored) && stored.ExternalData.TryGetValue(key, out var item)
                ? item?.Value
                : null;
        }
    }

    public IKitchenOrder GetKitchenOrderById(Guid kitchenOrderId)
    {
        lock (_gate)
        {
            return FindKitchenOrder(kitchenOrderId);
        }
    }

    public IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId)
    {
        lock (_gate)
        {
            return _kitchenOrders.TryGetValue(kitchenOrderId, out var kitchenOrder) ? kitchenOrder : null;
        }
    }

    public IKitchenOrder TryGetKitchenOrderByOrder(IOrder baseOrder)
    {
        var orderId = IdOf(baseOrder);
        lock (_gate)
        {
            return _kitchenOrders.Values.FirstOrDefault(k => k.BaseOrderId == orderId);
        }
    }

    /// <summary>The stand-in always hands out kitchen orders with their external data.</summary>
    public IReadOnlyCollection<IKitchenOrder> GetKitchenOrders(bool includeExternalData)
    {
        lock (_gate)
        {
            return _kitchenOrders.Values.ToArray();
        }
    }

    public string TryGetKitchenOrderExternalDataByKey(IKitchenOrder order, string key) =>
        TryGetKitchenOrderExternalDataByKey(IdOf(order), key);

    public string TryGetKitchenOrderExternalDataByKey(Guid kitchenOrderId, string key)
    {
        lock (_gate)
        {
            return _kitchenOrders.TryGetValue(kitchenOrderId, out var kitchenOrder) && kitchenOrder.ExternalData.TryGetValue(key, out var item)
                ? item?.Value
                : null;
        }
    }

    public IReadOnlyDictionary<string, string> GetKitchenOrderItemAllExternalData(IKitchenOrder kitchenOrder, Guid baseOrderItemId, bool publicDataOnly)
    {
        lock (_gate)
        {
            var kitchenOrderId = FindKitchenOrder(IdOf(kitchenOrder)).Id;
            if (!_itemExternalData.TryGetValue((kitchenOrderId, baseOrderItemId), out var data))
            {
                return new Dictionary<string, string>();
            }

            return data.Where(entry => !publicDataOnly || entry.Value.IsPublic)
                .ToDictionary(entry => entry.Key, entry => entry.Value.Value);
        }
    }

    public void AddOrUpdateKitchenOrderExternalData(Guid kitchenOrderId, string key, ExternalDataItem externalDataItem) =>
        ChangeKitchenOrder(kitchenOrderId, kitchenOrder =>
            MergeInto(kitchenOrder.ExternalData, new[] { new KeyValuePair<string, ExternalDataItem>(key, externalDataItem) },
                merged => kitchenOrder.ExternalData = merged));

    public void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem externalDataItem) =>
        AddOrUpdateKitchenOrderExternalData(IdOf(kitchenOrder), key, externalDataItem);

    public void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder kitchenOrder,
        IDictionary<string, ExternalDataItem> orderExternalData,
        IDictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>> cookingItemExternalData) =>
        ChangeKitchenOrder(IdOf(kitchenOrder), stored =>
        {
            // Every item is looked up before anything is written, so an unknown item changes nothing.
            var items = (cookingItemExternalData ?? new Dictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>>())
                .Select(pair => (Item: FindCookingItem(stored, pair.Key.Id), Data: pair.Value))
                .ToList();

            var changed = orderExternalData != null &&
                MergeInto(stored.ExternalData, orderExternalData, merged => stored.ExternalData = merged);
            foreach (var (item, data) in items)
            {
                var key = (stored.Id, item.BaseOrderItemId);
                _itemExternalData.TryGetValue(key, out var current);
                changed |= MergeInto(current ?? new Dictionary<string, ExternalDataItem>(), data,
                    merged => _itemExternalData[key] = merged);
            }

            return changed;
        });

    /// <summary>A null status puts the kitchen order back to PreparationQueued.</summary>
    public void SetKitchenOrderProcessingStatus(Guid kitchenOrderId, KitchenOrderProcessingStatus? newStatus) =>
        ChangeKitchenOrder(kitchenOrderId, kitchenOrder =>
        {
            var status = newStatus ?? KitchenOrderProcessingStatus.PreparationQueued;
            if (kitchenOrder.ProcessingStatus == status)
            {
                return false;
            }

            kitchenOrder.ProcessingStatus = status;
            return true;
        });

    public void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus? newStatus) =>
        SetKitchenOrderProcessingStatus(IdOf(kitchenOrder), newStatus);

    /// <summary>Sets the status of product items and separate modifiers; a product item also gets the time it reached it.</summary>
    public void ChangeKitchenOrderItemsProcessingStatus(Guid kitchenOrderId, IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
        IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus) =>
        ChangeKitchenOrder(kitchenOrderId, kitchenOrder =>
        {
            var productItems = (cookingItems ?? Array.Empty<IKitchenOrderCookingItem>())
                .Select(item => FindCookingItem(kitchenOrder, item.Id) as KitchenOrderProductItem
                    ?? throw new InvalidOperationException($"Item {item.Id} is not a product item of this host."))
                .ToList();
            var modifiers = (separateModifiers ?? Array.Empty<IKitchenOrderModifierItem>())
                .Select(modifier => FindModifier(kitchenOrder, modifier.Id))
                .ToList();

            var changed = false;
            foreach (var item in productItems.Where(item => item.ProcessingStatus != newStatus))
            {
                item.ProcessingStatus = newStatus;
                StampStatusTime(item, newStatus, DateTime.Now);
                changed = true;
            }

            foreach (var modifier in modifiers.Where(modifier => modifier.ProcessingStatus != newStatus))
            {
                modifier.ProcessingStatus = newStatus;
                changed = true;
            }

            return changed;
        });

    public IEditSession CreateEditSession() => new EditSession();

    #endregion

    #region Menu, sections and printing

    public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory) =>
        (product as Product)?.GroupModifiers ?? Array.Empty<IGroupModifier>();

    public IProductGroup TryGetParentByProduct(IProduct product) => (product as Product)?.Parent;

    public IReadOnlyList<IProductTagGroup> GetProductTagGroups()
    {
        lock (_gate)
        {
            return ProductTagGroups.ToArray();
        }
    }

    public IReadOnlyList<IRestaurantSection> GetRestaurantSections()
    {
        lock (_gate)
        {
            return RestaurantSections.ToArray();
        }
    }

    public IRestaurantSection GetRestaurantSectionById(Guid id)
    {
        lock (_gate)
        {
            return RestaurantSections.FirstOrDefault(s => s.Id == id)
                ?? throw new EntityNotFoundException($"Restaurant section {id} not found.");
        }
    }

    /// <summary>Every known section has a configured dish printer; an unknown one has none.</summary>
    public IPrinterQueueRef TryGetDishPrinter(IRestaurantSection section, bool checkIsConfigured)
    {
        if (section == null)
        {
            return _defaultPrinter;
        }

        lock (_gate)
        {
            var known = RestaurantSections.FirstOrDefault(s => s.Id == section.Id);
            if (known == null)
            {
                return null;
            }

            if (!_sectionPrinters.TryGetValue(known.Id, out var printer))
            {
                printer = new Printer(known);
                _sectionPrinters.Add(known.Id, printer);
            }

            return printer;
        }
    }

    /// <summary>Keeps the document's markup as text; printing always completes.</summary>
    public bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted)
    {
        if (printer is not Printer ownPrinter)
        {
            throw new ArgumentException("Not a printer of this host.", nameof(printer));
        }

        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        lock (_gate)
        {
            _prints.Add((ownPrinter, document.Markup?.ToString() ?? string.Empty));
        }

        return true;
    }

    #endregion

    #region Helpers

    private static Guid IdOf(IEntity entity) =>
        entity?.Id ?? throw new ArgumentNullException(nameof(entity));

    /// <summary>
    /// Applies a change to a stored kitchen order under the lock; if it changed anything, the
    /// revision grows and KitchenOrderChanged (Updated) is raised once the lock is released.
    /// </summary>
    private void ChangeKitchenOrder(Guid kitchenOrderId, Func<KitchenOrder, bool> change)
    {
        KitchenOrder changed = null;
        lock (_gate)
        {
            var kitchenOrder = FindKitchenOrder(kitchenOrderId);
            if (change(kitchenOrder))
            {
                kitchenOrder.Revision++;
                changed = kitchenOrder;
            }
        }

        if (changed != null)
        {
            _notifications.RaiseKitchenOrderChanged(changed, EntityEventType.Updated);
        }
    }

    private KitchenOrder FindKitchenOrder(Guid kitchenOrderId) =>
        _kitchenOrders.TryGetValue(kitchenOrderId, out var kitchenOrder)
            ? kitchenOrder
            : throw new EntityNotFoundException($"Kitchen order {kitchenOrderId} not found.");

    private static IKitchenOrderCookingItem FindCookingItem(KitchenOrder kitchenOrder, Guid itemId) =>
        kitchenOrder.Items.FirstOrDefault(item => item.Id == itemId)
            ?? throw new EntityNotFoundException($"Item {itemId} not found in kitchen order {kitchenOrder.Id}.");

    private static KitchenOrderModifierItem FindModifier(KitchenOrder kitchenOrder, Guid modifierId) =>
        kitchenOrder.Items.OfType<IKitchenOrderProductItem>()
            .SelectMany(item => item.Modifiers)
            .FirstOrDefault(modifier => modifier.Id == modifierId) switch
        {
            KitchenOrderModifierItem modifier => modifier,
            null => throw new EntityNotFoundException($"Modifier {modifierId} not found in kitchen order {kitchenOrder.Id}."),
            _ => throw new InvalidOperationException($"Modifier {modifierId} is not a modifier of this host."),
        };

    /// <summary>
    /// Copy-on-write merge, so readers on other threads never see a dictionary being changed:
    /// hands the new dictionary to <paramref name="store"/> when some value differs.
    /// </summary>
    private static bool MergeInto(IReadOnlyDictionary<string, ExternalDataItem> current,
        IEnumerable<KeyValuePair<string, ExternalDataItem>> entries, Action<IReadOnlyDictionary<string, ExternalDataItem>> store)
    {
        var merged = current.ToDictionary(entry => entry.Key, entry => entry.Value);
        var changed = false;
        foreach (var entry in entries)
        {
            if (!merged.TryGetValue(entry.Key, out var old) || old?.Value != entry.Value?.Value || old?.IsPublic != entry.Value?.IsPublic)
            {
                merged[entry.Key] = entry.Value;
                changed = true;
            }
        }

        if (changed)
        {
            store(merged);
        }

        return changed;
    }

    private static void StampStatusTime(KitchenOrderProductItem item, KitchenOrderItemProcessingStatus status, DateTime now)
    {
        switch (status)
        {
            case KitchenOrderItemProcessingStatus.PreparationCooking1:
                item.Processing1BeginTime ??= now;
                break;
            case KitchenOrderItemProcessingStatus.PreparationCooking2:
                item.Processing2BeginTime ??= now;
                break;
            case KitchenOrderItemProcessingStatus.PreparationCooking3:
                item.Processing3BeginTime ??= now;
                break;
            case KitchenOrderItemProcessingStatus.PreparationCooking4:
                item.Processing4BeginTime ??= now;
                break;
            case KitchenOrderItemProcessingStatus.Ready:
                item.ProcessingCompleteTime ??= now;
                break;
            case KitchenOrderItemProcessingStatus.Served:
                item.ServeTime ??= now;
                break;
        }
    }

    private ISubject<string> GetNotificationChannel(string name)
    {
        if (!_externalNotifications.TryGetValue(name, out var channel))
        {
            channel = Subject.Synchronize(new Subject<string>());
            _externalNotifications.Add(name, channel);
        }

        return channel;
    }

    private IDisposable AddButton<T>(List<MenuButton<T>> menu, string caption, Action<T> callback)
    {
        var button = new MenuButton<T>(caption, callback ?? throw new ArgumentNullException(nameof(callback)));
        lock (_gate)
        {
            menu.Add(button);
        }

        return Disposable.Create(() =>
        {
            lock (_gate)
            {
                menu.Remove(button);
            }
        });
    }

    private MenuButton<T> FindButton<T>(List<MenuButton<T>> menu, string caption)
    {
        lock (_gate)
        {
            return menu.FirstOrDefault(button => button.Caption == caption);
        }
    }

    private sealed class MenuButton<T>
    {
        public MenuButton(string caption, Action<T> callback)
        {
            Caption = caption;
            Callback = callback;
        }

        public string Caption { get; }

        public Action<T> Callback { get; }
    }

    #endregion
}
