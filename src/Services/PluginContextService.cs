using System;
using System.Collections.Generic;
using System.Linq;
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
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Thin wrapper over the static PluginContext services, so the rest of the plugin depends on
    /// IPluginContextService and not on the static host API. Almost every member forwards its
    /// arguments unchanged; the few that add logic are noted where they do so.
    /// </summary>
    public sealed class PluginContextService : IPluginContextService
    {
        #region Static fields

        /// <summary>
        /// These fields are read once, when the class is first used, so PluginContext must already
        /// be initialised by the host before any instance is touched. Later changes to the
        /// PluginContext properties are not seen here.
        /// </summary>
        private static readonly IOperationService Operations = PluginContext.Operations;
        private static readonly IPluginIntegrationService Integration = PluginContext.Integration;
        private static readonly INotificationService Notifications = PluginContext.Notifications;

        #endregion

        #region Public methods

        #region IOperationService

        /// <summary>
        /// Добавляет в меню плагинов новую кнопку с заданной надписью и действием.
        /// </summary>
        /// <param name="caption">
        /// Надпись, которая будет показана на кнопке.
        /// </param>
        /// <param name="callback">
        /// Вызываемое при нажатии на кнопку действие. Может принимать в качестве
        /// аргументов объекты, связанные с представлением.
        /// </param>
        /// <returns>Объект, при удалении которого кнопка будет убрана из меню плагинов.</returns>
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter Printer)> callback)
        {
            // The returned handle owns the button; the caller must keep it and dispose it to
            // remove the button, otherwise the button stays in the menu.
            return Operations.AddButtonToPluginsMenu(caption, callback);
        }

        /// <summary>
        /// Добавляет в меню службы новую кнопку с заданной надписью и действием.
        /// </summary>
        /// <param name="caption">
        /// Надпись, которая будет показана на кнопке.
        /// </param>
        /// <param name="callback">
        /// Вызываемое при нажатии на кнопку действие. Может принимать в качестве
        /// аргументов объекты, связанные с представлением.
        /// </param>
        /// <returns>Объект, при удалении которого кнопка будет убрана из меню службы.</returns>
        public IDisposable AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback)
        {
            // Same ownership rule as the plugins menu: disposing the returned handle removes the
            // button from the service menu.
            return Operations.AddButtonToWindowsServiceMenu(caption, callback);
        }

        /// <summary>
        /// Добавляет или обновляет внешние данные для заказа кухни по Id.
        /// </summary>
        /// <param name="kitchenOrderId">Id заказа кухни.</param>
        /// <param name="key">Ключ для словаря внешних данных.</param>
        /// <param name="externalDataItem">Новый или обновленный элемент доп. данных.</param>
        public void AddOrUpdateKitchenOrderExternalData(Guid kitchenOrderId, string key, ExternalDataItem externalDataItem)
        {
            Operations.AddOrUpdateKitchenOrderExternalData(kitchenOrderId, key, externalDataItem);
        }

        /// <summary>
        /// Добавляет или обновляет внешние данные для заказа кухни.
        /// </summary>
        /// <param name="kitchenOrder">Заказ кухни.</param>
        /// <param name="key">Ключ для словаря внешних данных.</param>
        /// <param name="externalDataItem">Новый или обновленный элемент доп. данных.</param>
        public void AddOrUpdateKitchenOrderExternalData(IKitchenOrder kitchenOrder, string key, ExternalDataItem externalDataItem)
        {
            Operations.AddOrUpdateKitchenOrderExternalData(kitchenOrder, key, externalDataItem);
        }

        /// <summary>
        /// Добавляет или обновляет внешние данные заказа кухни и его позиций за один вызов.
        /// </summary>
        public void ComplexAddOrUpdateKitchenOrderAndItemsExternalData(IKitchenOrder kitchenOrder,
            IDictionary<string, ExternalDataItem> orderExternalData = null,
            IDictionary<IKitchenOrderCookingItem, IDictionary<string, ExternalDataItem>> cookingItemExternalData = null)
        {
            // Either dictionary may be null, and that part is then passed on as null, so one call
            // can update only the order data, only the item data, or both.
            Operations.ComplexAddOrUpdateKitchenOrderAndItemsExternalData(kitchenOrder, orderExternalData, cookingItemExternalData);
        }
        
        /// <summary>
        /// Возвращает внешние данные позиции заказа кухни.
        /// </summary>
        /// <param name="kitchenOrder">Заказ кухни.</param>
        /// <param name="baseOrderItemId">Id позиции базового заказа.</param>
        /// <param name="publicDataOnly">True для получения только публичных данных, false - полный словарь внешних данных</param>
        /// <returns>IReadOnlyDictionary, где Key - ключ внешних данных, а Value - данные.</returns>
        public IReadOnlyDictionary<string, string> GetKitchenOrderItemAllExternalData(IKitchenOrder kitchenOrder, Guid baseOrderItemId, bool publicDataOnly = false)
        {
            // With publicDataOnly false the whole external data dictionary is returned; true
            // restricts it to public entries.
            return Operations.GetKitchenOrderItemAllExternalData(kitchenOrder, baseOrderItemId, publicDataOnly);
        }

        /// <summary>
        /// Метод для смены состояния двух видов позиций: кухонных позиций и кухонных модификаторов.
        /// </summary>
        /// <param name="kitchenOrderId">Id заказа кухни.</param>
        /// <param name="cookingItems">Кухонные позиции, переводимые в заданный статус обработки.</param>
        /// <param name="separateModifiers">Кухонные модификаторы, переводимые в заданный статус обработки.</param>
        /// <param name="newStatus">Новый статус обработки позиций.</param>
        public void ChangeKitchenOrderItemsProcessingStatus(Guid kitchenOrderId, IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
            IReadOnlyList<IKitchenOrderModifierItem> separateModifiers,
            KitchenOrderItemProcessingStatus newStatus)
        {
            // Cooking items and separate modifiers are passed together so that both kinds move to
            // newStatus in one host call.
            Operations.ChangeKitchenOrderItemsProcessingStatus(kitchenOrderId, cookingItems, separateModifiers, newStatus);
        }

        /// <summary>
        /// Создает объект сессии редактирования.
        /// </summary>
        /// <returns>Созданная сессия</returns>
        public IEditSession CreateEditSession()
        {
            // The session is only created here; nothing in this class commits or disposes it, so
            // the caller owns it.
            return Operations.CreateEditSession();
        }
        
        /// <summary>
        /// Возвращает путь к директории с файлами плагина.
        /// </summary>
        public string GetDataStorageDirectoryPath()
        {
            return Integration.GetDataStorageDirectoryPath();
        }

        /// <summary>
        /// Возвращает наблюдаемый источник данных внешнего события.
        /// </summary>
        /// <param name="subscriptionName">Уникальное имя подписки.</param>
        /// <returns>
        /// Наблюдаемый источник данных внешнего события.
        /// </returns>
        public IObservable<string> GetExternalNotificationSubscription(string subscriptionName)
        {
            return Operations.GetExternalNotificationSubscription(subscriptionName);
        }

        /// <summary>
        /// Получает настройки терминала хоста.
        /// </summary>
        public IHostTerminalSettings GetHostTerminalSettings()
        {
            return Operations.GetHostTerminalSettings();
        }

        /// <summary>
        /// Возвращает заказ кухни по Id.
        /// </summary>
        /// <param name="kitchenOrderId">Id кухонного заказа.</param>
        /// <returns>Кухонный заказ.</returns>
        public IKitchenOrder GetKitchenOrderById(Guid kitchenOrderId)
        {
            // Unlike TryGetKitchenOrderById, this variant is not named as a try method; use the
            // Try variant when a missing order is an expected case.
            return Operations.GetKitchenOrderById(kitchenOrderId);
        }

        /// <summary>
        /// Возвращает кухонный заказ по Id, если нет - null.
        /// </summary>
        /// <param name="kitchenOrderId">Id кухонного заказа.</param>
        /// <returns>Возвращает кухонный заказ, если не найден то null.</returns>
        public IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId)
        {
            // Returns null when no kitchen order has this Id, so callers must check the result.
            return Operations.TryGetKitchenOrderById(kitchenOrderId);
        }

        /// <summary>
        /// Возвращает кухонные заказы.
        /// </summary>
        /// <param name="includeExternalData">Нужно ли включать внешние данные.</param>
        /// <returns>Заказы кухни.</returns>
        public IReadOnlyCollection<IKitchenOrder> GetKitchenOrders(bool includeExternalData = false)
        {
            // External data is left out unless includeExternalData is true; pass true when callers
            // read it from the returned orders.
            return Operations.GetKitchenOrders(includeExternalData);
        }
        
        /// <summary>
        /// Возвращает заказ по Id.
        /// </summary>
        /// <param name="orderId">Id заказа.</param>
        /// <returns>Заказ.</returns>
        public IOrder GetOrderById(Guid orderId)
        {
            return Operations.GetOrderById(orderId);
        }

        /// <summary>
        /// Получает из заказа значение доп. полей заказа по переданному ключу
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="key">Ключ</param>
        /// <returns>Значение доп. полей заказа</returns>
        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            return Operations.TryGetOrderExternalDataByKey(order, key);
        }

        /// <summary>
        /// Вызывает внешнее событие с переданными аргументами.
        /// </summary>
        /// <param name="subscriptionName">Имя внешней подписки.</param>
        /// <param name="notificationData">Данные оповещения о событии.</param>
        public void InvokeExternalNotification(string subscriptionName, string notificationData)
        {
            Operations.InvokeExternalNotification(subscriptionName, notificationData);
        }
        
        /// <summary>
        /// Non-throwing variant of InvokeExternalNotification. It returns false both when no
        /// subscription with this name is registered and when the invocation throws.
        /// </summary>
        public bool TryInvokeExternalNotification(string subscriptionName, string notificationData)
        {
            // The name is checked against the registered names first, so an unknown subscription
            // gives false without raising or catching an exception.
            if (Operations.GetAllExternalNotificationsNames().Contains(subscriptionName) == false)
            {
                return false;
            }

            // Any exception from the host call is swallowed and reported only as false; the cause
            // is not logged here, so callers that need it should use InvokeExternalNotification.
            try
            {
                Operations.InvokeExternalNotification(subscriptionName, notificationData);
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Регистрирует функцию для вызова при вызове соответствующей внешней операции.
        /// </summary>
        /// <typeparam name="TRequest">Тип аргумента внешней операции.</typeparam>
        /// <typeparam name="TResponse">Тип ответа внешней операции.</typeparam>
        /// <param name="serviceName">Имя сервиса внешней операции.</param>
        /// <param name="operationName">Имя внешней операции.</param>
        /// <param name="callback">Функция для выполнения данной внешней операции.</param>
        /// <param name="binder">Объект сопоставления типов при сериализации. Необязательный. Может быть null.</param>
        /// <param name="surrogateSelector">Селектор суррогатов сериализации. Необязательный. Может быть null.</param>
        /// <returns>Дескриптор регистрации функции на выполнение внешней операции.</returns>
        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest argument, string senderName, int senderVersion, Guid senderId), TResponse> callback,
            SerializationBinder binder = null,
            ISurrogateSelector surrogateSelector = null)
        {
            // The returned handle keeps the registration alive; disposing it unregisters the
            // callback. binder and surrogateSelector may be null.
            return Operations.RegisterExternalOperation(serviceName, operationName, callback, binder, surrogateSelector);
        }

        /// <summary>
        /// Устанавливает состояние обработанности заказа кухни.
        /// </summary>
        /// <param name="kitchenOrderId">Id кухонного заказа.</param>
        /// <param name="newStatus">Новый статус.</param>
        public void SetKitchenOrderProcessingStatus(Guid kitchenOrderId, KitchenOrderProcessingStatus? newStatus = null)
        {
            // newStatus defaults to null, so calling without it passes an empty status to the
            // host.
            Operations.SetKitchenOrderProcessingStatus(kitchenOrderId, newStatus);
        }

        /// <summary>
        /// Устанавливает состояние обработанности заказа кухни.
        /// </summary>
        /// <param name="kitchenOrder">Заказ кухни.</param>
        /// <param name="newStatus">Новый статус.</param>
        public void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus? newStatus = null)
        {
            Operations.SetKitchenOrderProcessingStatus(kitchenOrder, newStatus);
        }
        
        #endregion IOperationService

        #region INotificationService

        /// <summary>
        /// Подписка на событие печати кассового чека.
        /// </summary>
        /// <param name="subscribe">Метод, возвращающий дополнения к чеку.</param>
        /// <returns>Объект, при диспозе которого подписка на данное событие отменяется.</returns>
        public IDisposable SubscribeCashChequePrintingEvent(Func<Guid, ShortenedChequeExtensions> subscribe)
        {
            // The callback gets a Guid and returns the additions for that cheque; disposing the
            // returned handle ends the subscription.
            return Notifications.CashChequePrinting.Subscribe(subscribe);
        }

        /// <summary>
        /// Подписка на изменения кухонных заказов.
        /// </summary>
        /// <param name="observer">Объект для оповещения.</param>
        /// <returns>Объект, при диспозе которого подписка отменяется.</returns>
        public IDisposable SubscribeKitchenOrderChangedEvent(IObserver<EntityChangedEventArgs<IKitchenOrder>> observer)
        {
            // Disposing the returned handle unsubscribes the observer; keep it for as long as
            // notifications are needed.
            return Notifications.KitchenOrderChanged.Subscribe(observer);
        }

        /// <summary>
        /// Подписка на изменения заказов.
        /// </summary>
        /// <param name="observer">Объект для оповещения.</param>
        /// <returns>Объект, при диспозе которого подписка отменяется.</returns>
        public IDisposable SubscribeOrderChangedEvent(IObserver<EntityChangedEventArgs<IOrder>> observer)
        {
            return Notifications.OrderChanged.Subscribe(observer);
        }
        
        #endregion // INotificationService

        /// <summary>
        /// Пытается найти кухонный заказ по базовому заказу.
        /// </summary>
        /// <param name="baseOrder">Базовый заказ.</param>
        /// <returns>Кухонный заказ или null.</returns>
        public IKitchenOrder TryGetKitchenOrderByOrder(IOrder baseOrder)
        {
            // Returns null when the base order has no kitchen order.
            return Operations.TryGetKitchenOrderByOrder(baseOrder);
        }
        
        /// <summary>
        /// Получает из кухонного заказа значение доп. полей по переданному ключу
        /// </summary>
        /// <param name="order">Кухонный заказ</param>
        /// <param name="key">Ключ</param>
        /// <returns>Значение доп. полей заказа</returns>
        public string TryGetKitchenOrderExternalDataByKey(IKitchenOrder order, string key)
        {
            return Operations.TryGetKitchenOrderExternalDataByKey(order, key);
        }
        
        /// <summary>
        /// Получает из кухонного заказа значение доп. полей по переданному ключу
        /// </summary>
        /// <param name="kitchenOrderId">ID кухонного заказа</param>
        /// <param name="key">Ключ</param>
        /// <returns>Значение доп. полей заказа</returns>
        public string TryGetKitchenOrderExternalDataByKey(Guid kitchenOrderId, string key)
        {
            return Operations.TryGetKitchenOrderExternalDataByKey(kitchenOrderId, key);
        }

        /// <summary>
        /// Пытается найти заказ по Id.
        /// </summary>
        /// <param name="orderId">Id базового заказа.</param>
        /// <returns>Заказ или null.</returns>
        public IOrder TryGetOrderById(Guid orderId)
        {
            return Operations.TryGetOrderById(orderId);
        }

        /// <summary>
        /// Получает перечень групп модификаторов для переданного продукта.
        /// </summary>
        /// <param name="product">Продукт.</param>
        /// <param name="priceCategory">Категория цен.</param>
        /// <returns>Перечень групп модификаторов для переданного продукта.</returns>
        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory)
        {
            return Operations.GetGroupModifiers(product, priceCategory);
        }

        /// <summary>
        /// Пытается получить родительскую группу продукта.
        /// </summary>
        /// <param name="product">Продукт, чьего родителя надо получить.</param>
        /// <returns>Родительская продуктовая группа. Если есть.</returns>
        public IProductGroup TryGetParent(IProduct product)
        {
            // The method name differs from the host method TryGetParentByProduct; the result may
            // be null when the product has no parent group.
            return Operations.TryGetParentByProduct(product);
        }

        /// <summary>
        /// Возвращает коллекцию групп признаков.
        /// </summary>
        /// <returns>Коллекция групп признаков.</returns>
        public IReadOnlyList<IProductTagGroup> GetProductTagGroups()
        {
            return Operations.GetProductTagGroups();
        }

        /// <summary>
        /// Получить принтер блюд для секции.
        /// </summary>
        /// <param name="section">Секция.</param>
        /// <param name="checkIsConfigured">Проверять, что принтер сконфигурирован.</param>
        /// <returns>Принтер или Null, если не найден.</returns>
        public IPrinterQueueRef TryGetDishPrinter(IRestaurantSection section = null, bool checkIsConfigured = false)
        {
            // Both arguments are optional: with no section the host call gets a null section. The
            // result can be null, so callers must check it before printing.
            return Operations.TryGetDishPrinter(section, checkIsConfigured);
        }

        /// <summary>
        /// Получить секцию ресторана по Id.
        /// </summary>
        /// <param name="id">Id секции.</param>
        /// <returns>Секция ресторана.</returns>
        public IRestaurantSection GetRestaurantSectionById(Guid id)
        {
            return Operations.GetRestaurantSectionById(id);
        }

        /// <summary>
        /// Печатает документ на указанном принтере
        /// </summary>
        /// <param name="printer">Принтер</param>
        /// <param name="document">Документ</param>
        /// <param name="checkIsCompleted">True для проверки завершения печати</param>
        /// <returns>True если документ напечатан, false если нет</returns>
        public bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted = false)
        {
            // The result depends on checkIsCompleted: with true the host is asked to confirm that
            // printing finished.
            return Operations.Print(printer, document, checkIsCompleted);
        }

        /// <summary>
        /// Возвращает перечень секций ресторана.
        /// </summary>
        /// <returns>Перечень секций ресторана.</returns>
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections()
        {
            return Operations.GetRestaurantSections();
        }

        /// <summary>
        /// Only onNext is attached, so errors and completion from the stream are not handled by
        /// this subscription. The returned handle must be disposed to unsubscribe.
        /// </summary>
        public IDisposable SubscribeToExternalNotification(string subscriptionName, Action<string> onNext)
        {
            return Operations.GetExternalNotificationSubscription(subscriptionName)
                .Subscribe(onNext : onNext);
        }

        #endregion Public methods

        /// <summary>
        /// Останавливает плагин.
        /// </summary>
        /// <param name="reason">Строка с причиной остановки</param>
        public void Shutdown(string reason = null)
        {
            // Asks the host to stop the whole plugin; reason may be null.
            PluginContext.Shutdown(reason);
        }
    }
}
