/*
 * Declares the host operations the plugin calls: change-event subscriptions for orders and kitchen
 * orders, reading and writing kitchen order external data, setting order and item processing
 * statuses, assortment and restaurant section lookups, printing, external operations and
 * notifications, and menu buttons. Several members come in pairs, one taking a kitchen order id
 * and the other the kitchen order itself. Members that register something return an IDisposable
 * handle that the caller keeps. In the document, PrintService resolves a printing section with
 * GetRestaurantSectionById, passes it to TryGetDishPrinter and hands that printer to Print.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Access to the host's plugin context services, so the rest of the plugin does not depend on
    /// the static host API.
    /// </summary>
    public interface IPluginContextService
    {
        /// <summary>
        /// The plugins-menu callback gets the view manager together with a receipt printer, while
        /// the service-menu callback below gets only the view manager.
        /// </summary>
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter Printer)> callback);

        IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback);

        void AddOrUpdateKitchenOrderExternalData(Guid kitchenOrderId, string key, ExternalDataItem externalDataItem);

        void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem externalDataItem);

        /// <summary>
        /// Both dictionaries default to null, so one call can write order data, cooking item data
        /// or both; cooking item data is keyed first by item, then by data key.
        /// </summary>
        void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder kitchenOrder,
            IDictionary<string, ExternalDataItem> orderExternalData = null,
            IDictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>> cookingItemExternalData = null);

        /// <summary>
        /// Item data is looked up by the base order item id within the given kitchen order;
        /// publicDataOnly defaults to false.
        /// </summary>
        IReadOnlyDictionary<string, string> GetKitchenOrderItemAllExternalData(IKitchenOrder kitchenOrder, Guid baseOrderItemId, bool publicDataOnly = false);

        /// <summary>
        /// Cooking items and separate modifiers come as two lists, with one newStatus given for
        /// both.
        /// </summary>
        void ChangeKitchenOrderItemsProcessingStatus(Guid kitchenOrderId, IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
            IReadOnlyList<IKitchenOrderModifierItem> separateModifiers,
            KitchenOrderItemProcessingStatus newStatus);

        IEditSession CreateEditSession();

        string GetDataStorageDirectoryPath();

        IObservable<string> GetExternalNotificationSubscription(string subscriptionName);

        IHostTerminalSettings GetHostTerminalSettings();

        IKitchenOrder GetKitchenOrderById(Guid kitchenOrderId);

        IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId);

        IReadOnlyCollection<IKitchenOrder> GetKitchenOrders(bool includeExternalData = false);

        IOrder GetOrderById(Guid orderId);

        string TryGetOrderExternalDataByKey(IOrder order, string key);

        void InvokeExternalNotification(string subscriptionName, string notificationData);

        bool TryInvokeExternalNotification(string subscriptionName, string notificationData);

        /// <summary>
        /// The callback receives the request with the sender's name, version and id, and returns
        /// the response; the binder and surrogate selector default to null.
        /// </summary>
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest argument, string senderName, int senderVersion, Guid senderId), TResponse> callback,
            SerializationBinder binder = null,
            ISurrogateSelector surrogateSelector = null);

        /// <summary>
        /// newStatus is optional and defaults to null in both overloads.
        /// </summary>
        void SetKitchenOrderProcessingStatus(Guid kitchenOrderId, KitchenOrderProcessingStatus? newStatus = null);

        void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus? newStatus = null);

        IDisposable SubscribeCashChequePrintingEvent(Func<Guid, ShortenedChequeExtensions> subscribe);

        IDisposable SubscribeKitchenOrderChangedEvent(IObserver<EntityChangedEventArgs<IKitchenOrder>> observer);

        IDisposable SubscribeOrderChangedEvent(IObserver<EntityChangedEventArgs<IOrder>> observer);

        IKitchenOrder TryGetKitchenOrderByOrder(IOrder baseOrder);

        string TryGetKitchenOrderExternalDataByKey(IKitchenOrder order, string key);

        string TryGetKitchenOrderExternalDataByKey(Guid kitchenOrderId, string key);

        IOrder TryGetOrderById(Guid orderId);

        IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory = null);

        IProductGroup TryGetParent(IProduct product);

        IReadOnlyList<IProductTagGroup> GetProductTagGroups();

        /// <summary>
        /// PrintService passes the terminal's section here, or the section it got from
        /// GetRestaurantSectionById; checkIsConfigured defaults to false.
        /// </summary>
        IPrinterQueueRef TryGetDishPrinter(IRestaurantSection section = null, bool checkIsConfigured = false);

        IRestaurantSection GetRestaurantSectionById(Guid id);

        /// <summary>
        /// PrintService calls this once per copy, with the markup parsed from the generated
        /// template text and checkIsCompleted left at false.
        /// </summary>
        bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted = false);

        IReadOnlyList<IRestaurantSection> GetRestaurantSections();

        IDisposable SubscribeToExternalNotification(string subscriptionName, Action<string> onNext);

        void Shutdown(string reason = null);
    }
}
