/*
 * Runs orders through the whole plug-in pipeline and checks the JSON it publishes into each
 * kitchen order's external data under DataKey. Start launches the plug-in and pushes the
 * configuration that PushSecondHallGrill builds. AddOrder places orders on the host, and
 * WaitForData polls the published JSON until a condition holds. Later changes come through the
 * host (payments, added items, removal, menu buttons) and through plug-in calls via TestHost.Call.
 * The assertions then read queue codes, terminal actions, and the paid and clear flags from the
 * republished data. Actions flattens the actions into "terminal:level:status" strings for compact
 * comparison.
 */
using System.IO;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Properties;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    /// <summary>
    /// The order pipeline on the example's configuration (see CloudTests), with a second hall queue
    /// 103 of the hot type pushed in, so hot items of a hall order may go to 101 or 103, and a
    /// terminal GRILL3 that shows only 103.
    /// </summary>
    public sealed class PipelineTests
    {
        private const string DataKey = "Brarovo.Front.Api.KDSBalancePlugin.Data";
        private static readonly Guid Hot = new("10000000-0000-0000-0000-000000000001");
        private static readonly Guid Bar = new("10000000-0000-0000-0000-000000000002");

        [Fact]
        public void ANewOrderIsBalancedRoutedAndPublishedAndItsChangesUpdateWhatWasPublished()
        {
            using var plugin = Start();
            // The hot and bar items of this order take hot queue 101 and bar queue 201.
            var first = AddOrder(1, Hot, Bar);
            var data = WaitForData(first, d => true);
            var second = AddOrder(2, Hot);

            Assert.Equal(new[] { 101, 201 }, data["queues"].Select(q => (int)q["queue_code"]));
            // While unpaid, EXPO1 has access level 0 and no next status; after payment the same
            // action becomes EXPO1:1:4.
            Assert.Equal(new[] { "GRILL1:1:3", "BAR1:1:3", "EXPO1:0:" }, Actions(data));
            // Item-level actions differ from the order's: on GRILL1 the hot item is bumped to
            // status 5, while the order goes to 3.
            Assert.Equal(new[] { "GRILL1:1:5" }, Actions(data["items"].Single(i => (Guid)i["id"] == first.Kitchen.Items[0].Id)));
            Assert.Equal(0, (int)data["state"]);
            // Queue 101 already holds the first order, so the second hot order lands on the other
            // hot queue, 103.
            Assert.Equal(103, (int)WaitForData(second, d => true)["queue"]["queue_code"]);

            // Appending a bar item and re-adding the order must republish it; waiting for three
            // items confirms that.
            first.Kitchen.Items = first.Kitchen.Items.Append(Item(Bar)).ToArray();
            Host.AddOrUpdateOrder(first.Order, first.Kitchen);
            WaitForData(first, d => d["items"].Count() == 3);
            // Setting ProcessedPaymentsSum to ResultSum (100) pays the order in full, which turns
            // "paid" true in the published data.
            first.Order.ProcessedPaymentsSum = first.Order.ResultSum;
            Host.AddOrUpdateOrder(first.Order, first.Kitchen);
            data = WaitForData(first, d => (bool)d["paid"]);

            Assert.Equal(new[] { "GRILL1:1:3", "BAR1:1:3", "EXPO1:1:4" }, Actions(data));
            // The republished value also reaches the host as an external notification with the
            // same key and value.
            Assert.Contains((DataKey, first.Kitchen.ExternalData[DataKey].Value), Host.ExternalNotifications);
        }

        [Fact]
        public void ATerminalThatShowsQueuesGetsOnlyTheOrdersBalancedToOneOfThem()
        {
            using var plugin = Start();
            var hall = AddOrder(1, Hot, Bar);
            Assert.Equal(new[] { "GRILL1:1:3", "BAR1:1:3", "EXPO1:0:" }, Actions(WaitForData(hall, d => true)));
            var second = AddOrder(2, Hot);
            var data = WaitForData(second, d => true);

            Assert.Equal(103, (int)data["queue"]["queue_code"]);
            // GRILL3 shows only queue 103, so it is the sole action on the second order and GRILL1
            // does not appear.
            Assert.Equal(new[] { "GRILL3:1:3" }, Actions(data));
            hall.Order.ProcessedPaymentsSum = hall.Order.ResultSum;
            Host.AddOrUpdateOrder(hall.Order, hall.Kitchen);
            // After payment the hall order keeps its BAR1 action, so adding GRILL3 did not drop
            // other terminals from hall orders.
            Assert.Contains("BAR1:1:3", Actions(WaitForData(hall, d => (bool)d["paid"])));
        }

        [Fact]
        public void ABumpMovesTheOrderAndItsItemsToTheTerminalsNextStatusAndTheHistoryRecordsIt()
        {
            using var plugin = Start();
            var order = AddOrder(1, Hot, Bar);
            WaitForData(order, d => true);

            // Bump answers a JSON object whose error flag is false on success.
            Assert.False((bool)Bump("GRILL1", order.Kitchen.Id)["error"]);
            // State 3 is the status that GRILL1's action (GRILL1:1:3) bumps the order to.
            var data = WaitForData(order, d => (int)d["state"] == 3);

            Assert.Equal(KitchenOrderProcessingStatus.Ready, order.Kitchen.ProcessingStatus);
            // Only the hot item, which GRILL1 handles, becomes Ready; the bar item stays
            // PreparationQueued.
            Assert.Equal(new[] { KitchenOrderItemProcessingStatus.Ready, KitchenOrderItemProcessingStatus.PreparationQueued },
                order.Kitchen.Items.Cast<IKitchenOrderProductItem>().Select(i => i.ProcessingStatus).ToArray());
            // After the bump, both GRILL1 and BAR1 drop out of the order's actions, leaving EXPO1
            // unpaid.
            Assert.Equal(new[] { "EXPO1:0:" }, Actions(data));
            // The States key keeps the order's and items' state transitions with the terminal that
            // made each one, apart from the published data.
            var states = JObject.Parse(order.Kitchen.ExternalData["Brarovo.Front.Api.KDSBalancePlugin.States"].Value);
            Assert.Contains("3:GRILL1", states["states"].Select(s => $"{s["state"]}:{s["terminal"]}"));
            var burger = states["item_states"].Single(i => (Guid)i["id"] == order.Kitchen.Items[0].Id);
            Assert.Contains("5:GRILL1", burger["states"].Select(s => $"{s["state"]}:{s["terminal"]}"));

            var unknown = Guid.NewGuid();
            // An unknown order id yields an error message containing that id, in the answer
            // instead of an exception.
            Assert.Equal($"Заказ {unknown} не был найден", (string)Bump("GRILL1", unknown)["message"]);
        }

        [Fact]
        public void GetLastOrdersAnswersTheOrdersATerminalBumped()
        {
            using var plugin = Start();
            var order = AddOrder(5, Hot);
            WaitForData(order, d => true);
            Bump("GRILL1", order.Kitchen.Id);
            WaitForData(order, d => (int)d["state"] == 3);

            // Count 10 is only an upper bound; just the one order GRILL1 bumped comes back.
            var orders = TestHost.Call("GetLastOrders", "{\"terminal\":\"GRILL1\",\"count\":10}")["orders"];

            var last = Assert.Single(orders);
            Assert.Equal(5, (int)last["orderNumber"]);
            Assert.Equal(3, (int)last["state"]["state"]);
            Assert.Equal("Burger", (string)last["items"].Single()["name"]);
            // BAR1 bumped nothing, so its list is empty.
            Assert.Empty(TestHost.Call("GetLastOrders", "{\"terminal\":\"BAR1\",\"count\":10}")["orders"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheResetButtonsOfEitherMenuClearOrdersFromTheScreens(bool pluginsMenu)
        {
            using var plugin = Start();
            var hot = AddOrder(1, Hot);
            var bar = AddOrder(2, Bar);
            var other = AddOrder(3, Hot);
            WaitForData(other, d => true);
            void Press(string caption, int? answer)
            {
                // DialogAnswer is the number the host's dialog returns; null is used where the
                // button asks for none.
                Host.DialogAnswer = answer;
                Assert.True(pluginsMenu ? Host.PressPluginsMenuButton(caption) : Host.PressServiceMenuButton(caption));
            }

            // The chooser picks the terminal by its display name for the per-terminal reset.
            Host.ChooserAnswer = "Бар 1";
            Press("KDS: сбросить заказы терминала", null);
            // Resetting the bar terminal removes only its actions from the bar order.
            WaitForData(bar, d => !Actions(d).Any(a => a.StartsWith("BAR1")));
            Press("KDS: сбросить заказ", 1);
            // Answer 1 is order number 1, which ends up marked clear with no actions left.
            WaitForData(hot, d => (bool)d["clear"] && !d["actions"].Any());
            Press("KDS: сбросить заказ", 99);
            // A number with no matching kitchen order gives an error popup instead of clearing
            // anything.
            Assert.Contains("Кухонного заказа с номером 99 не обнаружено.", Host.ErrorPopups);
            Press("KDS: сбросить все заказы", null);
            // The reset-all button clears every remaining order, including the bar order already
            // stripped of its BAR1 actions.
            WaitForData(other, d => (bool)d["clear"]);
            WaitForData(bar, d => (bool)d["clear"]);
        }

        [Fact]
        public void AutoBumpClearsAnOrderShownLongerThanTheTimeout()
        {
            var timeout = Settings.Default["ClearTimeoutSec"];
            // A one-second timeout plus a DATE_SHOWN a minute in the past makes the order overdue
            // at the service's next check.
            Settings.Default["ClearTimeoutSec"] = 1;
            try
            {
                using var plugin = Start();
                var order = AddOrder(1, Hot);
                WaitForData(order, d => true);
                // The screen stamps when it showed the order.
                PluginContext.Operations.AddOrUpdateKitchenOrderExternalData(order.Kitchen.Id, "DATE_SHOWN",
                    new ExternalDataItem(DateTime.Now.AddMinutes(-1).ToString("O"), true));

                // The service looks every 30 s.
                WaitForData(order, d => (bool)d["clear"], 40);
            }
            finally
            {
                // Put back in finally because Settings.Default is shared with later tests.
                Settings.Default["ClearTimeoutSec"] = timeout;
            }
        }

        [Fact]
        public void QueueLoadsAreRestoredAtTheNextStart()
        {
            (Order Order, KitchenOrder Kitchen) order;
            using (Start())
            {
                // The first run loads queue 101 with this order before the plug-in is disposed.
                WaitForData(order = AddOrder(1, Hot), d => true);
            }

            // The host comes back with its orders; the plug-in's data directory stays.
            using var plugin = TestHost.Restart(() => Host.AddOrUpdateOrder(order.Order, order.Kitchen));
            PushSecondHallGrill();

            // If the load were not restored, 101 would look empty and take the new hot order; 103
            // shows the old order still counts.
            Assert.Equal(103, (int)WaitForData(AddOrder(2, Hot), d => true)["queue"]["queue_code"]);
        }

        [Fact]
        public void AClearedOrdersLaterChangeDoesNotLoadItsQueueAgain()
        {
            using var plugin = Start();
            var cleared = AddOrder(1, Hot);
            WaitForData(cleared, d => true);
            Host.DialogAnswer = 1;
            // DialogAnswer 1 picks order number 1 for the single-order reset.
            Host.PressPluginsMenuButton("KDS: сбросить заказ");
            WaitForData(cleared, d => (bool)d["clear"]);
            cleared.Order.ProcessedPaymentsSum = cleared.Order.ResultSum;
            Host.AddOrUpdateOrder(cleared.Order, cleared.Kitchen);
            // The paid update republishes the cleared order, which is the moment its queue could
            // be loaded again.
            WaitForData(cleared, d => (bool)d["paid"]);

            // The new hot order still gets 101, so the cleared order no longer weighs on that
            // queue.
            Assert.Equal(101, (int)WaitForData(AddOrder(2, Hot), d => true)["queue"]["queue_code"]);
        }

        [Fact]
        public void ARemovedOrderReleasesItsQueuesAfterTheSettingsDroppedOneOfThem()
        {
            using var plugin = Start();
            var removed = AddOrder(1, Hot, Bar);
            WaitForData(removed, d => true);
            // Bar queue 201 leaves the settings.
            PushSecondHallGrill(push => ((JArray)push["data"]["queueGroups"][0]["queues"]).RemoveAt(1));
            // The removal has to release queue 101 even though queue 201, also held by this order,
            // is gone from the settings; the log line marks that the clearing ran.
            Host.RemoveOrder(removed.Order.Id);
            TestHost.WaitFor(() => Host.LogLines.Any(line => line.Contains("[ClearClosedOrderBalanceData")), "the removal");

            // 101 being free again means the removed order's hot load was released.
            Assert.Equal(101, (int)WaitForData(AddOrder(2, Hot), d => true)["queue"]["queue_code"]);
        }

        [Fact]
        public void AnOrderWithAnItemNoQueueTakesIsStillPublishedWhenItChanges()
        {
            using var plugin = Start();
            // A random section id matches no queue, so one item stays unbalanced.
            var order = AddOrder(1, Bar, Guid.NewGuid());
            WaitForData(order, d => true);
            order.Order.ProcessedPaymentsSum = order.Order.ResultSum;
            Host.AddOrUpdateOrder(order.Order, order.Kitchen);

            WaitForData(order, d => (bool)d["paid"]);
        }

        [Fact]
        public void NullEntriesInPushedQueueGroupsAreLeftOut()
        {
            // Plain StartPlugin, because this test pushes its own altered configuration.
            using var plugin = TestHost.StartPlugin();
            PushSecondHallGrill(push =>
            {
                ((JArray)push["data"]["queueGroups"]).Insert(0, JValue.CreateNull());
                ((JArray)push["data"]["queueGroups"][1]["queues"]).Insert(0, JValue.CreateNull());
            });

            WaitForData(AddOrder(1, Hot, Bar), d => true);
            // Deactivating GRILL1 succeeds, so the terminal list was read despite the null
            // entries.
            Assert.False((bool)TestHost.Call("ChangeTerminalStatus", "{\"code\":\"GRILL1\",\"active\":false}")["error"]);
        }

        private static KDSBalancerPlugin Start()
        {
            var plugin = TestHost.StartPlugin();
            PushSecondHallGrill();
            return plugin;
        }

        private static void PushSecondHallGrill(Action<JObject> change = null)
        {
            // kds-config.json is read from the test binaries' directory and reparsed on each call,
            // so changes never build up across pushes.
            var push = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kds-config.json")));
            var queues = (JArray)push["data"]["queueGroups"][0]["queues"];
            // The new queue copies the first queue's fields and changes only its id and its code,
            // to 103.
            var queue = (JObject)queues[0].DeepClone();
            queue["id"] = Guid.NewGuid().ToString();
            queue["code"] = 103;
            queues.Add(queue);
            var terminals = (JArray)push["data"]["terminals"];
            var terminal = (JObject)terminals[0].DeepClone();
            terminal["id"] = Guid.NewGuid().ToString();
            terminal["code"] = "GRILL3";
            // showQueueCodes limits GRILL3 to orders balanced to queue 103.
            terminal["ordersPredicate"]["showQueueCodes"] = new JArray(103);
            terminals.Add(terminal);
            // The change runs after 103 and GRILL3 are added, so it sees, and may alter, the full
            // push.
            change?.Invoke(push);
            // The plug-in registers its cloud operations in the background.
            TestHost.WaitFor(() => TestHost.TryCallCloud("UpdateKdsConfig", push.ToString()), "the configuration push");
        }

        /// <summary>Adds an order with one item per kitchen section (hot: Burger, bar: Cola), 100 to pay.</summary>
        private static (Order Order, KitchenOrder Kitchen) AddOrder(int number, params Guid[] sections)
        {
            var order = new Order { Number = number, ResultSum = 100, OpenTime = DateTime.Now };
            // One item per given section id, in order, so Items[0] belongs to the first section
            // passed.
            var kitchen = new KitchenOrder { Number = number, Items = sections.Select(Item).ToArray() };
            Host.AddOrUpdateOrder(order, kitchen);
            return (order, kitchen);
        }

        private static KitchenOrderProductItem Item(Guid section) => new()
        {
            BaseOrderItemId = Guid.NewGuid(),
            Product = new Product { Name = section == Hot ? "Burger" : "Cola" },
            Amount = 1,
            Kitchen = new RestaurantSection { Id = section },
            PrintTime = DateTime.Now,
        };

        /// <summary>Waits for the order's published KDS data to satisfy the condition and returns it.</summary>
        private static JObject WaitForData((Order Order, KitchenOrder Kitchen) order, Func<JObject, bool> condition, int seconds = 10)
        {
            JObject data = null;
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The key may be missing until the first publish. The condition is checked on each
            // fresh parse, and data keeps the last parsed value for the timeout message.
            while (!(order.Kitchen.ExternalData.TryGetValue(DataKey, out var item)
                       && condition(data = JObject.Parse(item.Value))))
            {
                // At the deadline this assertion fails the test and shows the last data seen.
                Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting for the data of order {order.Order.Number}: {data}");
                Thread.Sleep(50);
            }

            return data;
        }

        /// <summary>"terminal:access level:next status" of each action.</summary>
        private static string[] Actions(JToken data) =>
            data["actions"].Select(a => $"{a["terminalCode"]}:{a["accessLevel"]["action"]}:{a["accessLevel"]["bumpToStatusCode"]}").ToArray();

        private static JObject Bump(string terminal, Guid orderId) =>
            TestHost.Call("Bump", new JObject { ["terminal"] = terminal, ["orderId"] = orderId }.ToString());
    }
}
