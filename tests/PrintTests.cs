/*
 * Checks what the print stage sends to printers. FillHost registers the grill-slip tag group, the
 * hot kitchen and the two printing sections; AddOrder places order number 17 on the host. Prints
 * gathers the texts printed for one section with the whitespace between tags removed. Each test
 * polls the print count with TestHost.WaitFor and then matches lines and markup in the printed
 * documents.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.StandIn;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    /// <summary>
    /// Grill slips and pick lists printed for orders routed to the printing terminals of the
    /// example's configuration: GRILL2 (special grill) and EXPO1 (pick list).
    /// </summary>
    public sealed class PrintTests
    {
        private static readonly Guid HotKitchen = new("10000000-0000-0000-0000-000000000001");
        private static readonly Guid GrillPrinting = new("60000000-0000-0000-0000-000000000001");
        private static readonly Guid ExpoPrinting = new("60000000-0000-0000-0000-000000000002");

        /// <summary>
        /// An item gets a grill slip when its product carries this group with the value "Yes".
        /// </summary>
        private readonly ProductTagGroup _grillSlipTag = new() { Name = "PrintGrillSlip" };
        private readonly RestaurantSection _hotKitchen = new() { Id = HotKitchen };

        [Fact]
        public void GrillSlipIsPrintedOnceAndCancelledWhenItsItemIsRemoved()
        {
            var onion = new Product { Name = "Лук" };
            var cheese = new Product { Name = "Сыр" };
            // The onion is a default modifier (DefaultAmount 1) sent with zero amount, and the
            // cheese is added at amount 2, so the slip should have one removal line and one
            // addition line.
            var burger = new KitchenOrderProductItem
            {
                Product = new Product
                {
                    Name = "Бургер",
                    ProductTags = new[] { new ProductTag { Group = _grillSlipTag, Value = "Yes" } },
                    GroupModifiers = new[] { new GroupModifier { Items = new[] { new ChildModifier { Product = onion, DefaultAmount = 1 }, new ChildModifier { Product = cheese } } } }
                },
                Amount = 1,
                Kitchen = _hotKitchen,
                Modifiers = new[] { new KitchenOrderModifierItem { Product = cheese, Amount = 2, Kitchen = _hotKitchen } },
                ZeroAmountModifiersData = new[] { new KitchenOrderZeroAmountModifierData { Product = onion } }
            };
            // FillHost is handed to StartPlugin to fill the host's tag groups and sections.
            using var plugin = TestHost.StartPlugin(FillHost);
            var (order, kitchenOrder) = AddOrder("DELIVERY", burger);

            TestHost.WaitFor(() => Prints(GrillPrinting).Length == 1, "the grill slip");
            var slip = Prints(GrillPrinting)[0];
            Assert.Contains("1 x Бургер", slip);
            Assert.Contains("БЕЗ Лук", slip);
            Assert.Contains("ДОБАВИТЬ 2 Сыр", slip);
            Assert.DoesNotContain("ОТМЕНА", slip);

            // Paying passes the order through the pipeline again with the burger unchanged; the
            // order is published after the print stage.
            order.ProcessedPaymentsSum = order.ResultSum;
            Host.AddOrUpdateOrder(order, kitchenOrder);
            TestHost.WaitFor(() => Host.ExternalNotifications.Any(n => n.Data.Contains("\"paid\":true")), "the paid order");
            // Still one grill slip, so an unchanged burger is not printed again; by now the pick
            // list has been printed once.
            Assert.Single(Prints(GrillPrinting));
            Assert.Single(Prints(ExpoPrinting));

            // Deleting the item produces a second slip, marked as a cancellation, that repeats the
            // item's modifiers.
            burger.Deleted = true;
            Host.AddOrUpdateOrder(order, kitchenOrder);
            TestHost.WaitFor(() => Prints(GrillPrinting).Length == 2, "the cancellation slip");
            Assert.Contains("***ОТМЕНА***", Prints(GrillPrinting)[1]);
            Assert.Contains("ДОБАВИТЬ 2 Сыр", Prints(GrillPrinting)[1]);
        }

        [Fact]
        public void PickListIsPrintedForAnOrderRoutedToAPickListTerminal()
        {
            var fries = new KitchenOrderProductItem
            {
                Product = new Product { Name = "Картофель фри" },
                Amount = 2,
                Kitchen = _hotKitchen,
                Modifiers = new[] { new KitchenOrderModifierItem { Product = new Product { Name = "Соус" }, Amount = 1, Kitchen = _hotKitchen } }
            };
            var soup = new KitchenOrderProductItem { Product = new Product { Name = "Суп" }, Amount = 1, Kitchen = _hotKitchen };
            using var plugin = TestHost.StartPlugin(FillHost);
            // No origin and no item with the grill-slip tag, so only the pick list is expected.
            AddOrder(null, fries, soup);

            TestHost.WaitFor(() => Prints(ExpoPrinting).Length == 1, "the pick list");
            var pickList = Prints(ExpoPrinting)[0];
            Assert.Contains("ЗАКАЗ: 17", pickList);
            // With the whitespace between tags removed, a row reads as consecutive <ct> cells:
            // amount, an empty cell, then the name.
            Assert.Contains("<ct>2</ct><ct /><ct>Картофель фри</ct>", pickList);
            Assert.Contains("+ 1 Соус", pickList);
            Assert.Contains("<ct>Суп</ct>", pickList);
            // The section's name and code appear together in one row.
            Assert.Contains("<ct>Горячий цех, зал</ct><ct>HOT</ct>", pickList);
            Assert.Empty(Prints(GrillPrinting));
        }

        private void FillHost()
        {
            Host.ProductTagGroups.Add(_grillSlipTag);
            Host.RestaurantSections.Add(_hotKitchen);
            // The printing sections are registered by id only; Prints matches printed documents to
            // them through the printer's section id.
            Host.RestaurantSections.Add(new RestaurantSection { Id = GrillPrinting });
            Host.RestaurantSections.Add(new RestaurantSection { Id = ExpoPrinting });
        }

        private static (Order, KitchenOrder) AddOrder(string origin, params KitchenOrderProductItem[] items)
        {
            var order = new Order { Number = 17, ResultSum = 100, OpenTime = DateTime.Now };
            var kitchenOrder = new KitchenOrder { Number = 17, OriginName = origin, Items = items };
            Host.AddOrUpdateOrder(order, kitchenOrder);
            return (order, kitchenOrder);
        }

        /// <summary>
        /// The documents printed on the section's printer, without the indentation between tags.
        /// </summary>
        private static string[] Prints(Guid section) =>
            Host.Prints.Where(p => p.Printer.Section?.Id == section).Select(p => Regex.Replace(p.Text, @">\s+<", "><")).ToArray();
    }
}
