/*
 * Stores orders and their items through Dapper and reads them back as orders with filled item
 * lists. Add and Update each run every statement inside one ActionWithTransaction callback,
 * sharing its connection and transaction. Add writes the order row and then all items in one
 * multi-row INSERT. Update rewrites the order's columns and then brings the item rows in line with
 * the order's current list. The reads LEFT JOIN Order to OrderItem, so Dapper yields one Order per
 * row, and GetResultOrders merges those rows back into one order per Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Helpers;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories
{
    internal sealed class OrderRepository : BaseRepository, IOrderRepository
    {
        public OrderRepository(IDbContext dbContext, IPluginLogger logger)
            : base(dbContext, logger)
        {
        }

        public void Add(Order order)
        {
            // The VALUES clause is text built by QueryHelpers from this order, so the statement
            // runs without a parameter object.
            var insertOrderSql = $@"
INSERT INTO ""Order""
({QueryHelpers<Order>.ColumnNames})
VALUES
{QueryHelpers<Order>.GetColumnValues(order)}
";

            ActionWithTransaction((connection, transaction) =>
            {
                connection.Execute(insertOrderSql, transaction: transaction);

                // With no items, string.Join would leave an empty VALUES clause, so the item
                // insert is skipped.
                if (order.OrderItems.Count > 0)
                {
                    InsertOrderItems(order, connection, transaction);
                }
            });
        }

        public Order GetOrderWithItems(Guid orderId)
        {
            const string getOrderDataSql = @"
SELECT *
FROM ""Order"" o
LEFT JOIN ""OrderItem"" oi ON o.Id = oi.OrderId
WHERE o.Id = @Id;
";

            // The result is materialised inside the GetData callback, while the connection is
            // still in use; FirstOrDefault returns null when no order has this Id.
            return GetData(connection => GetResultOrders(connection.Query<Order, OrderItem, Order>(
                    getOrderDataSql,
                    map: (order, orderItem) =>
                    {
                        SetOrderListsIfNull(order);
                        // An order with no items still comes back as one row, whose item columns
                        // are null, and Dapper maps that to a null orderItem.
                        if (orderItem is null)
                        {
                            return order;
                        }

                        // Dapper builds a new Order for each row, so this list holds exactly one
                        // item, which GetResultOrders relies on.
                        order.OrderItems.Add(orderItem);
                        return order;
                    },
                    new { Id = orderId.ToString() }))
                .FirstOrDefault());
        }

        public void Update(Order order)
        {
            ActionWithTransaction((connection, transaction) =>
            {
                UpdateOrder(connection, transaction, order);

                // An empty list removes every item row for the order. Otherwise the current items
                // are inserted or updated, and then any stored row whose Id is not in the list is
                // deleted.
                if (order.OrderItems.Count == 0)
                {
                    DeleteOrderItems(connection, transaction, order);
                }
                else
                {
                    UpsertOrderItems(connection, transaction, order);
                    DeleteRemovedOrderItems(connection, transaction, order);
                }
            });
        }

        public Order[] GetOrdersWithItems(IEnumerable<Guid> orderIds)
        {
            const string getOrdersSql = @"
SELECT *
FROM ""Order"" o
LEFT JOIN ""OrderItem"" oi ON o.Id = oi.OrderId
WHERE o.Id IN @Id;
";

            return GetData(connection => GetResultOrders(connection.Query<Order, OrderItem, Order>(
                        getOrdersSql,
                        map: (order, orderItem) =>
                        {
                            SetOrderListsIfNull(order);
                            if (orderItem is null)
                            {
                                return order;
                            }

                            order.OrderItems.Add(orderItem);
                            return order;
                        },
                        new { Id = orderIds.Select(id => id.ToString()) }))
                    .ToArray());
        }

        private static void InsertOrderItems(Order order, IDbConnection connection, IDbTransaction transaction)
        {
            // Each item's value tuple is joined with commas, so N items are written in a single
            // statement.
            var insertOrderItemsSql = $@"
INSERT INTO ""OrderItem"" 
({QueryHelpers<OrderItem>.ColumnNames})
VALUES
" + string.Join(",\n", order.OrderItems.Select(QueryHelpers<OrderItem>.GetColumnValues)) + "\n";
            connection.Execute(insertOrderItemsSql, transaction: transaction);
        }

        private static void SetOrderListsIfNull(Order order)
        {
            if (order.OrderItems is null)
            {
                // This guarantees the map callback can always call Add on the list.
                order.SetOrderItems(new List<OrderItem>());
            }
        }

        private static void DeleteOrderItems(IDbConnection connection, IDbTransaction transaction, Order order)
        {
            const string deleteOrderItemsSql = @"
DELETE FROM ""OrderItem"" 
WHERE OrderId = @OrderId;";
            var param = new { OrderId = order.Id.ToString() };
            connection.Execute(deleteOrderItemsSql, param, transaction: transaction);
        }

        private static void UpsertOrderItems(IDbConnection connection, IDbTransaction transaction, Order order)
        {
            // On an Id collision, the columns listed below are overwritten with the incoming row
            // (excluded). OrderId is not in that list, so an existing item keeps the order it
            // already belongs to.
            var insertOrderItemsSql = $@"
INSERT INTO ""OrderItem""
({QueryHelpers<OrderItem>.ColumnNames})
VALUES
" + string.Join(",\n", order.OrderItems.Select(QueryHelpers<OrderItem>.GetColumnValues)) + @"
ON CONFLICT(Id) DO UPDATE SET
    ProductId = excluded.ProductId,
    ProductQuantity = excluded.ProductQuantity,
    Name = excluded.Name,
    ProcessingStatus = excluded.ProcessingStatus,
    IsDeleted = excluded.IsDeleted,
    IsModifier = excluded.IsModifier,
    IsSeparate = excluded.IsSeparate;";

            connection.Execute(insertOrderItemsSql, transaction: transaction);
        }

        private static void DeleteRemovedOrderItems(IDbConnection connection, IDbTransaction transaction, Order order)
        {
            const string deleteRemovedOrderItemsSql = @"
DELETE FROM ""OrderItem""
WHERE OrderId = @OrderId
  AND Id NOT IN @Ids;";

            // Only called with a non-empty list; Dapper expands Ids into the NOT IN list.
            connection.Execute(deleteRemovedOrderItemsSql, new
            {
                OrderId = order.Id.ToString(),
                Ids = order.OrderItems.Select(i => i.Id.ToString()).ToList()
            }, transaction: transaction);
        }

        private static void UpdateOrder(IDbConnection connection, IDbTransaction transaction, Order order)
        {
            const string updateOrderSql = @"
UPDATE ""Order"" 
SET 
    OrderNumber = @OrderNumber,
    OrderStatus = @OrderStatus,
    State = @State,
    SkipCar = @SkipCar,
    IsParked = @IsParked,
    SkipForward = @SkipForward
WHERE Id = @Id;";

            // Booleans are written as 1 or 0.
            connection.Execute(updateOrderSql, new
            {
                Id = order.Id.ToString(),
                order.OrderNumber,
                order.OrderStatus,
                order.State,
                SkipCar = order.SkipCar ? 1 : 0,
                IsParked = order.IsParked ? 1 : 0,
                SkipForward = order.SkipForward ? 1 : 0
            }, transaction: transaction);
        }

        /// <summary>
        /// Example: an order with items A and B returns two rows, each an Order holding one item;
        /// these form one group, and the first instance keeps [A, B]. An itemless order's row has
        /// an empty list, is filtered out, and ends with an empty list. Evaluation is deferred
        /// until the caller enumerates.
        /// </summary>
        private static IEnumerable<Order> GetResultOrders(IEnumerable<Order> orders)
            => orders.GroupBy(o => o.Id).Select(g =>
            {
                var order = g.First();
                // Single would throw if an instance held more than one item; the map callback adds
                // at most one per row.
                var orderItems = g.Where(o => o.OrderItems is not null && o.OrderItems.Count > 0)
                    .Select(o => o.OrderItems.Single())
                    .ToList();

                order.SetOrderItems(orderItems);
                return order;
            });
    }
}
