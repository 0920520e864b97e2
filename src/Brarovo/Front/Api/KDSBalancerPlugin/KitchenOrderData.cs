/*
 * Plain data shapes with no logic, used for kitchen display exchange. They cover kitchen order
 * snapshots with their items, actions and queues, per-item state histories, the KDS configuration
 * response and terminal status requests. The types nest one another: KdsConfigResponse holds Data,
 * which holds queue types, queue groups with their queues, and terminals with their predicates.
 * The lower-case and snake-case property names stand as written, since Json.NET maps members by
 * name unless configured otherwise.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    public class KitchenOrderData
    {
        public List<KVSAction> actions { get; set; }
        public List<KitchenOrderItemData> items { get; set; }
        public int state { get; set; }
        public List<KitchenOrderAdditionalData> queues { get; set; }
        public string hash { get; set; }
        public List<DeletedItemState> deleted_items { get; set; }
        public bool deleted { get; set; }
        public bool paid { get; set; }
        /// <summary>
        /// Uses the shared OrderStatus type from the orders data namespace rather than a plain int
        /// like state.
        /// </summary>
        public OrderStatus order_state { get; set; }
        public bool clear { get; set; }
        public KitchenOrderAdditionalData queue { get; set; }
    }

    /// <summary>
    /// Pairs an order-level state history with per-item histories in item_states.
    /// </summary>
    public class KitcheOrderStateData
    {
        public List<StateHistory> states { get; set; }
        public List<ItemStateDate> item_states { get; set; }
    }

    public class DeletedItemState
    {
        public Guid id { get; set; }
        public int state { get; set; }
    }

    public class ItemStateDate
    {
        public Guid id { get; set; }
        public List<StateHistory> states { get; set; }
        public Guid productId { get; set; }
        public decimal productQty { get; set; }
        /// <summary>
        /// Typed as object, so any JSON shape is accepted here without a type check.
        /// </summary>
        public object name { get; set; }
    }

    public class KitchenOrderItemData
    {
        public Guid id { get; set; }
        public List<KVSAction> actions { get; set; }
        /// <summary>
        /// Nullable, so an item may carry no parent id at all.
        /// </summary>
        public Guid? parentItemId { get; set; }
        /// <summary>
        /// Excluded from JSON in both directions, so it never travels with the item and is only set
        /// in code.
        /// </summary>
        [JsonIgnore]
        public object item { get; set; }
        public bool deleted { get; set; }
    }

    /// <summary>
    /// Has the same three fields as MainItemsPredicate but is a separate type. A Terminal holds a
    /// list of each.
    /// </summary>
    public class AdjacentItemsPredicate
    {
        public string productionPlaceCode { get; set; }
        public string preparationStatusCode { get; set; }
        public string bumpToStatusCode { get; set; }
    }

    /// <summary>
    /// Payload of KdsConfigResponse, carrying the full queue and terminal configuration in one
    /// object.
    /// </summary>
    public class Data
    {
        public List<QueueType> queueTypes { get; set; }
        public List<QueueGroup> queueGroups { get; set; }
        public List<Terminal> terminals { get; set; }
    }

    public class MainItemsPredicate
    {
        public string productionPlaceCode { get; set; }
        public string preparationStatusCode { get; set; }
        public string bumpToStatusCode { get; set; }
    }

    public class OrdersPredicate
    {
        public List<string> showOrderTypes { get; set; }
        public List<int> showQueueCodes { get; set; }
        public List<string> showSourceCodes { get; set; }
        public List<string> showStatuses { get; set; }
        public string bumpToStatusCode { get; set; }
    }

    public class Queue
    {
        public string id { get; set; }
        public int code { get; set; }
        public string typeId { get; set; }
        public string name { get; set; }
        public bool isActive { get; set; }
        public List<string> restrictedProductionPlaces { get; set; }
    }

    /// <summary>
    /// Groups queues under a code, name, priority and list of source strings.
    /// </summary>
    public class QueueGroup
    {
        public string id { get; set; }
        public int code { get; set; }
        public string name { get; set; }
        public int priority { get; set; }
        public List<string> sources { get; set; }
        public List<Queue> queues { get; set; }
    }

    public class QueueType
    {
        public string id { get; set; }
        public int code { get; set; }
        public string name { get; set; }
        public bool useAllCookingPlaces { get; set; }
        public List<string> cookingPlaces { get; set; }
    }

    /// <summary>
    /// Besides the data payload, carries separate error, warning and form-validation flags that
    /// callers can check before reading data.
    /// </summary>
    public class KdsConfigResponse
    {
        public bool error { get; set; }
        public bool warning { get; set; }
        public Data data { get; set; }
        public bool formValidationError { get; set; }
    }

    /// <summary>
    /// Describes one display terminal: which orders it shows through ordersPredicate, which items
    /// through the two predicate lists, fallback terminals by code, and many display switches.
    /// </summary>
    public class Terminal
    {
        public string id { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string viewMode { get; set; }
        public bool isActive { get; set; }
        public bool bumpUnpaidOrders { get; set; }
        public OrdersPredicate ordersPredicate { get; set; }
        public List<MainItemsPredicate> mainItemsPredicates { get; set; }
        public bool showEmptyOrders { get; set; }
        public List<AdjacentItemsPredicate> adjacentItemsPredicates { get; set; }
        public List<string> backupTerminalCodes { get; set; }
        public int printingStatus { get; set; }
        public Guid? printingSection { get; set; }
        public List<Guid> printedDeleteItems { get; set; }
        public bool changeQueueStatus { get; set; }
        public bool showOrderSource { get; set; }
        public List<string> orderSourceToShow { get; set; }
        public bool showOrderType { get; set; }
        public bool showOrderSection { get; set; }
        public bool showOrderItemPackingType { get; set; }
        public bool showQueueCode { get; set; }
        /// <summary>
        /// printedKitchenOrders and order_ids are public fields with initializers, not properties,
        /// so they start as empty collections rather than null. Json.NET serializes public fields
        /// by default, so both still appear in JSON.
        /// </summary>
        public Dictionary<Guid, string> printedKitchenOrders = new Dictionary<Guid, string>();
        public List<Guid> order_ids = new List<Guid>();
        public bool showNonRevenuePayments { get; set; }
        public bool showCancelledOrders { get; set; }
        public bool bumpAllMultiOrders { get; set; }
        public string TerminalMode { get; set; }
        /// <summary>
        /// Each entry pairs a payment type id with a view mode string.
        /// </summary>
        public List<PaymentSettings> DisplayOrdersByPayment { get; set; }

        public bool showTagForDishesInTheCombo { get; set; }
    }

    public class PaymentSettings
    {
        public Guid PaymentTypeId { get; set; }
        public string ViewMode { get; set; }
    }

    /// <summary>
    /// Sets one terminal, named by code, active or inactive.
    /// </summary>
    public class TerminalStatusRequest
    {
        public string code { get; set; }
        public bool active { get; set; }
    }

    /// <summary>
    /// Enables and disables several terminals by code in one request, with a flag asking for a
    /// rebalance.
    /// </summary>
    public class SetBatchTerminalStatusRequest
    {
        public List<string> disableTerminals { get; set; }
        public List<string> enableTerminals { get; set; }
        public bool isRebalanceRequired { get; set; }
    }
}
