/*
 * Runs a kitchen display balancer inside the front terminal. It watches kitchen order and base
 * order changes, hands orders to Balancer for placement, and serves bump, terminal status and
 * history requests from external callers and menu buttons. Kitchen order notifications queue order
 * ids, and a one-second timer drains them into pool tasks that call KitchenOrderChanged. That
 * method skips an order when an MD5 over the order, its stored state, the config and the base
 * order matches the stored hash, so writing an empty hash forces a new balance. Bumps read two
 * JSON entries kept in each kitchen order's external data, one under a Data key and one under a
 * States key, remove the bumping terminal's actions, append state history and write both back
 * before setting item and order statuses. The config is loaded from config.json and the cloud into
 * Config.Instance, and a thirty-second timer drops printed marks and clears orders that have been
 * shown longer than a configured timeout.
 */
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.KDSBalancerPlugin.Properties;
using Brarovo.Front.Api.KDSBalancerPlugin.RazorRunner;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.KDSBalancerPlugin {
    [PluginLicenseModuleId(21016318)]
    public class KDSBalancerPlugin : IFrontPlugin {
        /// <summary>
        /// The in-memory config, including terminal switches made since loading, is saved to
        /// config.json on shutdown and read back on the next start. The timers and the
        /// unhandled-exception handler are released first.
        /// </summary>
        public void Dispose() {
            timer?.Dispose();
            clearTimer?.Dispose();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            var config_path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "config.json");
            if (Config.Instance != null) {
                File.WriteAllText(config_path, JsonConvert.SerializeObject(Config.Instance));
            }
        }


        /// <summary>
        /// The input is UTF-8-encoded, so texts differing only in non-ASCII characters such as
        /// Cyrillic names hash differently. The output is 32 uppercase hex characters.
        /// </summary>
        public static string CreateMD5(string input) {
            using (var md5 = MD5.Create()) {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);

                var sb = new StringBuilder();
                for (var i = 0; i < hashBytes.Length; i++) {
                    sb.Append(hashBytes[i].ToString("X2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// A single client serves every cloud call in the plugin: the config fetch and the
        /// set-status calls from both ChangeTerminalStatus overloads. Because the field is static,
        /// the static overload used by batch requests can reach it.
        /// </summary>
        public static CloudApiClient cloudClient = new CloudApiClient();

        /// <summary>
        /// Global lock around the hash comparison and Balancer.Balance in KitchenOrderChanged, so
        /// only one order is balanced at a time across all tasks. CashChequePrinting also takes it,
        /// so that handler waits while a balance is running.
        /// </summary>
        public static Object lock_object = new Object();
        /// <summary>
        /// Ids of kitchen orders being handled, which the timer's tasks check before they start.
        /// Being a List, it can hold an id twice: the timer task adds it, KitchenOrderChanged adds
        /// it again, and each removes one copy in its finally block, so the mark stays until the
        /// outer task ends.
        /// </summary>
        public List<Guid> in_progress = new List<Guid>();
        /// <summary>
        /// Raw JSON of the batch status request now running, or null when none is running.
        /// SetBatchTerminalStatus compares each incoming request with it to tell a repeat from a
        /// competing request.
        /// </summary>
        public string current_batch_request;

        private HashSet<Guid> bump_in_progress = new HashSet<Guid>();
        /// <summary>
        /// Held by the Bump external operation around BumpOrder, so bumps requested from outside
        /// run one after another.
        /// </summary>
        public Object bump_lock = new Object();
        private DateTime time = DateTime.Now;
        /// <summary>
        /// Queue of changed kitchen order ids. Notifications fill it and callback drains it every
        /// second. It may hold an id many times, and the drain collapses the repeats. Every access
        /// locks the list itself.
        /// </summary>
        private List<Guid> kitchen_order_changed = new List<Guid>();
        /// <summary>
        /// Numbers BumpOrder calls in the log. The first call gets the prefix "0#" and leaves the
        /// counter at 1, so all log lines of one bump share a prefix.
        /// </summary>
        long request_counter = 0;
        /// <summary>
        /// The one-second drain timer, kept in a field so Dispose can stop it.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// The thirty-second timer that runs callback_clear, disposed in Dispose.
        /// </summary>
        private Timer clearTimer;
        /// <summary>
        /// Static map from kitchen order id to the order and its parsed balancer data. UpdateCache
        /// fills it at start from existing orders, and UpdateKitchenOrdersCache keeps it in step
        /// with notifications. Orders known only through notifications carry null data. Being
        /// concurrent, the map can be read while notification threads write to it.
        /// </summary>
        public static ConcurrentDictionary<Guid, Tuple<IKitchenOrder, KitchenOrderData>> kitchenOrdersCache =
            new ConcurrentDictionary<Guid, Tuple<IKitchenOrder, KitchenOrderData>>();


        /// <summary>
        /// The plugin runs only when enabled in settings and only on the main terminal. Both checks
        /// use PluginContext.Shutdown and then return, so a plugin that fails either one sets
        /// nothing up.
        /// </summary>
        public KDSBalancerPlugin() {
            if (!Settings.Default.is_enabled) {
                PluginContext.Shutdown("Плагин не настроен для запуска");
                return;
            }

            // The host terminal's settings decide, through IsMainTerminal, whether setup
            // continues.
            var host_operations = PluginContext.Operations.GetHostTerminalSettings();
            var pos = PluginContext.Operations.GetHostTerminalPointsOfSale();
            var first_pos = pos.FirstOrDefault();

            if (!host_operations.IsMainTerminal) {
                PluginContext.Shutdown("Плагие должен быть запущен на главной кассе");
                return;
            }

            // The Razor templates compiled further down reference the front API assembly and
            // Json.NET, named by their manifest module names. This call is made before those
            // Compile calls.
            PrintDocumentGenerator.UpdateRazorAssemblyReference(
                typeof(PluginContext).Assembly.ManifestModule.Name,
                new List<string> { typeof(JsonConvert).Assembly.ManifestModule.Name });



            // The handler is removed again in Dispose, and it only writes to the error log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Kitchen order notifications go to the queuing overload of KitchenOrderChanged. Base
            // order changes go to OrderChanged, which can rebalance at once.
            PluginContext.Notifications.KitchenOrderChanged.Subscribe(KitchenOrderChanged);
            PluginContext.Notifications.OrderChanged.Subscribe(OrderChanged);
            PluginContext.Operations.AddButtonToPluginsMenu("KitchenOrders", KitchenOrders);

            // Each external operation receives a JSON string in the first tuple item and returns a
            // JSON string. All of them are registered with the plugin's namespace as the service
            // name.
            PluginContext.Operations.RegisterExternalOperation<string, string>(
                                     "Brarovo.Front.Api.KDSBalancerPlugin", "GetTerminalStatus", GetTerminalStatus);

            PluginContext.Operations.RegisterExternalOperation<string, string>(
                         "Brarovo.Front.Api.KDSBalancerPlugin", "ChangeTerminalStatus", ChangeTerminalStatus);

            PluginContext.Operations.RegisterExternalOperation<string, string>(
                       "Brarovo.Front.Api.KDSBalancerPlugin", "Bump", Bump);

            PluginContext.Operations.RegisterExternalOperation<string, string>(
                     "Brarovo.Front.Api.KDSBalancerPlugin", "GetLastOrders", GetLastOrders);

            PluginContext.Operations.RegisterExternalOperation<string, string>(
                                   "Brarovo.Front.Api.KDSBalancerPlugin", "GetTerminals", GetTerminals);
            PluginContext.Operations.RegisterExternalOperation<string, string>(
                                                    "Brarovo.Front.Api.KDSBalancerPlugin", "SetBatchTerminalStatus", SetBatchTerminalStatus);


            PluginContext.Operations.AddButtonToPluginsMenu("KDS: изменить статус терминала", ChangeTerminal);
            PluginContext.Operations.AddButtonToPluginsMenu("KDS: сбросить все заказы", BumpAllOrders);
            PluginContext.Operations.AddButtonToPluginsMenu("KDS: сбросить заказы терминала", BumpOrdersFromTerminal);
            PluginContext.Operations.AddButtonToPluginsMenu("KDS: сбросить заказ", BumpOrder);
            PluginContext.Operations.AddButtonToPluginsMenu("KDS: история заказов", History);
            // The reload runs on a pool thread because UpdateConfigWromWeb can block on the cloud
            // connection and retries every five seconds until it gets a config.
            PluginContext.Operations.AddButtonToPluginsMenu("KDS: обновить конфигурацию",
                       delegate ((IViewManager, IReceiptPrinter) ctx) {
                           Task.Run(() => {
                               this.UpdateConfigWromWeb(true);

                           });
                       });

            PluginContext.Operations.AddButtonToPluginsMenu("KDS: текущая статус очередей", CurrenState);
            // Both print templates are read from files beside the plugin assembly, with file names
            // taken from settings, and are compiled once under fixed keys with their model types.
            // A missing file makes File.ReadAllText throw here, which ends the constructor.
            RazorRunner.RazorRunner.Compile(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, Settings.Default.PickListTemplate)), "PickListTemplate",
                typeof(PickListModel));
            RazorRunner.RazorRunner.Compile(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, Settings.Default.SpecialGrillTemplate)), "SpecialGrillTemplate",
                            typeof(SpecGrillModel));

            // The Windows service menu supplies only a view manager, so these wrappers pass null
            // as the receipt printer.
            PluginContext.Operations.AddButtonToWindowsServiceMenu("KDS: сбросить все заказы", (ctx) => { this.BumpAllOrders((ctx, null)); });
            PluginContext.Operations.AddButtonToWindowsServiceMenu("KDS: сбросить заказы терминала", (ctx) => { this.BumpOrdersFromTerminal((ctx, null)); });
            PluginContext.Operations.AddButtonToWindowsServiceMenu("KDS: сбросить заказ", (ctx) => { this.BumpOrder((ctx, null)); });
            PluginContext.Operations.AddButtonToWindowsServiceMenu("KDS: обновить конфигурацию", (ctx) => {
                Task.Run(() => {

                    this.UpdateConfigWromWeb(true);

                });
            });

            // The cache is filled synchronously, before the background tasks and timers below
            // start.
            this.UpdateCache();

            // The startup rebalance waits up to a minute for a config. The parallel
            // UpdateConfigWromWeb usually supplies one quickly from config.json. The task then
            // empties the hash of every open order so each one is balanced again.
            Task.Run(() => { return ClearHashForKitchenOrders(); });

            Task.Run(() => {
                this.UpdateConfigWromWeb(true);
            });

            // Registration with the cloud is retried every five seconds until it succeeds.
            Task.Run(() => { this.RegisterOperationInWeb(); });

            // Ticks start one second after construction and repeat every second. Timer callbacks
            // can overlap when a tick runs long, but the drain in callback takes its lock, so
            // overlapping ticks split the queue between them instead of taking the same ids.
            timer = new Timer(this.callback, null, TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(1000));


            // Auto-clear checks start thirty seconds in and repeat every thirty seconds.
            clearTimer = new Timer(this.callback_clear, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

            // CashChequePrinting only logs and returns null, after waiting for any balance that is
            // running.
            PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting);
        }

        /// <summary>
        /// Seeds kitchenOrdersCache from the orders returned by GetKitchenOrders(true). Orders
        /// whose stored data is marked clear are left out, and orders without stored data are
        /// cached with null data. Existing entries are replaced, so a second call refreshes them.
        /// </summary>
        private void UpdateCache() {

            foreach (var kitchen_order in PluginContext.Operations.GetKitchenOrders(true)) {
                // The Data key holds the balancer's JSON. A missing ExternalData dictionary or a
                // missing key gives null data instead of an exception.
                KitchenOrderData data = (kitchen_order.ExternalData?.ContainsKey("Brarovo.Front.Api.KDSBalancePlugin.Data") ?? false) ? JsonConvert.DeserializeObject<KitchenOrderData>(kitchen_order.ExternalData["Brarovo.Front.Api.KDSBalancePlugin.Data"].Value) : null;
                if (data == null || !data.clear) {
                    if (kitchenOrdersCache.ContainsKey(kitchen_order.Id)) {
                        kitchenOrdersCache[kitchen_order.Id] = new Tuple<IKitchenOrder, KitchenOrderData>(kitchen_order, data);
                    } else {
                        kitchenOrdersCache.TryAdd(kitchen_order.Id, new Tuple<IKitchenOrder, KitchenOrderData>(kitchen_order, data));
                    }
                }
            }
        }

        /// <summary>
        /// Validates a batch request and, if it passes, applies it on a pool thread, returning only
        /// the acceptance reply. The outcome arrives later as a
        /// BatchTerminalStatusChangeNotification. The checks run in order and each failing one
        /// overwrites reason, so the caller sees the last failure: a request with both lists empty
        /// gets the enable-list message. A repeat of the running request gets Success but starts
        /// nothing, and a different request sent while one is running gets Fail.
        /// </summary>
        string SetBatchTerminalStatus((string, string, int, Guid) ctx) {
            PluginContext.Log.Info("SetBatchTerminalStatus\r\n" + ctx.Item1);
            bool can_start = true;
            string reason = null;

            if (string.IsNullOrEmpty(this.current_batch_request)) {
                can_start = true;
                reason = JsonConvert.SerializeObject(new {
                    status = "Success",
                });
            }

            if (!string.IsNullOrWhiteSpace(this.current_batch_request)) {
                if (ctx.Item1 == this.current_batch_request) {
                    can_start = false;
                    reason = JsonConvert.SerializeObject(new {
                        status = "Success",
                    });
                } else {
                    can_start = false;
                    reason = JsonConvert.SerializeObject(new {
                        status = "Fail",
                        message = new {
                            ru = "Запрос на изменение статуса DT Runner находится на обработке. Ожидайте окончания выполнения запроса.",
                            en = "SetBatchTerminalStatus request has already been registered in the system.",
                        }
                    });
                }
            }

            SetBatchTerminalStatusRequest request = null;

            try {
                request = JsonConvert.DeserializeObject<SetBatchTerminalStatusRequest>(ctx.Item1);

            } catch (Exception ex) {
                can_start = false;
                reason = JsonConvert.SerializeObject(new {
                    status = "Fail",
                    message = new {
                        ru = "Ошибка десериализации запроса. ",
                        en = ex.Message,
                    }
                });
            }

            if (request?.disableTerminals == null || request.disableTerminals.Count == 0) {
                can_start = false;
                reason = JsonConvert.SerializeObject(new {
                    status = "Fail",
                    message = new {
                        ru = "Пустой/отсутствующий список терминалов для выключения"
                    }
                });
            }

            if (request?.enableTerminals == null || request.enableTerminals.Count == 0) {
                can_start = false;
                reason = JsonConvert.SerializeObject(new {
                    status = "Fail",
                    message = new {
                        ru = "Пустой/отсутствующий список терминалов для включения"
                    }
                });
            }

            // Every code in both lists must name a terminal in the loaded config, and one unknown
            // code fails the whole batch.
            var nonexisted = request?.enableTerminals != null && request.disableTerminals != null
                && request.enableTerminals.Concat(request.disableTerminals).Any(x => Config.Instance.terminals.FirstOrDefault(a => a.code == x) == null);

            if (nonexisted) {
                can_start = false;
                reason = JsonConvert.SerializeObject(new {
                    status = "Fail",
                    message = new {
                        ru = "Терминал с заданным кодом не существует"
                    }
                });
            }

            if (can_start) {
                // The busy flag is set before the task is started, so a request arriving while
                // the task starts up is already answered by the checks above.
                current_batch_request = ctx.Item1;
                Task.Run(() => {
                    // Maps each code to its status before the change, as returned by the static
                    // ChangeTerminalStatus, so the catch block can restore exactly the terminals
                    // already switched. A code listed twice, or listed in both lists, makes Add
                    // throw, which sends the batch into the restore path.
                    var old_state = new Dictionary<string, bool>();
                    try {


                        PluginContext.Log.Info("SetBatchTerminalStatus, " + ctx.Item1);
                        // Changes are applied only after a thirty-second wait, and during that
                        // time current_batch_request keeps turning away other batches.
                        Thread.Sleep(30000);
                        foreach (var enableTerminal in request.enableTerminals) {
                            old_state.Add(enableTerminal, ChangeTerminalStatus(enableTerminal, true));
                        }

                        foreach (var disableTerminal in request.disableTerminals) {
                            old_state.Add(disableTerminal, ChangeTerminalStatus(disableTerminal, false));
                        }

                        // Only orders that have an action on one of the touched terminals are
                        // rebalanced, and only when the request asks for it.
                        if (request.isRebalanceRequired) {
                            foreach (var terminal_code in request.enableTerminals.Concat(request.disableTerminals)) {
                                ClearHashForKitchenOrdersForTerminal(terminal_code);
                            }
                        }

                        PluginContext.Operations.InvokeExternalNotification("BatchTerminalStatusChangeNotification",
                                            JsonConvert.SerializeObject(new {
                                                status = "Success",
                                                message = request.enableTerminals.Select(x => new {
                                                    code = x,
                                                    newStatus = true,
                                                }).Concat(request.disableTerminals.Select(x => new {
                                                    code = x,
                                                    newStatus = false,
                                                }))
                                            }));
                    } catch (Exception ex) {
                        PluginContext.Log.Error(ex.ToString());
                        PluginContext.Log.Info("Вовзращаем как было");
                        // Only terminals switched before the failure are restored. The orders on
                        // the touched terminals are then rebalanced whether or not the request
                        // asked for it.
                        foreach (var item in old_state) {
                            ChangeTerminalStatus(item.Key, item.Value);
                        }

                        foreach (var term_code in request.enableTerminals.Concat(request.disableTerminals)) {
                            ClearHashForKitchenOrdersForTerminal(term_code);
                        }

                        PluginContext.Operations.InvokeExternalNotification("BatchTerminalStatusChangeNotification",
                                            JsonConvert.SerializeObject(new {
                                                status = "Fail",
                                                message =  new {
                                                    ru = ex.Message,
                                                    en = ex.ToString()
                                                }
                                            }));
                    } finally {
                        // The busy flag is released on success and on failure, so a new batch can
                        // start.
                        current_batch_request = null;
                    }
                });
            }


            // Every path above sets reason, so the reply is always Success or Fail JSON.
            return reason;
        }

        /// <summary>
        /// Switches one terminal without rebalancing and returns its previous isActive, which feeds
        /// the batch's rollback map. When the terminal has changeQueueStatus, every queue code in
        /// its showQueueCodes gets the same flag in whichever group holds that queue. A failing
        /// cloud call is logged, and the local change stays.
        /// </summary>
        static bool ChangeTerminalStatus(string terminal_code, bool status) {
            var terminal = Config.Instance?.terminals.FirstOrDefault(a => a.code == terminal_code);
            var old_status = terminal.isActive;
            if (terminal == null)
                return false;

            terminal.isActive = status;
            if (terminal.changeQueueStatus) {
                foreach (var queue in terminal.ordersPredicate.showQueueCodes) {
                    var curr_queue = Config.Instance.queueGroups.SelectMany(a => a.queues).FirstOrDefault(a => a.code == queue);
                    if (curr_queue != null)
                        curr_queue.isActive = status;
                }
            }

            try {
                cloudClient.CallWeb("/api/internal/kor/terminal/set-status", new { code = terminal_code, active = status });

            } catch (Exception e) {
                PluginContext.Log.Error(e.ToString());
            }

            return old_status;
        }


        /// <summary>
        /// Bumps an order, and the rest of its group too when the requesting terminal has
        /// bumpAllMultiOrders. For a child order the group is the base order plus its other
        /// children. For any other order the group is that order's children. Each group member is
        /// first checked with only_check, which changes nothing stored, and so is the requested
        /// order when the group is not empty. One failed check returns before anything is written.
        /// The group bumps then run, and the requested order is bumped last.
        /// </summary>
        void BumpOrder(Request request) {
            PluginContext.Log.Info("Start bump");
            var index = request_counter++ + "#";
            PluginContext.Log.Info(index + ": " + JsonConvert.SerializeObject(request));
            var timer = new Stopwatch();
            timer.Start();
            try {
                PluginContext.Log.Info($"{index}: ***********Main Bump start {request.orderId}, {request.terminal}");
                WaitUntilConfig();
                // A terminal code missing from the config gives null here, and the order is then
                // bumped alone, without its group.
                var terminal = Config.Instance.terminals.FirstOrDefault(a => a.code == request.terminal);


                var multi_orders = new List<Action>();

                // A null terminal or a false flag skips grouping and leaves multi_orders empty.
                if (terminal?.bumpAllMultiOrders == true) {
                    IKitchenOrder current = PluginContext.Operations.GetKitchenOrderById(request.orderId);

                    // A non-null group id marks the order as a child, and its value is the group's
                    // base order.
                    if (current.GroupKitchenOrderId != null) {
                        PluginContext.Log.Info($"{index}: bumpAllMultiOrders group order: {current.GroupKitchenOrderId.Value}");
                        var base_order = current.GroupKitchenOrderId.Value;
                        var bump_result = JsonConvert.DeserializeObject<Response>(this.Bump(new Request { orderId = base_order, terminal = request.terminal }, true, index));
                        if (bump_result.error) {
                            return;
                        }

                        // The real bump is deferred as a closure and runs only after every check
                        // has passed.
                        multi_orders.Add(() => {
                            Bump(new Request { orderId = base_order, terminal = request.terminal }, index: index);
                        });

                        foreach (var id in GetChildOrders(base_order)) {
                            // The requested order is left out here because it is bumped last on
                            // its own.
                            if (id != request.orderId) {
                                PluginContext.Log.Info($"{index}: bumpAllMultiOrders children: {id}");
                                var bump_result1 = JsonConvert.DeserializeObject<Response>(this.Bump(new Request() { orderId = id, terminal = request.terminal }, true, index));
                                if (bump_result1.error) {
                                    return;
                                }

                                // In C# each foreach iteration has its own id variable, so every
                                // closure bumps its own child.
                                multi_orders.Add(() => {
                                    var bump_result2 = this.Bump(new Request() { orderId = id, terminal = request.terminal }, index: index);
                                });
                            }
                        }
                    } else {
                        foreach (var id in GetChildOrders(current.Id)) {
                            if (id != request.orderId) {
                                PluginContext.Log.Info($"{index}: bumpAllMultiOrders children: {id}");
                                var bump_result1 = JsonConvert.DeserializeObject<Response>(this.Bump(new Request() { orderId = id, terminal = request.terminal }, true, index));
                                if (bump_result1.error) {
                                    return;
                                }

                                multi_orders.Add(() => {
                                    var bump_result2 = this.Bump(new Request() { orderId = id, terminal = request.terminal }, index: index);
                                });
                            }

                        }
                    }
                }
                // With no group work the requested order is not checked first, and the result of
                // the bump below is discarded.
                if (multi_orders.Count > 0) {
                    var bump_result = JsonConvert.DeserializeObject<Response>(this.Bump(request, true, index));
                    if (bump_result.error) {
                        return;
                    }
                }
                
                // The results of the deferred bumps are not read, and a bump that fails here
                // leaves the earlier ones in place.
                foreach (var action in multi_orders) {
                    PluginContext.Log.Info($"{index}: Bump multi order");
                    action();
                }

                this.Bump(request, index: index);


                

            } finally {
                PluginContext.Log.Info($"{index}:*********** Bump main end {timer.Elapsed} ({request.orderId},{request.terminal})");
                

                // The pause happens before the caller releases bump_lock, which spaces consecutive
                // external bumps at least 100 ms apart.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Holds lock_object only while it logs, so the handler waits until a running balance
        /// finishes. The null return is all it gives back.
        /// </summary>
        private ShortenedChequeExtensions CashChequePrinting(Guid orderId) {
            lock (lock_object) {
                PluginContext.Log.Info("CashChequePrinting " + orderId);
                return null;
            }
        }

        /// <summary>
        /// Writes to a text file and opens, through ShowText, the JSON of each kitchen order whose
        /// stored data parses, is not deleted by either flag, and still has an item that is not
        /// deleted and is idle. Orders whose data fails to parse drop out silently. Reference loops
        /// in the order objects are skipped during serialization.
        /// </summary>
        void CurrenState((IViewManager, IReceiptPrinter) context) {

            var orders = PluginContext.Operations.GetKitchenOrders()
                .Select(a => (order: a, data: PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(a, "Brarovo.Front.Api.KDSBalancePlugin.Data")))
                .Where(ctx => ctx.data != null)

                .Select(ctx => {
                    try {
                        return (order: ctx.order, data: JsonConvert.DeserializeObject<KitchenOrderData>(ctx.data));
                    } catch {
                        return (order: ctx.order, data: (KitchenOrderData)null);
                    }
                })
                .Where(a => a.data != null && a.data.order_state != OrderStatus.Deleted && !a.data.deleted)
                .Where(a => a.data != null)
                .Where(a => a.order.Items.Any(x => !x.Deleted && x.ProcessingStatus == KitchenOrderItemProcessingStatus.Idle)) ;

            ShowText(JsonConvert.SerializeObject(orders, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
        }

        void History((IViewManager, IReceiptPrinter) ctx) {

            // The entered text is sent as the terminal code. The request carries no count, so the
            // 20 latest orders bumped from that terminal are shown.
            var terminal = ctx.Item1.ShowKeyboard("Enter terminal", "");

            var res = this.GetLastOrders((JsonConvert.SerializeObject(new { terminal = terminal }), (string)null, 0, Guid.Empty));

            ctx.Item1.ShowOkPopup("-", res);
        }

        /// <summary>
        /// Serves one order, picked by number from the open kitchen orders, without going through
        /// the balancer's actions. The order gets state 4 and no actions, each unserved item and
        /// separate modifier is set to Served, and deleted ones are marked with state 6 in
        /// deleted_items. Item actions are dropped, the hash is emptied and the data is written
        /// back through Balancer.NotifyKvs. The first order with that number is taken, and an
        /// unknown number does nothing.
        /// </summary>
        void BumpOrder((IViewManager, IReceiptPrinter) ctx) {
            PluginContext.Log.Info("BumpOrder");
            var orders = PluginContext.Operations.GetKitchenOrders();

            var order_number = ctx.Item1.ShowInputDialog("Enter order", InputDialogTypes.Number, null) as NumberInputDialogResult;
            PluginContext.Log.Info("Order number: " + order_number);
            if (order_number != null) {
                var order = orders.FirstOrDefault(a => a.Number == order_number.Number);
                if (order == null)
                    return;

                try {
                    KitchenOrderData data = Balancer.GetKitchenOrderData(order.Id);
                    if (data != null) {
                        // State 4 maps to Served in GetStatusForKitchenOrder.
                        data.state = 4;
                        data.actions = new List<KVSAction>();

                        foreach (var item in order.Items) {
                            if (item.ProcessingStatus != KitchenOrderItemProcessingStatus.Served) {
                                if (item.Deleted) {
                                    // Deleted items are not sent to the host. Their mark is kept
                                    // in deleted_items, and an existing entry is updated instead
                                    // of a second one being added.
                                    var deleted_state = data.deleted_items.FirstOrDefault(a => a.id == item.Id);
                                    if (deleted_state != null) {
                                        deleted_state.state = 6;
                                    } else {
                                        data.deleted_items.Add(new DeletedItemState { state = 6, id = item.Id });
                                    }
                                } else {
                                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                        PluginContext.Operations.GetKitchenOrderById(order.Id),
                                        new List<IKitchenOrderCookingItem> { item },
                                        new List<IKitchenOrderModifierItem>(),
                                        KitchenOrderItemProcessingStatus.Served);
                                }
                            }

                            // Only product items carry modifiers; any other item type has none.
                            foreach (var mod in (item as IKitchenOrderProductItem)?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>()) {
                                // Modifiers without IsSeparate are left untouched.
                                if (mod.IsSeparate && mod.ProcessingStatus != KitchenOrderItemProcessingStatus.Served) {
                                    if (mod.Deleted) {
                                        var deleted_state = data.deleted_items.FirstOrDefault(a => a.id == mod.Id);
                                        if (deleted_state != null) {
                                            deleted_state.state = 6;
                                        } else {
                                            data.deleted_items.Add(new DeletedItemState { state = 6, id = mod.Id });
                                        }
                                    } else {
                                        PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                            PluginContext.Operations.GetKitchenOrderById(order.Id),
                                            new List<IKitchenOrderCookingItem> { },
                                            new List<IKitchenOrderModifierItem> { mod },
                                            KitchenOrderItemProcessingStatus.Served);
                                    }
                                }
                            }
                        }

                        // Items are rebuilt with empty action lists and their other fields kept,
                        // so no terminal keeps an action on any item.
                        data.items = data.items.Select(a => new KitchenOrderItemData {
                            actions = new List<KVSAction>(),
                            deleted = a.deleted,
                            id = a.id,
                            item = a.item,
                            parentItemId = a.parentItemId
                        }).ToList();

                        // An empty hash never equals a computed MD5, so the next
                        // KitchenOrderChanged balances this order instead of skipping it.
                        data.hash = "";
                        Balancer.NotifyKvs(PluginContext.Operations.GetKitchenOrderById(order.Id),
                           new ExternalDataItem(JsonConvert.SerializeObject(data), true),
                           data);
                    }
                } catch (Exception ex) {
                    PluginContext.Log.Error(ex.ToString());

                }
            }
        }

        /// <summary>
        /// Maps a stored order state to a kitchen order status: 0, 1 and any unknown code give
        /// Idle, 2 gives Processing4, 3 gives Processed and 4 gives Served. A bump to code 3
        /// therefore marks the order Processed. Every branch returns a value, so null never comes
        /// back.
        /// </summary>
        public static KitchenOrderProcessingStatus? GetStatusForKitchenOrder(int state) {
            switch (state) {
                case 0: return KitchenOrderProcessingStatus.Idle;
                case 1: return KitchenOrderProcessingStatus.Idle;
                case 2: return KitchenOrderProcessingStatus.Processing4;
                case 3: return KitchenOrderProcessingStatus.Processed;
                case 4: return KitchenOrderProcessingStatus.Served;
                default: return KitchenOrderProcessingStatus.Idle;

            }
        }

        /// <summary>
        /// Bumps, from one chosen terminal, every open order that still has an order-level or
        /// item-level action for it. The chooser list is built from the terminals in config order,
        /// so the chosen index points back into that same list, and -1 means nothing was chosen.
        /// Each order is bumped on the calling thread without bump_lock, and a failing order is
        /// logged and skipped.
        /// </summary>
        void BumpOrdersFromTerminal((IViewManager, IReceiptPrinter) ctx) {
            PluginContext.Log.Info("BumpOrdersFromTerminal");
            // Blocks with no timeout until the cloud connection is signalled.
            CloudApiConnectionStatus.Connected.WaitOne();
            if (Config.Instance?.terminals == null) {
                ctx.Item1.ShowErrorPopup("Плагин еще не получил конфигурацию. Дальнешяя работа невозможна.  Попробуйте позже");
                return;
            }

            var terminals_codes = Config.Instance.terminals.Select(a => a.code + ":" + a.name).ToList();

            var index = ctx.Item1.ShowChooserPopup("Выберите терминал", terminals_codes, -1, ButtonWidth.Normal);
            if (index == -1) {
                return;
            }

            var trm = Config.Instance.terminals[index].code;
            if (string.IsNullOrEmpty(trm)) {
                return;
            }

            PluginContext.Log.Info("Terminal: " + trm);

            foreach (var order in PluginContext.Operations.GetKitchenOrders()) {
                try {
                    KitchenOrderData data = Balancer.GetKitchenOrderData(order.Id);
                    if (data != null) {
                        if (data.actions.Any(a => a.terminalCode == trm) ||
                            data.items.Any(x => x.actions.Any(y => y.terminalCode == trm))) {
                            this.Bump(new Request { terminal = trm, orderId = order.Id });
                        }
                    }
                } catch (Exception e) {
                    PluginContext.Log.Error(e.ToString());
                    continue;
                }
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            PluginContext.Log.Error(e.ToString());
        }

        private void callback(object state) {

            try {
                // The changed-order queue is snapshotted and de-duplicated first. Then the
                // snapshot ids are removed, so ids added during this tick stay for the next one.
                // For example, three notifications for order A and one for B become two tasks, not
                // four. Both steps run under the queue's lock, as notifications add to it on other
                // threads.
                IEnumerable<Guid> handle_orders;
                lock (kitchen_order_changed) {
                    // Distinct is deferred over the ToList snapshot, so enumerating handle_orders
                    // again in RemoveAll and in the loop gives the same ids.
                    handle_orders = this.kitchen_order_changed.ToList().Distinct();
                    kitchen_order_changed.RemoveAll(a => handle_orders.Contains(a));
                }
                foreach (var orderId in handle_orders) {
                    // Each id gets its own pool task, so a slow order does not hold up the others.
                    // The foreach variable is new for each iteration, so each task sees its own
                    // id.
                    Task.Run(() => {
                        // If the order is already being handled, the event is dropped rather than
                        // requeued. The running handler reads the order again through
                        // GetKitchenOrderData, and a later event will queue it again. The check
                        // and the mark are made under one lock, so two tasks cannot both pass.
                        lock (in_progress) {
                            if (in_progress.Contains(orderId)) {
                                return;
                            }
                            in_progress.Add(orderId);
                        }

                        try {
                            PluginContext.Log.Info("TryGetKitchenOrderById " + orderId);
                            // The order may have been removed by the time the tick runs, so the
                            // Try lookup is used.
                            var new_order = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                            if (new_order != null) {
                                KitchenOrderChanged(new_order);
                            } else {
                                PluginContext.Log.Info("Kitchen order is null");
                            }

                        } catch (Exception ex) {
                            PluginContext.Log.Error(ex.ToString());
                        } finally {
                            lock (in_progress) {
                                in_progress.Remove(orderId);
                            }
                        }

                    });
                }


            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Every thirty seconds, for each order that carries a DATE_SHOWN entry, it drops the
        /// order's printed marks when its data is marked clear or is in state 4. When DATE_SHOWN
        /// parses and the order still has actions, it drops the marks as well, and clears the order
        /// once it has been shown longer than clearTimeout seconds. With clearTimeout 600, an order
        /// shown 601 seconds ago is bumped with clear set. An order whose Data entry is missing or
        /// does not parse throws, and it is logged and skipped.
        /// </summary>
        private void callback_clear(object state) {

            try {
                WaitUntilConfig();
                foreach (var order in PluginContext.Operations.GetKitchenOrders(true)) {
                    if (order.ExternalData != null && order.ExternalData.ContainsKey("DATE_SHOWN")) {
                        try {

                            var date_shown = order.ExternalData["DATE_SHOWN"];
                            var Data = JsonConvert.DeserializeObject<KitchenOrderData>(order.ExternalData["Brarovo.Front.Api.KDSBalancePlugin.Data"].Value);
                            if (Data.clear) {
                                ClearHashFromTerminalForOrder(order.Id);
                            }

                            if (Data.state == 4) {
                                ClearHashFromTerminalForOrder(order.Id);
                            }

                            if (!string.IsNullOrEmpty(date_shown?.Value) && DateTime.TryParse(date_shown.Value, out DateTime dateShown)) {
                                // Orders already cleared, or with no action left on any terminal,
                                // are not timed.
                                if (!Data.clear && (Data.actions.Count > 0 || Data.items.Any(x => x.actions.Count > 0))) {

                                    ClearHashFromTerminalForOrder(order.Id);
                                    PluginContext.Log.Info("DateShown: " + dateShown);
                                    PluginContext.Log.Info("ClearTimeout: " + Settings.Default.clearTimeout);
                                    PluginContext.Log.Info("Diff: " + order.Number + " - " + DateTime.Now.Subtract(dateShown).TotalSeconds);
                                    if (DateTime.Now.Subtract(dateShown).TotalSeconds > Settings.Default.clearTimeout) {
                                        // A clear bump names no terminal. Bump marks the data
                                        // clear, drops every action and writes the data back.
                                        var bump = this.Bump(new Request { orderId = order.Id, clear = true });
                                    }
                                }
                            }
                        } catch (Exception ex) {
                            PluginContext.Log.Error(ex.ToString());
                        }

                    }
                }

            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Lists every configured terminal with its code, name and active flag. In this class's
        /// replies status false comes with a normal result, and status true with a message marks an
        /// unknown terminal code.
        /// </summary>
        private string GetTerminals((string, string, int, Guid) ctx) {
            return JsonConvert.SerializeObject(new {
                status = false,
                terminals = Config.Instance.terminals.Select(a => new { a.code, a.name, a.isActive })
            });
        }

        /// <summary>
        /// Overwrites test.txt in the plugin's data directory and opens it with the program the
        /// shell associates with that file type.
        /// </summary>
        public void ShowText(string text) {

            File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "test.txt"), text);
            Process.Start(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "test.txt"));
        }


        /// <summary>
        /// Lists the orders a terminal has bumped, newest first, using each order's States entry.
        /// An order qualifies when the terminal appears in its order-level history or in any
        /// item-level history. Its date is the terminal's first order-level entry or, if there is
        /// none, its first item-level entry. Entries are appended as they happen, so this is the
        /// earliest one. The reply holds at most count orders, or 20 when count is absent, each
        /// with the items whose history names the terminal.
        /// </summary>
        private string GetLastOrders((string, string, int, Guid) ctx) {
            PluginContext.Log.Info("*********** GetLastOrders");
            PluginContext.Log.Info(ctx.Item1);
            try {


                var data = JsonConvert.DeserializeObject<Request>(ctx.Item1);
                var terminal = data.terminal;

                var orders = PluginContext.Operations.GetKitchenOrders()
                        .Select(a => {
                            // Orders without a States entry get null data and are filtered out.
                            var state_json = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(a, "Brarovo.Front.Api.KDSBalancePlugin.States");
                            KitcheOrderStateData state_data = state_json == null ? null : JsonConvert.DeserializeObject<KitcheOrderStateData>(state_json);
                            return new { order = a, data = state_data };
                        })
                        .Where(a => a.data != null && (a.data.states.Any(x => x.terminal == terminal) || a.data.item_states.Any(x => x.states.Any(y => y.terminal == terminal))))

                        .Select(a => {
                            var current_order = a.order;
                            var current_state = a.data.states.FirstOrDefault(x => x.terminal == terminal);
                            if (current_state == null)
                                current_state = a.data.item_states.SelectMany(x => x.states).FirstOrDefault(x => x.terminal == terminal);
                            return new { order = current_order, state = current_state, states = a.data.item_states.Where(x => x.states.Any(y => y.terminal == terminal)) };
                        }).OrderByDescending(a => a.state.changed).Take(data.count ?? 20);

                var ret = JsonConvert.SerializeObject(new {
                    status = false,
                    orders = orders.Select(a => new {
                        orderId = a.order.Id,
                        orderNumer = a.order.Number,
                        bumpDate = a.state.changed,
                        items = a.states.Select(x => new { id = x.id, productId = x.productId, name = x.name }),
                        state = a.state
                    })
                });

                PluginContext.Log.Info(ret);
                return ret;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
                return JsonConvert.SerializeObject(new Response { error = true, message = ex.Message });
            }
        }

        /// <summary>
        /// Parses the request on the caller's thread and returns status false at once, while the
        /// bump itself runs on a pool thread under bump_lock. After the lock is released the order
        /// is read again and passed to KitchenOrderChanged, so it is rebalanced right away instead
        /// of on the next timer tick. Malformed JSON throws before the task starts.
        /// </summary>
        string Bump((string, string, int, Guid) ctx) {
            PluginContext.Log.Info("BUMP: " + ctx.Item1);
            Request request = JsonConvert.DeserializeObject<Request>(ctx.Item1);
            Task.Run(() => {
                PluginContext.Log.Info("Try to enter bump lock");
                lock (bump_lock) {
                    this.BumpOrder(request);
                }

                IKitchenOrder order = PluginContext.Operations.GetKitchenOrderById(request.orderId);
                KitchenOrderChanged(order);
            });

            return JsonConvert.SerializeObject(new { status = false });
        }

        /// <summary>
        /// Ids of the open kitchen orders whose group id is base_order, that is, the base order's
        /// children.
        /// </summary>
        private List<Guid> GetChildOrders(Guid base_order) {
            return PluginContext.Operations.GetKitchenOrders().Where(a => a.GroupKitchenOrderId.HasValue && a.GroupKitchenOrderId.Value == base_order).Select(a => a.Id).ToList();
        }

        /// <summary>
        /// Applies one terminal's bump to an order. It reads the Data and States entries and
        /// removes the terminal's order-level and item-level actions. It moves states where the
        /// actions carry bumpToStatusCode, writes both entries back, sends item statuses grouped by
        /// target, and sets the order status from Data.state. With only_check all changes stay on
        /// local copies and the method returns before the first write. Any exception is logged and
        /// returned as an error Response with its message.
        /// </summary>
        public string Bump(Request request, bool only_check = false, string index = "") {               

            try {
                PluginContext.Log.Info($"{index}:Bump order {request.orderId} from terminal {request.terminal}");
                var data = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(request.orderId, "Brarovo.Front.Api.KDSBalancePlugin.Data");
                PluginContext.Log.Info("Data: " + data);
                KitchenOrderData Data = JsonConvert.DeserializeObject<KitchenOrderData>(data);

                var state_data = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(request.orderId, "Brarovo.Front.Api.KDSBalancePlugin.States");
                PluginContext.Log.Info("StateData: " + state_data);
                KitcheOrderStateData StateData = JsonConvert.DeserializeObject<KitcheOrderStateData>(state_data);

                IKitchenOrder o = PluginContext.Operations.GetKitchenOrderById(request.orderId);
                PluginContext.Log.Info($"{index}:Order number: {o.Number}");

                // Only the first order-level action for the terminal is used.
                var action = Data.actions.FirstOrDefault(a => a.terminalCode == request.terminal);
                // A clear request drops every action on the order and its items and marks the data
                // clear. It writes only the Data entry, leaves States and item statuses as they
                // are, and sets the order status from the unchanged state.
                if (request.clear) {
                    Data.clear = true;
                    Data.actions.Clear();
                    Data.items.ForEach(a => a.actions.Clear());
                    if (only_check) {
                        PluginContext.Log.Info($"{index}:Order number: {o.Number}. Заказ можно бампить");
                        return JsonConvert.SerializeObject(new Response { error = false, message = "Все ОК" });
                    }

                    PluginContext.Log.Info(index+":AddOrUpdateKitchenOrderExternalData\r\n" + JsonConvert.SerializeObject(Data));
                    PluginContext.Operations.AddOrUpdateKitchenOrderExternalData(
                        request.orderId,
                        "Brarovo.Front.Api.KDSBalancePlugin.Data",
                        new ExternalDataItem(JsonConvert.SerializeObject(Data), true));

                    PluginContext.Operations.SetKitchenOrderProcessingStatus(request.orderId, GetStatusForKitchenOrder(Data.state));

                    return JsonConvert.SerializeObject(new Response { error = false});
                }

                bool can_bump = false;

                bool history = false;

                // A terminal found in the order's history may bump again even without a pending
                // action. A history hit also skips the CheckPrinting call, so the order is not
                // printed again.
                if (
                    StateData.states.Any(a => a.terminal == request.terminal)
                    || StateData.item_states.Any(a => a.states.Any(x => x.terminal == request.terminal)))
                {
                    PluginContext.Log.Info($"{index}:Found bump in history");
                    can_bump = true;
                    history = true;
                }

                if (action != null) {
                    // Without bumpToStatusCode the order action is only removed, and the order
                    // keeps its state.
                    if (action.accessLevel.bumpToStatusCode != null) {
                        can_bump = true;
                        Data.state = action.accessLevel.bumpToStatusCode.Value;
                        var last_state = StateData.states?.LastOrDefault()?.state;
                        if (last_state == null)
                            StateData.states = new List<StateHistory>();

                        // History gains an entry only when the state moves. With the last entry at
                        // 3, a bump to 3 adds nothing, and a bump to 4 appends (4, now, terminal).
                        if (last_state != Data.state) {
                            StateData.states.Add(new StateHistory { state = Data.state, changed = DateTime.Now, terminal = request.terminal });
                        }
                    }

                    // The action is used up, so a later bump from the same terminal passes only
                    // through the history check.
                    Data.actions.Remove(action);
                }

                PluginContext.Operations.CreateEditSession();
                // Items and modifiers are grouped by target status so that each status needs one
                // host call. Two items going to 3 and a modifier going to 4 give two calls.
                var items = new Dictionary<int, (List<IKitchenOrderCookingItem>, List<IKitchenOrderModifierItem>)>();
                foreach (var item in Data.items) {
                    var itemAction = item.actions.FirstOrDefault(a => a.terminalCode == request.terminal);
                    if (itemAction != null) {
                        if (itemAction.accessLevel.bumpToStatusCode != null) {
                            can_bump = true;
                            ChangeItemStatus(request.orderId, item.id, itemAction.accessLevel.bumpToStatusCode.Value, request.terminal, Data, StateData, o, ref items);
                        } else {
                            // An item action without a target records the item's current status in
                            // history, with -1 as the marker, and on its own does not allow the
                            // bump.
                            ChangeItemStatus(request.orderId, item.id, -1, request.terminal, Data, StateData, o, ref items, only_state: true);
                        }

                        item.actions.Remove(itemAction);
                    }
                }

                // This is reached when the terminal has no history on the order and no action
                // carried a target status. Nothing has been written at this point.
                if (!can_bump) {
                    PluginContext.Log.Info($"{index}:Order number: {o.Number}. Нет действия для бампа");
                    return JsonConvert.SerializeObject(new Response { error = true, message = "Нет действия для бампа" });
                }

                if (only_check) {
                    PluginContext.Log.Info($"{index}:Order number: {o.Number}. Заказ можно бампить");
                    return JsonConvert.SerializeObject(new Response { error = false, message = "Все ОК" });
                }
                PluginContext.Log.Info($"{index}:AddOrUpdateKitchenOrderExternalData\r\n" + JsonConvert.SerializeObject(Data));
                PluginContext.Operations.AddOrUpdateKitchenOrderExternalData(
                        request.orderId,
                        "Brarovo.Front.Api.KDSBalancePlugin.Data",
                        new ExternalDataItem(JsonConvert.SerializeObject(Data), true));

                PluginContext.Log.Info($"{index}:###STATE#### AddOrUpdateKitchenOrderExternalData\r\n" + JsonConvert.SerializeObject(StateData));
                PluginContext.Operations.AddOrUpdateKitchenOrderExternalData(
                        request.orderId,
                        "Brarovo.Front.Api.KDSBalancePlugin.States",
                        new ExternalDataItem(JsonConvert.SerializeObject(StateData), true));


                // Keys are stored state codes cast to KitchenOrderItemProcessingStatus, so item
                // targets must use that enum's numeric values. Empty groups are skipped.
                foreach (var key in items.Keys) {
                    if (items[key].Item1.Count > 0 || items[key].Item2.Count > 0) {
                        PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                            request.orderId,
                            items[key].Item1,
                            items[key].Item2,
                            (KitchenOrderItemProcessingStatus)key);
                        PluginContext.Log.Info($"{index}:Set state: " + key);
                    }
                }

                // When only items moved, Data.state is unchanged and the order status is set again
                // to its current mapping.
                PluginContext.Operations.SetKitchenOrderProcessingStatus(request.orderId, GetStatusForKitchenOrder(Data.state));

                // Printing runs on its own task, so the bump returns without waiting for it.
                Task.Run(() => {
                    if (!history)
                        this.CheckPrinting(request);
                });

                return JsonConvert.SerializeObject(new Response { error = false});
            } catch (Exception e) {
                PluginContext.Log.Error(e.ToString());
                return JsonConvert.SerializeObject(new Response { error = true, message = e.Message });
            } finally {
                
                PluginContext.Log.Info("*********** Bump end");
            }
        }

        /// <summary>
        /// Records one item's move for Bump without calling the host. itemId is looked up both as
        /// an order item and as a modifier of any product item, and each match is handled. A
        /// deleted match gets its state in deleted_items, and a live match joins items under its
        /// target status; only_state skips both. History gains an entry when the state or the
        /// terminal differs from the last entry, and a state of -1 is replaced by the match's
        /// current status. Every match empties data.hash so the order is balanced again.
        /// </summary>
        private static void ChangeItemStatus(Guid orderId, Guid itemId, int state, string terminal, KitchenOrderData data, KitcheOrderStateData statedata, IKitchenOrder kitchen_order, ref Dictionary<int, (List<IKitchenOrderCookingItem>, List<IKitchenOrderModifierItem>)> items, bool only_state = false) {
            PluginContext.Log.InfoFormat("Change item status {0} item: {1} state: {2} terminal {3}", orderId, itemId, state, terminal);

            var item = kitchen_order.Items.FirstOrDefault(a => a.Id == itemId);
            // Non-product items carry no modifiers and give an empty sequence.
            var moditem = kitchen_order.Items.SelectMany(a => (a as IKitchenOrderProductItem)?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>()).FirstOrDefault(a => a.Id == itemId);

            if (item != null) {
                if (state == -1) {
                    state = (int)item.ProcessingStatus;
                }


                PluginContext.Log.Info("Item: " + (item as IKitchenOrderProductItem)?.Product?.Name + ", deleted: " + item.Deleted);
                if (!(item is IKitchenOrderProductItem)) {
                    PluginContext.Log.Info("Item is not IOrderProductItem: " + JsonConvert.SerializeObject(item, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                }

                if (item.Deleted) {
                    if (!only_state) {
                        if (data.deleted_items == null)
                            data.deleted_items = new List<DeletedItemState>();
                        // Any earlier entry is removed first, so deleted_items holds one entry per
                        // id.
                        data.deleted_items.RemoveAll(a => a.id == item.Id);
                        data.deleted_items.Add(new DeletedItemState { id = item.Id, state = state });
                    }
                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            name = (item as IKitchenOrderProductItem)?.Product.Name,
                            productId = (item as IKitchenOrderProductItem)?.Product.Id ?? Guid.Empty,
                            productQty = (item as IKitchenOrderProductItem)?.Amount ?? 0,
                            states = new List<StateHistory>()
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }
                    // With a last entry of (3, T1), a new (3, T1) is skipped, while (3, T2) or (4,
                    // T1) is appended.
                    if (state_data.states.LastOrDefault()?.state != state
                        || state_data.states.LastOrDefault()?.terminal != terminal
                        ) {
                        state_data.states.Add(new StateHistory { changed = DateTime.Now, state = state, terminal = terminal });
                    }



                    data.hash = "";
                } else {
                    if (statedata.item_states == null)
                        statedata.item_states = new List<ItemStateDate>();

                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            states = new List<StateHistory>(),
                            name = (item as IKitchenOrderProductItem)?.Product.Name,
                            productId = (item as IKitchenOrderProductItem)?.Product.Id ?? Guid.Empty,
                            productQty = (item as IKitchenOrderProductItem)?.Amount ?? 0
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }

                    if (state_data.states.LastOrDefault()?.state != state
                        || state_data.states.LastOrDefault()?.terminal != terminal
                        ) {
                        state_data.states.Add(new StateHistory { changed = DateTime.Now, state = state, terminal = terminal });
                    }
                    if (!only_state) {
                        // Each target status has one list pair, and the first item for a status
                        // creates it.
                        if (items.ContainsKey(state)) {
                            items[state].Item1.Add(item);
                        } else {
                            items.Add(state, (new List<IKitchenOrderCookingItem> { item }, new List<IKitchenOrderModifierItem>()));
                        }
                    }
                    data.hash = "";
                }
            }

            // Modifier matches fill the second list of the pair. Their history entries take the
            // modifier's product name and id and its amount.
            if (moditem != null) {
                if (state == -1) {
                    state = (int)moditem.ProcessingStatus;
                }

                PluginContext.Log.Info("Moditem: " + moditem?.Product?.Name + ", deleted: " + moditem.Deleted);
                if (moditem.Deleted) {
                    if (!only_state) {
                        if (data.deleted_items == null)
                            data.deleted_items = new List<DeletedItemState>();
                        data.deleted_items.RemoveAll(a => a.id == moditem.Id);
                        data.deleted_items.Add(new DeletedItemState { id = moditem.Id, state = state });
                    }

                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            name = moditem.Product.Name,
                            productId = moditem.Product.Id,
                            states = new List<StateHistory>(),
                            productQty = moditem.Amount
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }

                    if (state_data.states.LastOrDefault()?.state != state
                      || state_data.states.LastOrDefault()?.terminal != terminal) {
                        state_data.states.Add(new StateHistory { changed = DateTime.Now, state = state, terminal = terminal });
                    }


                    data.hash = "";
                } else {
                    if (statedata.item_states == null)
                        statedata.item_states = new List<ItemStateDate>();

                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            name = moditem.Product.Name,
                            productId = moditem.Product.Id,
                            states = new List<StateHistory>(),
                            productQty = moditem.Amount
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }

                    if (state_data.states.LastOrDefault()?.state != state
                        || state_data.states.LastOrDefault()?.terminal != terminal) {
                        state_data.states.Add(new StateHistory { changed = DateTime.Now, state = state, terminal = terminal });
                    }
                    if (!only_state) {
                        if (items.ContainsKey(state)) {
                            items[state].Item2.Add(moditem);
                        } else {
                            items.Add(state, (new List<IKitchenOrderCookingItem> { }, new List<IKitchenOrderModifierItem> { moditem }));
                        }
                    }


                    data.hash = "";
                }
            }
        }

        /// <summary>
        /// Does the same bookkeeping as the overload above, with three differences. Each live item
        /// or modifier is sent to the host at once instead of being batched. The order is fetched
        /// again for the modifier lookup and for the host call. A history entry is added only when
        /// the state differs from the last one, whatever the terminal.
        /// </summary>
        private static void ChangeItemStatus(Guid orderId, Guid itemId, int state, string terminal, KitchenOrderData data, KitcheOrderStateData statedata, IKitchenOrder kitchen_order) {
            PluginContext.Log.InfoFormat("Change item status (old) {0} item: {1} state: {2} terminal {3}", orderId, itemId, state, terminal);

            var item = kitchen_order.Items.FirstOrDefault(a => a.Id == itemId);
            var moditem = PluginContext.Operations.GetKitchenOrderById(orderId).Items.SelectMany(a => (a as IKitchenOrderProductItem)?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>()).FirstOrDefault(a => a.Id == itemId);

            if (item != null) {
                PluginContext.Log.Info("Item: " + (item as IOrderProductItem)?.Product?.Name + ", deleted: " + item.Deleted);
                if (item.Deleted) {
                    if (data.deleted_items == null)
                        data.deleted_items = new List<DeletedItemState>();
                    data.deleted_items.RemoveAll(a => a.id == item.Id);
                    data.deleted_items.Add(new DeletedItemState { id = item.Id, state = state });

                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            name = (item as IKitchenOrderProductItem)?.Product.Name,
                            productId = (item as IKitchenOrderProductItem)?.Product.Id ?? Guid.Empty,
                            productQty = (item as IKitchenOrderProductItem)?.Amount ?? 0,
                            states = new List<StateHistory>()
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }

                    if (state_data.states.LastOrDefault()?.state != state) {
                        state_data.states.Add(new StateHistory { changed = DateTime.Now, state = state, terminal = terminal });
                    }
                    data.hash = "";
                } else {
                    if (statedata.item_states == null)
                        statedata.item_states = new List<ItemStateDate>();

                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            states = new List<StateHistory>(),
                            name = (item as IKitchenOrderProductItem)?.Product.Name,
                            productId = (item as IKitchenOrderProductItem)?.Product.Id ?? Guid.Empty,
                            productQty = (item as IKitchenOrderProductItem)?.Amount ?? 0
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }

                    if (state_data.states.LastOrDefault()?.state != state) {
                        state_data.states.Add(new StateHistory {
                            changed = DateTime.Now,
                            state = state,
                            terminal = terminal,
                        });
                    }

                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                        PluginContext.Operations.GetKitchenOrderById(orderId),
                        new List<IKitchenOrderCookingItem> { item },
                        new List<IKitchenOrderModifierItem>(),
                        (KitchenOrderItemProcessingStatus)state);

                    data.hash = "";
                }
            }

            if (moditem != null) {
                PluginContext.Log.Info("Moditem: " + moditem?.Product?.Name + ", deleted: " + moditem.Deleted);
                if (moditem.Deleted) {
                    if (data.deleted_items == null)
                        data.deleted_items = new List<DeletedItemState>();
                    data.deleted_items.RemoveAll(a => a.id == moditem.Id);
                    data.deleted_items.Add(new DeletedItemState { id = moditem.Id, state = state });

                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            name = moditem.Product.Name,
                            productId = (moditem.Product.Id),
                            states = new List<StateHistory>(),
                            productQty = moditem.Amount
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }

                    if (state_data.states.LastOrDefault()?.state != state) {
                        state_data.states.Add(new StateHistory { changed = DateTime.Now, state = state, terminal = terminal });
                    }
                    data.hash = "";
                } else {
                    if (statedata.item_states == null)
                        statedata.item_states = new List<ItemStateDate>();

                    var state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    if (state_data == null) {
                        statedata.item_states.Add(new ItemStateDate {
                            id = itemId,
                            name = moditem.Product.Name,
                            productId = moditem.Product.Id,
                            states = new List<StateHistory>(),
                            productQty = moditem.Amount
                        });
                        state_data = statedata.item_states.FirstOrDefault(a => a.id == itemId);
                    }

                    if (state_data.states.LastOrDefault()?.state != state) {
                        state_data.states.Add(new StateHistory {
                            changed = DateTime.Now,
                            state = state,
                            terminal = terminal
                        });
                    }
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                        PluginContext.Operations.GetKitchenOrderById(orderId),
                        new List<IKitchenOrderCookingItem>(),
                        new List<IKitchenOrderModifierItem> { moditem },
                        (KitchenOrderItemProcessingStatus)state);

                    data.hash = "";
                }
            }
        }

        /// <summary>
        /// Serves every open kitchen order in the same way as the single-order menu bump: state 4,
        /// no actions, unserved items and separate modifiers set to Served, and deleted ones marked
        /// with state 6. After writing the data through NotifyKvs it also sets each order's
        /// processing status, which is Served for state 4. An order that fails is logged and the
        /// loop moves on.
        /// </summary>
        private void BumpAllOrders((IViewManager, IReceiptPrinter) obj) {
            PluginContext.Log.Info("BumpAllOrders");
            foreach (var order in PluginContext.Operations.GetKitchenOrders()) {
                try {
                    KitchenOrderData data = Balancer.GetKitchenOrderData(order.Id);
                    if (data != null) {
                        data.state = 4;
                        data.actions = new List<KVSAction>();

                        foreach (var item in order.Items) {
                            if (item.ProcessingStatus != KitchenOrderItemProcessingStatus.Served) {
                                if (item.Deleted) {
                                    var deleted_state = data.deleted_items.FirstOrDefault(a => a.id == item.Id);
                                    if (deleted_state != null) {
                                        deleted_state.state = 6;
                                    } else {
                                        data.deleted_items.Add(new DeletedItemState { state = 6, id = item.Id });
                                    }
                                } else {
                                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                        PluginContext.Operations.GetKitchenOrderById(order.Id),
                                        new List<IKitchenOrderCookingItem> { item },
                                        new List<IKitchenOrderModifierItem>(),
                                        KitchenOrderItemProcessingStatus.Served);
                                }
                            }

                            foreach (var mod in (item as IKitchenOrderProductItem)?.Modifiers ?? Enumerable.Empty<IKitchenOrderModifierItem>()) {
                                if (mod.IsSeparate && mod.ProcessingStatus != KitchenOrderItemProcessingStatus.Served) {
                                    if (mod.Deleted) {
                                        var deleted_state = data.deleted_items.FirstOrDefault(a => a.id == mod.Id);
                                        if (deleted_state != null) {
                                            deleted_state.state = 6;
                                        } else {
                                            data.deleted_items.Add(new DeletedItemState { state = 6, id = mod.Id });
                                        }
                                    } else {
                                        PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                            PluginContext.Operations.GetKitchenOrderById(order.Id),
                                            new List<IKitchenOrderCookingItem> { },
                                            new List<IKitchenOrderModifierItem> { mod },
                                            KitchenOrderItemProcessingStatus.Served);
                                    }
                                }
                            }
                        }

                        data.items = data.items.Select(a => new KitchenOrderItemData {
                            actions = new List<KVSAction>(),
                            deleted = a.deleted,
                            id = a.id,
                            item = a.item,
                            parentItemId = a.parentItemId
                        }).ToList();

                        data.hash = "";
                        Balancer.NotifyKvs(PluginContext.Operations.GetKitchenOrderById(order.Id),
                            new ExternalDataItem(JsonConvert.SerializeObject(data), true),
                            data);
                        PluginContext.Operations.SetKitchenOrderProcessingStatus(
                            PluginContext.Operations.GetKitchenOrderById(order.Id),

                            GetStatusForKitchenOrder(data.state));
                    }
                } catch (Exception ex) {
                    PluginContext.Log.Error(ex.ToString());

                }
            }
        }

        /// <summary>
        /// Empties the hash of open orders and writes their data back through NotifyKvs, so each
        /// one is balanced again. Orders without Data or without a base order are skipped, and so
        /// are cleared orders and orders in state 4. With onlyLostOrders, orders that still hold an
        /// action on any terminal are also left alone and their ids are returned; otherwise the
        /// list comes back empty. ChangeTerminalStatus stores the returned ids when a terminal is
        /// switched off.
        /// </summary>
        public static List<Guid> ClearHashForKitchenOrders(bool onlyLostOrders = false) {
            WaitUntilConfig();
            var order_ids = new List<Guid>();
            foreach (IKitchenOrder order in PluginContext.Operations.GetKitchenOrders(true)) {
                var data = order.ExternalData.ContainsKey("Brarovo.Front.Api.KDSBalancePlugin.Data") ?
                    JsonConvert.DeserializeObject<KitchenOrderData>(order.ExternalData["Brarovo.Front.Api.KDSBalancePlugin.Data"].Value) : null;

                if (data != null && order.BaseOrderId != Guid.Empty) {
                    if (onlyLostOrders) {
                        if (IsShownOnTerminal(order.Id, data, ref order_ids)) {
                            continue;
                        }
                    }

                    if (data.clear || data.state == 4) {
                        continue;
                    }

                    data.hash = "";
                    Balancer.NotifyKvs(order,
                        new ExternalDataItem(JsonConvert.SerializeObject(data), true),
                        data);
                }
            }

            return order_ids;
        }

        /// <summary>
        /// Rebalances at once every open order that holds an action for the terminal. It calls
        /// Balancer.Balance directly, so the hash check in KitchenOrderChanged does not apply.
        /// Orders without Data are skipped.
        /// </summary>
        public static void ClearHashForKitchenOrdersForTerminal(string terminal) {
            PluginContext.Log.Info("ClearHashForKitchenOrdersForTerminal " + terminal);
            WaitUntilConfig();
            foreach (IKitchenOrder order in PluginContext.Operations.GetKitchenOrders(true)) {
                var data = order.ExternalData.ContainsKey("Brarovo.Front.Api.KDSBalancePlugin.Data") ?
                    JsonConvert.DeserializeObject<KitchenOrderData>(order.ExternalData["Brarovo.Front.Api.KDSBalancePlugin.Data"].Value) : null;

                PluginContext.Log.Info($"Check order {order.Number} with data {JsonConvert.SerializeObject(data)} for terminal {terminal}");
                if (data != null && IsShownOnTerminal(data, terminal)) {
                    PluginContext.Log.Info($"Order {order.Number} is shown on terminal, rebalance");
                    Balancer.Balance(data, order, PluginContext.Operations.GetOrderById(order.BaseOrderId));
                }
            }
        }

        /// <summary>
        /// Returns true when any order-level or item-level action remains on any terminal, and in
        /// that case adds the id to order_ids once.
        /// </summary>
        private static bool IsShownOnTerminal(Guid orderId, KitchenOrderData data, ref List<Guid> order_ids)
        {
            if (data.actions.Count > 0)
            {
                order_ids.Add(orderId);
                return true;
            }

            foreach (var item in data.items)
            {
                if (item.actions.Count > 0)
                {
                    order_ids.Add(orderId);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the order or any of its items still has an action for the given
        /// terminal code.
        /// </summary>
        private static bool IsShownOnTerminal(KitchenOrderData data, string terminal)
        {
            if (data.actions.Any(x => x.terminalCode == terminal))
            {
                return true;
            }

            foreach (var item in data.items)
            {
                if (item.actions.Any(x => x.terminalCode == terminal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reacts to changes of the base order. A fully paid order counts as Closed even while its
        /// status says otherwise: with ResultSum 500 and ProcessedPaymentsSum 500 the state used is
        /// Closed. If the stored order_state differs from that state, or the order is paid but not
        /// stored as Closed, the hash is emptied, the data is written through NotifyKvs and the
        /// kitchen order is balanced on this thread.
        /// </summary>
        private void OrderChanged(EntityChangedEventArgs<IOrder> ctx) {
            try {
                if (ctx.Entity == null)
                    return;

                IKitchenOrder kitchen_order = PluginContext.Operations.TryGetKitchenOrderByOrder(ctx.Entity);
                if (kitchen_order != null) {
                    KitchenOrderData data = Balancer.GetKitchenOrderData(kitchen_order.Id);
                    var state = ctx.Entity.Status;
                    if (state != OrderStatus.Closed && (ctx.Entity.ProcessedPaymentsSum == ctx.Entity.ResultSum)) {
                        state = OrderStatus.Closed;
                    }
                    if (data != null && data.order_state != state) {
                        PluginContext.Log.Info($"OrderChanged: {kitchen_order.Number} state was {data.order_state}, now {ctx.Entity.Status}");
                        data.hash = "";
                        Balancer.NotifyKvs(kitchen_order,
                            new ExternalDataItem(JsonConvert.SerializeObject(data), true),
                            data);

                        // KitchenOrderChanged is called directly instead of queued, so the balance
                        // runs before this handler returns.
                        KitchenOrderChanged(kitchen_order);
                    }

                    if (data != null && data.order_state != OrderStatus.Closed && (ctx.Entity.ResultSum == ctx.Entity.ProcessedPaymentsSum)) {
                        PluginContext.Log.Info($"OrderChanged: {kitchen_order.Number} state was paid, processed sum is {ctx.Entity.ProcessedPaymentsSum}");
                        data.hash = "";
                        Balancer.NotifyKvs(kitchen_order,
                            new ExternalDataItem(JsonConvert.SerializeObject(data), true),
                            data);
                        KitchenOrderChanged(kitchen_order);
                    }
                }
            } catch (Exception e) {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Registers the plugin's cloud operations, retrying every five seconds with no limit until
        /// Register returns without throwing.
        /// </summary>
        private void RegisterOperationInWeb() {
            while (true)
            {
                try
                {
                    new CloudContext().Register(null);
                    break;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Loads config.json first, so WaitUntilConfig callers have a config as soon as the file is
        /// read. With load_from_web it then waits, with no timeout, for the cloud connection and
        /// fetches the config, retrying every five seconds until the call succeeds. The result
        /// replaces Config.Instance with the queue groups, terminals and queue types from the reply
        /// and is saved to config.json.
        /// </summary>
        private void UpdateConfigWromWeb(bool load_from_web=true) {
            var config_path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "config.json");
            if (File.Exists(config_path)) {
                try {
                    // A file that fails to parse is logged, and the previous Config.Instance
                    // stays.
                    Config.Instance = JsonConvert.DeserializeObject<Config>(File.ReadAllText(config_path));
                } catch (Exception ex) {
                    PluginContext.Log.Error(ex.Message);
                }

            }

            PluginContext.Log.Info(JsonConvert.SerializeObject(Config.Instance));

            if (!load_from_web)
                return;

            CloudApiConnectionStatus.Connected.WaitOne();
            while (true)
            {
                try
                {
                    var res = cloudClient.CallWeb<object, object>("/api/internal/kor/config", new object());
                    PluginContext.Log.Info(JsonConvert.SerializeObject(res));

                    // Serializing the untyped reply and reading it back converts it into a
                    // KdsConfigResponse. A reply without data throws on the next line and leads to
                    // a retry.
                    var CurrentResponse = JsonConvert.DeserializeObject<KdsConfigResponse>(JsonConvert.SerializeObject(res));
                    Config.Instance = new Config { queueGroups = CurrentResponse.data.queueGroups, terminals = CurrentResponse.data.terminals, queueTypes = CurrentResponse.data.queueTypes };

                    File.WriteAllText(config_path, JsonConvert.SerializeObject(Config.Instance));
                    break;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Asks for a terminal code, then Yes to switch it on or No to switch it off. The tuple
        /// argument selects the external-operation overload, so this also rebalances and updates
        /// order_ids, unlike the static overload used by batches. The reply is discarded.
        /// </summary>
        void ChangeTerminal((IViewManager, IReceiptPrinter) ctx) {
            var code = ctx.Item1.ShowKeyboard("Введите код терминала", "");

            var active = ctx.Item1.ShowYesNoPopup("Тык", "ДА - включить, Нет - выключить");

            this.ChangeTerminalStatus((JsonConvert.SerializeObject(new { code = code, active = active }), "", 1, Guid.Empty));
        }

        /// <summary>
        /// Switches one terminal, and its queues when it has changeQueueStatus, reports the change
        /// to the cloud, and replies with the terminal's id, code, name and new flag. A pool task
        /// then rebalances the orders that are shown on no terminal. When the terminal is switched
        /// off, their ids are appended to its order_ids, and when it is switched on the list is
        /// emptied. Switching off twice in a row can append an id twice.
        /// </summary>
        private string ChangeTerminalStatus((string, string, int, Guid) ctx) {
            PluginContext.Log.Info("ChangeTerminalStatus " + ctx.Item1);
            // If no config arrives within the wait, the ?. chain below yields null and the
            // not-found reply is returned.
            WaitUntilConfig();
            TerminalStatusRequest statusReq = JsonConvert.DeserializeObject<TerminalStatusRequest>(ctx.Item1);
            var terminal = Config.Instance?.terminals.FirstOrDefault(a => a.code == statusReq.code);
            if (terminal == null) {
                return JsonConvert.SerializeObject(new { status = true, message = "Не найден терминал с кодом " + statusReq.code });
            }

            terminal.isActive = statusReq.active;
            if (terminal.changeQueueStatus) {
                foreach (var queue in terminal.ordersPredicate.showQueueCodes) {
                    var curr_queue = Config.Instance.queueGroups.SelectMany(a => a.queues).FirstOrDefault(a => a.code == queue);
                    if (curr_queue != null)
                        curr_queue.isActive = statusReq.active;
                }
            }

            try {
                cloudClient.CallWeb("/api/internal/kor/terminal/set-status", new { code = statusReq.code, active = statusReq.active });

            } catch (Exception e) {
                PluginContext.Log.Error(e.ToString());
            }


            Task.Run(() =>
            {
                var order_ids = ClearHashForKitchenOrders(true);
                if (!statusReq.active)
                {
                    if (terminal.order_ids == null)
                        terminal.order_ids = new List<Guid>();

                    terminal.order_ids.AddRange(order_ids);
                }
                else
                {
                    terminal.order_ids?.Clear();
                }
            });
            PluginContext.Log.Info("Current settings: " + JsonConvert.SerializeObject(Config.Instance));
            return JsonConvert.SerializeObject(new { id = terminal.id, code = terminal.code, name = terminal.name, active = terminal.isActive });
        }

        /// <summary>
        /// Only reads. It replies with the terminal's display flags, or with the not-found reply
        /// when the code is unknown or no config has loaded.
        /// </summary>
        private string GetTerminalStatus((string, string, int, Guid) ctx) {
            PluginContext.Log.Info("GetTerminalStatus " + ctx.Item1);
            WaitUntilConfig();
            TerminalStatusRequest statusReq = JsonConvert.DeserializeObject<TerminalStatusRequest>(ctx.Item1);
            var terminal = Config.Instance?.terminals.FirstOrDefault(a => a.code == statusReq.code);
            if (terminal == null) {
                return JsonConvert.SerializeObject(new { status = true, message = "Не найден терминал с кодом " + statusReq.code });
            }

            return JsonConvert.SerializeObject(new {
                id = terminal.id,
                code = terminal.code,
                name = terminal.name,
                active = terminal.isActive,
                showOrderSource = terminal.showOrderSource,
                orderSourceToShow = terminal.orderSourceToShow,
                showOrderType = terminal.showOrderType,
                showOrderSection = terminal.showOrderSection,
                showOrderItemPackingType = terminal.showOrderItemPackingType,
                showQueueCode = terminal.showQueueCode,
                showNonRevenuePayments = terminal.showNonRevenuePayments,
                showCancelledOrders = terminal.showCancelledOrders,
                TerminalMode = terminal.TerminalMode,
                bumpAllMultiOrders = terminal.bumpAllMultiOrders,
                showTagForDishesInTheCombo = terminal.showTagForDishesInTheCombo
            });
        }

        /// <summary>
        /// Polls every 100 ms for up to one minute and returns either way, so callers can still
        /// find Config.Instance null. A config set after 2.3 seconds ends the wait at the next
        /// poll.
        /// </summary>
        private static void WaitUntilConfig() {
            if (Config.Instance != null)
                return;

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            while (stopwatch.Elapsed < TimeSpan.FromMinutes(1)) {
                Thread.Sleep(100);
                if (Config.Instance != null)
                    return;
            }
        }

        /// <summary>
        /// Reprints a bumped order when the bumping terminal has printingStatus 2. The order is
        /// printed with its stored queues unless its base order is marked deleted or its data is
        /// marked deleted, and a missing base order still prints. Errors, such as missing data, are
        /// logged.
        /// </summary>
        private void CheckPrinting(Request request) {
            try {
                PluginContext.Log.Info("Checkprinting on bump: " + request.terminal);
                var terminal = Config.Instance.terminals.FirstOrDefault(a => a.code == request.terminal);
                if (terminal?.printingStatus == 2) {
                    IKitchenOrder kitchen_order = PluginContext.Operations.TryGetKitchenOrderById(request.orderId);
                    if (kitchen_order == null)
                        return;
                    IOrder order = PluginContext.Operations.TryGetOrderById(kitchen_order.BaseOrderId);
                    var data = Balancer.GetKitchenOrderData(kitchen_order.Id);
                    if (order == null || order.Status != OrderStatus.Deleted) {
                        if (!data.deleted) {
                            Balancer.PrintKitchenOrder(kitchen_order, terminal, data.queues);
                        }
                    }
                }
            } catch (Exception e) {
                PluginContext.Log.Error(e.ToString());

            }
        }

        /// <summary>
        /// Lets the user pick an open kitchen order and opens its Data entry as test.txt and its
        /// States entry as state.txt, skipping any entry that is absent.
        /// </summary>
        void KitchenOrders((IViewManager, IReceiptPrinter) ctx) {
            var orders = PluginContext.Operations.GetKitchenOrders();

            var order = ctx.Item1.ShowChooserPopup("Выберите заказ", orders?.ToList(), a => a.Number.ToString(), buttonWidth: ButtonWidth.Normal);
            if (order != null) {
                var data = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(order, "Brarovo.Front.Api.KDSBalancePlugin.Data");
                if (data != null) {
                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "test.txt"), data);
                    Process.Start(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "test.txt"));
                }

                var state_data = PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(order, "Brarovo.Front.Api.KDSBalancePlugin.States");
                if (state_data != null) {
                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "state.txt"), state_data);
                    Process.Start(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "state.txt"));
                }
            }
        }

        /// <summary>
        /// Notification handler that keeps the cache in step and queues the id for the next timer
        /// tick, leaving balancing to callback. Only a removal acts at once, by dropping the
        /// order's printed marks on every terminal.
        /// </summary>
        private void KitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> ctx) {
            UpdateKitchenOrdersCache(ctx);

            PluginContext.Log.Info("Kitchen order changed: " + ctx.Entity.Number);
            lock (kitchen_order_changed) {
                this.kitchen_order_changed.Add(ctx.Entity.Id);
            }
            if (ctx.EventType == EntityEventType.Removed) {
                ClearHashFromTerminalForOrder(ctx.Entity.Id);
            }
        }

        /// <summary>
        /// Drops the order from printedKitchenOrders on every configured terminal and passes over
        /// terminals that have no such map.
        /// </summary>
        private static void ClearHashFromTerminalForOrder(Guid orderId) {
            foreach (var terminal in Config.Instance.terminals) {
                // Print checks change the same marks on other threads under the terminal's lock.
                lock (terminal) {
                    if (terminal.printedKitchenOrders?.ContainsKey(orderId) ?? false) {
                        PluginContext.Log.Info("####REMOVEprintedKitchenOrders " + orderId);
                        terminal.printedKitchenOrders.Remove(orderId);
                    }
                }
            }
        }

        /// <summary>
        /// Removed drops the entry, Created stores the order with null data, and Updated replaces
        /// the order while keeping any cached data. A removal of an uncached order, or any other
        /// event type, changes nothing.
        /// </summary>
        private void UpdateKitchenOrdersCache(EntityChangedEventArgs<IKitchenOrder> orderChangeEvent)
        {
            try
            {
                if (orderChangeEvent.EventType == EntityEventType.Removed && kitchenOrdersCache.ContainsKey(orderChangeEvent.Entity.Id)) {
                    Tuple<IKitchenOrder, KitchenOrderData> temp;
                    kitchenOrdersCache.TryRemove(orderChangeEvent.Entity.Id, out temp);
                } else

                if (orderChangeEvent.EventType == EntityEventType.Created) {
                    if (kitchenOrdersCache.ContainsKey(orderChangeEvent.Entity.Id)) {
                        kitchenOrdersCache[orderChangeEvent.Entity.Id] = new Tuple<IKitchenOrder, KitchenOrderData>(orderChangeEvent.Entity, null);
                    } else {
                        kitchenOrdersCache.TryAdd(orderChangeEvent.Entity.Id, new Tuple<IKitchenOrder, KitchenOrderData>(orderChangeEvent.Entity, null));
                    }
                }


                if (orderChangeEvent.EventType == EntityEventType.Updated) {
                    if (kitchenOrdersCache.ContainsKey(orderChangeEvent.Entity.Id)) {
                        kitchenOrdersCache[orderChangeEvent.Entity.Id] = new Tuple<IKitchenOrder, KitchenOrderData>(orderChangeEvent.Entity, kitchenOrdersCache[orderChangeEvent.Entity.Id]?.Item2);
                    } else {
                        kitchenOrdersCache.TryAdd(orderChangeEvent.Entity.Id, new Tuple<IKitchenOrder, KitchenOrderData>(orderChangeEvent.Entity, null));
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Balances one kitchen order unless nothing relevant has changed. An MD5 over the order,
        /// its stored state, its deleted items, the whole config and the base order is compared
        /// with the stored hash, and a match means there is nothing to do. Because the config is
        /// part of the hash, switching any terminal changes the hash of every order, so each one is
        /// balanced again at its next event.
        /// </summary>
        public void KitchenOrderChanged(IKitchenOrder order)
        {
            try
            {
                // in_progress marks orders being handled so that the timer callback skips them. The
                // plain List is shared across thread-pool tasks, so it is changed under its lock.
                lock (in_progress)
                {
                    in_progress.Add(order.Id);
                }
                PluginContext.Log.Info("Kitchen order changed handle: " + order.Number);

                // An order with no base order is skipped before any data is read.
                if (order.BaseOrderId == Guid.Empty)
                {
                    PluginContext.Log.Info($"Order {order.Id} BaseOrderId is empty");
                    return;
                }


                PluginContext.Log.Info("GetKitchenOrderData");
                KitchenOrderData data = Balancer.GetKitchenOrderData(order.Id);
                PluginContext.Log.Info("GetKitchenOrderData done");
                PluginContext.Log.Info("TryGetOrderById");
                IOrder baseOrder = PluginContext.Operations.TryGetOrderById(order.BaseOrderId);
                PluginContext.Log.Info("TryGetOrderById done");

                // The hash is computed and compared under the same lock as the balance, so
                // comparing and balancing form one step that no other order's balance can
                // interleave with.
                lock (lock_object)
                {
                    var new_hash = CreateMD5(
                                    JsonConvert.SerializeObject(GetDataForHash(order,
                                                                                data,
                                                                                baseOrder),
                                                                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })
                                );
                    // With no stored data, the order is always balanced.
                    if (data != null && data.hash == new_hash)
                    {
                        PluginContext.Log.Info($"Hash is equal {order.Number} [{order.Id}]");
                        return;
                    }

                    if (data == null)
                    {
                        PluginContext.Log.Info($"Order {order.Id} data is null");
                    }
                    else
                    {
                        PluginContext.Log.Info($"Order {order.Id} order state: " + data.state);
                    }
                    PluginContext.Log.Info("*********** Balance order start");
                    Balancer.Balance(data, order, baseOrder);
                    PluginContext.Log.Info("*********** Balance order end");
                }



            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                lock (in_progress)
                {
                    in_progress.Remove(order.Id);
                }
            }
        }

        /// <summary>
        /// Only these parts feed the hash. A change limited to the stored actions or item list,
        /// such as removing an action, leaves the hash unchanged unless the state or the deleted
        /// items also move.
        /// </summary>
        public static object GetDataForHash(IKitchenOrder kitchen_order, KitchenOrderData data, IOrder order) {
            return new {
                kitchen_order = kitchen_order,
                data = data?.state,
                config = Config.Instance,
                deleted_items = data?.deleted_items,
                order = order
            };
        }
    }
}
