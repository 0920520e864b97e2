/*
 * Defines the plugin's data shapes: the KDS configuration held in the static Config.Instance,
 * queue and terminal descriptions with their predicates, the per-terminal actions stored on
 * orders, and the models passed to the Razor print templates. Config.Instance is read throughout
 * the balancer and replaced whole when a config is loaded. UpdateConfig patches it in place when
 * the cloud pushes one, then makes every open order rebalance. The other classes are plain
 * property holders that Json.NET reads and writes under their own property names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Brds;
using Brarovo.Front.Api.Data.Operations;
using Brarovo.Front.Api.PagedMenu.V2;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Cashiers;
using Brarovo.Front.Api.Data.Views;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FiscalPrinterSupport.V1;
using Brarovo.Front.Api.KDSBalancerPlugin.code;
using System.IO;
using System.Xml.Linq;
using IdleTimer = Brarovo.Front.Api.Helpers.IdleTimer;
using OrderPaymentItem = Brarovo.Front.Api.Data.Orders.OrderPaymentItem;
using System.Reactive.Linq;
using Brarovo.Front.Api.CloudApi.Client;
using System.Reflection;
using Brarovo.Front.Api.KDSBalancerPlugin;
using RazorEngine.Templating;
using RazorEngine.Configuration;
using RazorEngine;
using RazorEngine.Compilation.ReferenceResolver;

namespace Brarovo.Front.Api.KDSBalancerPlugin {
    class InternalProduct {

        public IProduct Product { get; set; }

        public string[] Modifiers { get; set; }

        public decimal Amount { get; set; }

        public string Name { get; set; }
    }

    class InternalModifier {

        public bool SmartGrill { get; set; } = false;

        public decimal DefaultAmount { get; set; } = 0;

        public decimal Amount { get; set; } = 0;

        public string Name { get; set; }

        public bool PrintGrillSlip { get; set; } = false;

        public object modifier { get; set; }
    }

    public class KitchenOrderAdditionalData {
        public int query_type_code { get; set; }
        public int group_code { get; set; }
        public int queue_code { get; set; }
    }

    public class OrderAdditionalData {
        public int status { get; set; }
    }

    public class Config {

        public List<QueueGroup> queueGroups { get; set; }

        public List<QueueType> queueTypes { get; set; }

        public List<Terminal> terminals { get; set; }

        /// <summary>
        /// Stays null until the first load. UpdateConfigWromWeb replaces it whole, and UpdateConfig
        /// and the terminal switches change it in place, from several threads.
        /// </summary>
        public static Config Instance { get; set; } = null;

        /// <summary>
        /// A push that arrives before any config is loaded is dropped. Otherwise queue groups and
        /// terminals are replaced while queue types stay, so local terminal switches give way to
        /// the pushed list. Every open order then has its hash emptied and its data rewritten,
        /// synchronously on the caller's thread.
        /// </summary>
        public static void UpdateConfig(KdsConfigResponse response) {

            PluginContext.Log.Info($"UpdateConfig");

            if (Instance != null) {
                Instance.queueGroups = response.data.queueGroups;
                Instance.terminals = response.data.terminals;
                KDSBalancerPlugin.ClearHashForKitchenOrders(false);
            }
        }
    }

    public static class Extensions {
        public static string GetDirectoryPath(this Assembly assembly) {
            return Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath);
        }
    }

    public class ProductionPlace {
        public List<KitchenOrderItemProcessingStatus> stages { get; set; }
        public string name { get; set; }
    }

    public class KVSQueueGroup {
        public string code { get; set; }
        public string name { get; set; }
        public int priority { get; set; }
        public List<string> sources { get; set; }
        public List<KVSQueue> queues { get; set; }
    }

    public class KVSQueue {
        public int code { get; set; }
        public int number { get; set; }
        public string name { get; set; }
        public bool isActive { get; set; }
        public List<string> restrictedProductionPlaces { get; set; }
    }

    public class KVSTerminal {
        public string code { get; set; }
        public string viewMode { get; set; }
        public bool isActive { get; set; }
        public KVSTerminalPredicate ordersPredicate { get; set; }

        public List<KVSTerminalProductioPlacePredicate> mainItemsPredicates { get; set; }
        public bool showEmptyOrders { get; set; }
        public bool changeQueueStatus { get; set; }
        public bool showOrderSource { get; set; }
        public List<string> orderSourceToShow { get; set; }
        public bool showOrderType { get; set; }
        public bool showOrderSection { get; set; }
        public bool showOrderItemPackingType { get; set; }
        public bool showQueueCode { get; set; }
        public bool showNonRevenuePayments { get; set; }

        public bool showCancelledOrders { get; set; }

        public List<string> backupTerminalCodes { get; set; }
    }

    public class KVSTerminalPredicate {
        public List<string> showOrderTypes { get; set; }
        public List<int> showQueueCodes { get; set; }
        public List<string> showSourceCodes { get; set; }
        public List<int> showStatuses { get; set; }

        public int? bumpToStatusCode { get; set; }
    }

    public class KVSTerminalProductioPlacePredicate {
        public string productionPlaceCode { get; set; }
        public int? preparationStatusCode { get; set; }
        public int? bumpToStatusCode { get; set; }
    }

    /// <summary>
    /// One pending permission for a terminal on an order or an item. Bump uses up the action that
    /// matches the bumping terminal, and an order with any action left counts as still shown there.
    /// </summary>
    public class KVSAction {
        public string terminalCode { get; set; }
        public PredicateResolution accessLevel { get; set; }
    }

    public class PredicateResolution {
        public KVSAccessLevel action { get; set; }
        /// <summary>
        /// A null target means no state change: the order keeps its state, and an item action only
        /// records the item's current status in history. A value is a state code, for example 4 for
        /// Served in GetStatusForKitchenOrder.
        /// </summary>
        public int? bumpToStatusCode { get; set; }

        public string viewMode { get; set; }
    }

    /// <summary>
    /// Model for the SpecialGrillTemplate compiled at plugin start. lineName and cashName can only
    /// be set from inside this assembly.
    /// </summary>
    public sealed class SpecGrillModel {
        public IKitchenOrder KitchenOrder { get; set; }
        public IProductTagGroup SgTag { get; set; }
        public IProductTagGroup PsgTag { get; set; }

        public String lineName { get; internal set; }
        public String cashName { get; internal set; }
        public Guid OrderItemId { get; set; }
    }

    /// <summary>
    /// Model for the PickListTemplate compiled at plugin start.
    /// </summary>
    public sealed class PickListModel {
        public IKitchenOrder KitchenOrder { get; set; }
        public IProductTagGroup SgTag { get; set; }

        public String lineName { get; set; }
    }
}
