/*
 * Drives the kitchen-order updater end to end. WithKou turns the KouEnabled setting on for one
 * test and puts the old value back afterwards. Each test starts the plug-in, adds orders to the
 * host, and polls the kitchen order's external data until the expected values appear. Per-item
 * combo tags are read through ComboTag, and order-level values through Data, both via
 * PluginContext.Operations. Revision skipping is observed by counting log lines in Skipped, and
 * combo-list fetches are counted in the request log of TestHost.Cloud.
 */
using System.IO;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.StandIn;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    /// <summary>
    /// The kitchen-order updater (KouEnabled). The cloud stand-in's combo list tags combo
    /// 70000000-…-0001 with "ЗАВТРАК" and gives 70000000-…-0002 an empty tag.
    /// </summary>
    public sealed class KouTests
    {
        /// <summary>
        /// Every kitchen item built by Item is assigned to this section.
        /// </summary>
        private static readonly RestaurantSection HotKitchen = new() { Id = new Guid("10000000-0000-0000-0000-000000000001") };

        [Fact]
        public void ComboItemsGetTheKitchenTagOfTheirComboFromTheCachedComboList()
        {
            var requests = new StringWriter();
            WithKou(() =>
            {
                // The combo list is cached process-wide; this test counts its own fetches.
                MemoryCache.Default.Remove("KOU.ComboServiceCachedCombos");
                using var plugin = TestHost.StartPlugin();
                // The writer is wrapped with TextWriter.Synchronized because requests may be
                // logged from threads other than the test's.
                TestHost.Cloud.Log = TextWriter.Synchronized(requests);

                // Two orders in a row, so the second one's tags have to come from the already
                // cached list; the single-request assertion below checks that.
                foreach (var number in new[] { 1, 2 })
                {
                    var (kitchenOrder, tagged, untagged) = AddComboOrder(number);
                    // The expected tag is the first three characters of the combo list's tag for
                    // the tagged combo.
                    TestHost.WaitFor(() => ComboTag(kitchenOrder, tagged) == "ЗАВ", "the combo tag");
                    // The combo with an empty tag leaves no ComboTag key at all on its item, so
                    // ComboTag yields null rather than an empty string.
                    Assert.Null(ComboTag(kitchenOrder, untagged));
                }
            });

            // One GET of the combo specifications across both orders means the list was fetched
            // once and then served from the cache.
            Assert.Single(Regex.Matches(requests.ToString(), "GET /api/combo/specifications"));
        }

        [Fact]
        public void TheOrderDataLandsOnTheKitchenOrderAndAnOlderRevisionIsSkipped()
        {
            WithKou(() =>
            {
                using var plugin = TestHost.StartPlugin();
                var order = new Order
                {
                    Number = 3,
                    OpenTime = DateTime.Now.AddMinutes(-5),
                    CloseTime = DateTime.Now,
                    Payments = new[] { new PaymentItem { Type = new PaymentType { Name = "Питание сотрудников", Kind = PaymentTypeKind.WriteOff } } },
                };
                // The cash number is set on the order only; the assertion below expects it copied
                // onto the kitchen order.
                order.ExternalData["ORDER_CASH_NUMBER"] = new ExternalDataItem("3", true);
                var kitchenOrder = new KitchenOrder { Number = 3, Items = new[] { Item(new OrderRootItem()) } };
                Host.AddOrUpdateOrder(order, kitchenOrder);

                // The kitchen order's own Created event brings the same revision again.
                TestHost.WaitFor(() => Skipped() == 1, "revision 1 written and repeated");
                // The expected WRITEOFF_NAME differs from the payment type's own name, so it is
                // not copied verbatim from it. PaymentTime is the close time in round-trip "O"
                // format.
                Assert.Equal(
                    new[] { "1", "Еда сотрудника", "Оплачен", order.CloseTime.Value.ToString("O"), "3" },
                    new[] { "ORDER_REVISION", "WRITEOFF_NAME", "ORDER_STATUS", "PaymentTime", "ORDER_CASH_NUMBER" }.Select(key => Data(kitchenOrder, key)));
                // Only presence is checked, since the test does not set the creation time.
                Assert.NotNull(Data(kitchenOrder, "CreateTime"));

                // As if revision 3 had been written already: revision 2 comes too late.
                PluginContext.Operations.AddOrUpdateKitchenOrderExternalData(kitchenOrder, "ORDER_REVISION", new ExternalDataItem("3", false));
                // A changed cash number on the late update would show up if it were written
                // anyway; the check below still expects "3".
                order.ExternalData["ORDER_CASH_NUMBER"] = new ExternalDataItem("4", true);
                Host.AddOrUpdateOrder(order, kitchenOrder);
                // A count of 2 means the second rejection has been logged.
                TestHost.WaitFor(() => Skipped() == 2, "revision 2 skipped");
                Assert.Equal("3", Data(kitchenOrder, "ORDER_CASH_NUMBER"));
            });
        }

        [Fact]
        public void WithKouOffTheOrderIsRoutedWithoutOrderDataOrComboTags()
        {
            // No WithKou here, so KouEnabled keeps its default, which this test relies on being
            // off.
            using var plugin = TestHost.StartPlugin();

            var (kitchenOrder, tagged, _) = AddComboOrder(4);

            // Waiting for the published data first means the pipeline has finished with the order,
            // so the null checks below cannot pass merely by running too early.
            TestHost.WaitFor(() => Data(kitchenOrder, "Brarovo.Front.Api.KDSBalancePlugin.Data") != null, "the published order");
            Assert.Null(Data(kitchenOrder, "ORDER_REVISION"));
            Assert.Null(ComboTag(kitchenOrder, tagged));
        }

        private static void WithKou(Action test)
        {
            var kouEnabled = Properties.Settings.Default["KouEnabled"];
            // Settings.Default is shared by the whole process, so the previous value is captured
            // here and put back in finally.
            Properties.Settings.Default["KouEnabled"] = true;
            try
            {
                test();
            }
            finally
            {
                Properties.Settings.Default["KouEnabled"] = kouEnabled;
                // Detaching the request log stops later tests from writing into this test's
                // writer.
                TestHost.Cloud.Log = null;
            }
        }

        private static (KitchenOrder KitchenOrder, Guid Tagged, Guid Untagged) AddComboOrder(int number)
        {
            var tagged = new OrderRootItem();
            var untagged = new OrderRootItem();
            var order = new Order
            {
                Number = number,
                OpenTime = DateTime.Now,
                Items = new[] { tagged, untagged },
                Combos = new[] { Combo("70000000-0000-0000-0000-000000000001", tagged), Combo("70000000-0000-0000-0000-000000000002", untagged) },
            };
            // BaseOrderItemId links each kitchen item to its order item; ComboTag later looks up
            // items by these order item ids.
            var kitchenOrder = new KitchenOrder { Number = number, Items = new[] { Item(tagged), Item(untagged) } };
            Host.AddOrUpdateOrder(order, kitchenOrder);
            return (kitchenOrder, tagged.Id, untagged.Id);
        }

        private static OrderCombo Combo(string sourceActionId, OrderRootItem item) =>
            new() { SourceActionId = new Guid(sourceActionId), OrderRootItemsByGroups = new Dictionary<Guid, Guid> { [Guid.NewGuid()] = item.Id } };

        private static KitchenOrderProductItem Item(OrderRootItem item) =>
            new() { BaseOrderItemId = item.Id, Product = new Product { Name = "Блин" }, Amount = 1, Kitchen = HotKitchen };

        private static string Data(KitchenOrder kitchenOrder, string key) =>
            PluginContext.Operations.TryGetKitchenOrderExternalDataByKey(kitchenOrder.Id, key);

        private static string ComboTag(KitchenOrder kitchenOrder, Guid orderItemId) =>
            PluginContext.Operations.GetKitchenOrderItemAllExternalData(kitchenOrder, orderItemId, false).TryGetValue("ComboTag", out var tag) ? tag : null;

        /// <summary>
        /// Counts over all the log lines the host has collected, so the total grows across
        /// successive updates within one test.
        /// </summary>
        private static int Skipped() => Host.LogLines.Count(line => line.Contains("Because this revision was too old."));
    }
}
