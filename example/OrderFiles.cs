using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsExample
{
    /// <summary>
    /// Turns order files (example/data/order-*.json) into the host's orders and kitchen orders.
    /// A file whose number was seen before changes that order: its items are matched by position
    /// (the same item keeps its ids) and new ones are added; statuses the file leaves out stay as
    /// they are. Sections, tag groups and products are taken from the host by id or name, and
    /// added to it when unknown.
    /// </summary>
    internal sealed class OrderFiles
    {
        private readonly Dictionary<int, (Order Order, KitchenOrder KitchenOrder)> _orders = new();
        private readonly Dictionary<Guid, Product> _products = new();

        /// <summary>Adds or changes the order the file describes; returns its kitchen order.</summary>
        public KitchenOrder Apply(string path)
        {
            var file = JsonConvert.DeserializeObject<OrderFile>(File.ReadAllText(path));
            if (!_orders.TryGetValue(file.Number, out var stored))
            {
                stored = (new Order { Number = file.Number, OpenTime = DateTime.Now }, new KitchenOrder { Number = file.Number });
                _orders.Add(file.Number, stored);
            }

            var (order, kitchenOrder) = stored;
            order.Status = file.Status;
            order.ResultSum = file.Sum;
            order.ProcessedPaymentsSum = file.Paid;
            order.CloseTime = file.Status == OrderStatus.Closed ? order.CloseTime ?? DateTime.Now : null;
            order.Payments = file.Payments.Select(payment => new PaymentItem
            {
                Type = new PaymentType { Id = payment.Type, Name = payment.Name, Kind = payment.Kind },
            }).ToArray();
            foreach (var data in file.ExternalData)
            {
                order.ExternalData[data.Key] = new ExternalDataItem(data.Value, true);
            }

            kitchenOrder.OriginName = file.Source;
            kitchenOrder.OrderType = file.OrderType is { } orderType ? new OrderType { Id = orderType } : null;
            kitchenOrder.ProcessingStatus = file.KitchenStatus ?? kitchenOrder.ProcessingStatus;

            var rootItems = order.Items.Cast<OrderRootItem>().ToList();
            var items = kitchenOrder.Items.Cast<KitchenOrderProductItem>().ToList();
            for (var i = 0; i < file.Items.Count; i++)
            {
                if (i == items.Count)
                {
                    rootItems.Add(new OrderRootItem { PrintTime = DateTime.Now });
                    items.Add(new KitchenOrderProductItem { BaseOrderItemId = rootItems[i].Id, PrintTime = DateTime.Now });
                }

                var item = file.Items[i];
                rootItems[i].Deleted = items[i].Deleted = item.Deleted;
                items[i].Product = GetProduct(item);
                items[i].Kitchen = GetSection(item.CookingPlace);
                items[i].Amount = item.Amount;
                items[i].ProcessingStatus = item.Status ?? items[i].ProcessingStatus;
                var modifiers = items[i].Modifiers.Cast<KitchenOrderModifierItem>().ToList();
                for (var j = 0; j < item.Modifiers.Count; j++)
                {
                    if (j == modifiers.Count)
                    {
                        modifiers.Add(new KitchenOrderModifierItem());
                    }

                    var modifier = item.Modifiers[j];
                    modifiers[j].Product = GetProduct(modifier);
                    modifiers[j].Kitchen = GetSection(modifier.CookingPlace);
                    modifiers[j].Amount = modifier.Amount;
                    modifiers[j].Deleted = modifier.Deleted;
                    modifiers[j].ProcessingStatus = modifier.Status ?? modifiers[j].ProcessingStatus;
                }

                items[i].Modifiers = modifiers;
            }

            order.Items = rootItems;
            kitchenOrder.Items = items;
            order.Combos = file.Combos.Select(combo => new OrderCombo
            {
                SourceActionId = combo.SourceActionId,
                OrderRootItemsByGroups = combo.Groups.ToDictionary(group => group.Key, group => rootItems[group.Value].Id),
            }).ToArray();
            Host.AddOrUpdateOrder(order, kitchenOrder);
            return kitchenOrder;
        }

        /// <summary>The product of the item, with its tags and, for a dish, its modifiers at their default amounts.</summary>
        private Product GetProduct(ItemFile item)
        {
            if (!_products.TryGetValue(item.Product, out var product))
            {
                _products.Add(item.Product, product = new Product { Id = item.Product });
            }

            product.Name = item.Name;
            product.ProductTags = item.Tags.Select(tag => new ProductTag { Group = GetTagGroup(tag.Key), Value = tag.Value }).ToArray();
            if (item.Modifiers.Count > 0)
            {
                product.GroupModifiers = new[]
                {
                    new GroupModifier
                    {
                        Items = item.Modifiers.Select(modifier => new ChildModifier { Product = GetProduct(modifier), DefaultAmount = modifier.DefaultAmount }).ToArray(),
                    },
                };
            }

            return product;
        }

        private static RestaurantSection GetSection(Guid id)
        {
            var section = Host.RestaurantSections.OfType<RestaurantSection>().FirstOrDefault(s => s.Id == id);
            if (section == null)
            {
                Host.RestaurantSections.Add(section = new RestaurantSection { Id = id });
            }

            return section;
        }

        private static ProductTagGroup GetTagGroup(string name)
        {
            var group = Host.ProductTagGroups.OfType<ProductTagGroup>().FirstOrDefault(g => g.Name == name);
            if (group == null)
            {
                Host.ProductTagGroups.Add(group = new ProductTagGroup { Name = name });
            }

            return group;
        }

        private sealed class OrderFile
        {
            public int Number { get; set; }

            public OrderStatus Status { get; set; }

            public decimal Sum { get; set; }

            /// <summary>The processed payments' sum; equal to Sum means paid.</summary>
            public decimal Paid { get; set; }

            public List<PaymentFile> Payments { get; set; } = new();

            public Guid? OrderType { get; set; }

            /// <summary>The kitchen order's origin name (e.g. DELIVERY).</summary>
            public string Source { get; set; }

            public KitchenOrderProcessingStatus? KitchenStatus { get; set; }

            /// <summary>The order's external data (written by other plug-ins in a real host).</summary>
            public Dictionary<string, string> ExternalData { get; set; } = new();

            public List<ItemFile> Items { get; set; } = new();

            public List<ComboFile> Combos { get; set; } = new();
        }

        private sealed class ItemFile
        {
            public Guid Product { get; set; }

            public string Name { get; set; }

            public Guid CookingPlace { get; set; }

            public decimal Amount { get; set; } = 1;

            public KitchenOrderItemProcessingStatus? Status { get; set; }

            public bool Deleted { get; set; }

            /// <summary>Product tags: tag group name to value.</summary>
            public Dictionary<string, string> Tags { get; set; } = new();

            /// <summary>For a modifier: its amount in the dish's recipe.</summary>
            public int DefaultAmount { get; set; }

            public List<ItemFile> Modifiers { get; set; } = new();
        }

        private sealed class PaymentFile
        {
            public Guid Type { get; set; }

            public string Name { get; set; }

            public PaymentTypeKind Kind { get; set; }
        }

        private sealed class ComboFile
        {
            public Guid SourceActionId { get; set; }

            /// <summary>Combo group id to the position of its item in the order's items.</summary>
            public Dictionary<Guid, int> Groups { get; set; } = new();
        }
    }
}
