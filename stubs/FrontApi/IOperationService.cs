// Stand-in for the host's plug-in API, written for this project.
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api;

/// <summary>
/// Operations a plug-in asks of the host. Get… methods throw EntityNotFoundException for an
/// unknown id, TryGet… methods return null.
/// </summary>
public interface IOperationService
{
    /// <summary>Adds a button to the plug-ins menu; disposing the result removes it.</summary>
    IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter Printer)> callback);

    /// <summary>Adds a button to the service menu; disposing the result removes it.</summary>
    IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback);

    /// <summary>Registers an external operation other plug-ins can call; disposing the result removes it.</summary>
    IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
        Func<(TRequest argument, string senderName, int senderVersion, Guid senderId), TResponse> callback,
        SerializationBinder binder, ISurrogateSelector surrogateSelector);

    IObservable<string> GetExternalNotificationSubscription(string subscriptionName);

    void InvokeExternalNotification(string subscriptionName, string notificationData);

    IReadOnlyList<string> GetAllExternalNotificationsNames();

    IHostTerminalSettings GetHostTerminalSettings();

    IOrder GetOrderById(Guid orderId);

    IOrder TryGetOrderById(Guid orderId);

    string TryGetOrderExternalDataByKey(IOrder order, string key);

    IKitchenOrder GetKitchenOrderById(Guid kitchenOrderId);

    IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId);

    IKitchenOrder TryGetKitchenOrderByOrder(IOrder baseOrder);

    IReadOnlyCollection<IKitchenOrder> GetKitchenOrders(bool includeExternalData);

    string TryGetKitchenOrderExternalDataByKey(IKitchenOrder order, string key);

    string TryGetKitchenOrderExternalDataByKey(Guid kitchenOrderId, string key);

    IReadOnlyDictionary<string, string> GetKitchenOrderItemAllExternalData(IKitchenOrder kitchenOrder, Guid baseOrderItemId, bool publicDataOnly);

    void AddOrUpdateKitchenOrderExternalData(Guid kitchenOrderId, string key, ExternalDataItem externalDataItem);

    void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem externalDataItem);

    /// <summary>Writes kitchen-order and item external data in one change; either dictionary may be null.</summary>
    void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder kitchenOrder,
        IDictionary<string, ExternalDataItem> orderExternalData,
        IDictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>> cookingItemExternalData);

    void SetKitchenOrderProcessingStatus(Guid kitchenOrderId, KitchenOrderProcessingStatus? newStatus);

    void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus? newStatus);

    void ChangeKitchenOrderItemsProcessingStatus(Guid kitchenOrderId, IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
        IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus);

    IEditSession CreateEditSession();

    IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory);

    IProductGroup TryGetParentByProduct(IProduct product);

    IReadOnlyList<IProductTagGroup> GetProductTagGroups();

    IReadOnlyList<IRestaurantSection> GetRestaurantSections();

    IRestaurantSection GetRestaurantSectionById(Guid id);

    /// <summary>The dish printer of a section (null section: the default one), or null if none.</summary>
    IPrinterQueueRef TryGetDishPrinter(IRestaurantSection section, bool checkIsConfigured);

    bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted);
}
