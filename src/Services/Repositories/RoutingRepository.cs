/*
 * Stores and reads kitchen-terminal routing for orders: each OrderTerminalRouting row owns zero or
 * more OrderItemRouting rows, linked by OrderTerminalRoutingId. Writes go through
 * ActionWithTransaction, so a parent row and its item rows are written on one shared transaction,
 * and reads go through GetData. Inserts put literal VALUES lists built by QueryHelpers into the
 * SQL text. Updates, lookups and deletes instead pass Dapper parameters, with Guids converted to
 * strings. GetWithItemsRouting rebuilds the parent-to-items shape from a flat LEFT JOIN.
 */
#pragma warning disable CA1416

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

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories;

/// <summary>
/// Репозиторий для работы с таблицей "OrderTerminalRouting"
/// </summary>
internal sealed class RoutingRepository : BaseRepository, IRoutingRepository
{
    public RoutingRepository(IDbContext dbContext, IPluginLogger logger) : base(dbContext, logger) { }

    #region IRoutingRepository

    /// <inheritdoc />
    public void Add(OrderTerminalRouting orderTerminalRouting)
    {
        // The values are embedded in the SQL text by QueryHelpers, so Execute below receives no
        // parameter object.
        var insertOrderTerminalRoutingSql = $"""

                                             INSERT INTO "OrderTerminalRouting"
                                             ({QueryHelpers<OrderTerminalRouting>.ColumnNames})
                                             VALUES
                                             {QueryHelpers<OrderTerminalRouting>.GetColumnValues(orderTerminalRouting)}
                                             
                                             """;

        // The parent row is inserted before its items, so the item rows' OrderTerminalRoutingId
        // points at a row already written on the same transaction.
        ActionWithTransaction((connection, transaction) =>
        {
            connection.Execute(insertOrderTerminalRoutingSql, null, transaction);
            
            // An empty item list is skipped because it would produce an INSERT with nothing after
            // VALUES.
            if (orderTerminalRouting.ItemRouting.Count != 0)
            {
                InsertOrderItemsRouting(orderTerminalRouting, connection, transaction);
            }
        });
    }

    /// <summary>
    /// Выполняет запрос на получение маршрутов заказа и позиций блюд с роутингом, связанных с этим заказом
    /// </summary>
    /// <param name="orderId">id заказа</param>
    /// <returns>Маршруты заказа и позиций блюд с роутингом</returns>
    public OrderTerminalRouting[] GetWithItemsRouting(Guid orderId)
    {
        // The LEFT JOIN gives one row per item, or one row with empty item columns for a route
        // without items. Dapper's default split on "Id" starts the OrderItemRouting part at the
        // second Id column, the one from oir.
        const string getOrderTerminalsRoutingSql =
            """

            SELECT *
            FROM "OrderTerminalRouting" otr
            LEFT JOIN "OrderItemRouting" oir 
                ON otr.Id = oir.OrderTerminalRoutingId
            WHERE otr.OrderId = @OrderId;

            """;

        // Dapper builds a new OrderTerminalRouting for every row, so the map yields one parent
        // instance per row holding at most one item. For example, route A with items x and y gives
        // two A instances, [x] and [y], which the GroupBy below merges into one A holding [x, y].
        return GetData(connection =>
        {
            return connection
                .Query<OrderTerminalRouting, OrderItemRouting, OrderTerminalRouting>(
                    getOrderTerminalsRoutingSql,
                    (orderTerminalRouting, orderItemRouting) =>
                    {
                        // A freshly mapped instance has no list yet, and later code relies on
                        // ItemRouting being non-null.
                        if (orderTerminalRouting.ItemRouting == null)
                        {
                            orderTerminalRouting.SetOrderItemRouting(new List<OrderItemRouting>());
                        }

                        // A null item means the join found no item row, so the parent keeps an
                        // empty list.
                        if (orderItemRouting == null) return orderTerminalRouting;

                        orderTerminalRouting.AddItemRouting(orderItemRouting);
                        return orderTerminalRouting;
                    },
                    new { OrderId = orderId.ToString() }
                )
                .GroupBy(o => o.Id)
                .Select(g =>
                {
                    // The first instance of each group is kept, and its single-item list is
                    // replaced below by the merged one.
                    var orderTerminalWithItemRouting = g.First();

                    // Each instance holds exactly one item from its own row, hence Single.
                    // Instances with no item are filtered out, so a route without items ends with
                    // an empty list.
                    var itemsRouting = g
                        .Where(o => o.ItemRouting is { Count: > 0 })
                        .Select(o => o.ItemRouting.Single())
                        .ToList();
                    
                    orderTerminalWithItemRouting.SetOrderItemRouting(itemsRouting);
                    return orderTerminalWithItemRouting;
                })
                .ToArray();
        });
    }

    /// <inheritdoc />
    public void Update(IEnumerable<OrderTerminalRouting> orderTerminalRoutings)
    {
        // Only the mutable columns are changed: TerminalCode, NextOrderStatus and ViewMode on
        // routes, and NextItemStatus on items. Items absent from the table are not inserted here.
        ActionWithTransaction((connection, transaction) =>
        {
            UpdateOrderTerminalRouting(connection, transaction, orderTerminalRoutings);

            var itemsRouting = GetItemsRouting(orderTerminalRoutings);

            if (itemsRouting.Length != 0)
            {
                UpdateOrderItemsRouting(connection, transaction, itemsRouting);
            }
        });
    }

    /// <inheritdoc />
    public void AddMany(IEnumerable<OrderTerminalRouting> orderTerminalRoutings)
    {
        // All routes go in one multi-row INSERT, then all their items in a second, both on the
        // same transaction, with routes first so item rows refer to existing routes.
        ActionWithTransaction((connection, transaction) =>
        {
            AddManyOrderTerminalRouting(connection, transaction, orderTerminalRoutings);

            var itemsRouting = GetItemsRouting(orderTerminalRoutings);

            if (itemsRouting.Length != 0)
            {
                AddManyOrderItemsRouting(connection, transaction, itemsRouting);
            }
        });
    }

    /// <inheritdoc />
    public Guid[] GetKitchenOrderIdsByTerminalCodes(IEnumerable<string> terminalCodes)
    {
        // Filtering by TerminalCode happens inside the subquery, before ranking, so rn = 1 only
        // removes duplicates. An order with a newer row at K1 and an older one at K2 is still
        // returned for [K2]. Dapper expands the IN list into one parameter per code.
        const string getKitchenOrderIdsSql =
            """

            SELECT OrderId
            FROM (
                SELECT *,
                       ROW_NUMBER() OVER (PARTITION BY OrderId ORDER BY DateCreated DESC) AS rn
                FROM "OrderTerminalRouting"
                WHERE TerminalCode IN @TerminalCodes
            ) oh
            WHERE oh.rn = 1

            """;

        return GetData(connection =>
            connection.Query<Guid>(getKitchenOrderIdsSql, new { TerminalCodes = terminalCodes }).ToArray()
        );
    }
    /// <inheritdoc />
    public void Remove(Guid orderId)
    {
        // This statement deletes OrderTerminalRouting rows only and issues no delete on
        // OrderItemRouting.
        const string removeOrderTerminalRoutingSql =
            """

            DELETE FROM "OrderTerminalRouting"
            WHERE OrderId = @OrderId

            """;

        // The id is passed as a string, as in every parameterized query of this class.
        var queryParams = new { OrderId = orderId.ToString() };
        ActionWithTransaction((connection, transaction) => 
            connection.Execute(removeOrderTerminalRoutingSql, queryParams, transaction)
        );
    }

    /// <inheritdoc />
    public bool HasAny(Guid orderId)
    {
        // ExecuteScalar<bool> turns the count into a flag: 0 gives false and any positive count
        // gives true.
        const string hasAnyOrderTerminalRoutingSql =
            """

            SELECT COUNT(1)
            FROM "OrderTerminalRouting"
            WHERE OrderId = @OrderId

            """;

        return GetData(connection =>
        {
            return connection.ExecuteScalar<bool>(hasAnyOrderTerminalRoutingSql, new { OrderId = orderId.ToString() });
        });
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Flattens the item lists of all routes into one array, in route order.
    /// </summary>
    private static OrderItemRouting[] GetItemsRouting(IEnumerable<OrderTerminalRouting> orderTerminalRoutings) =>
        orderTerminalRoutings.SelectMany(otr => otr.ItemRouting).ToArray();

    /// <summary>
    /// Builds one multi-row INSERT. For two items the VALUES part is "(...),\n(...)". Add calls
    /// this only for a non-empty list.
    /// </summary>
    private static void InsertOrderItemsRouting(
        OrderTerminalRouting orderTerminalRouting, IDbConnection connection, IDbTransaction transaction)
    {
        var insertOrderItemRoutingSql =
            $"""

             INSERT INTO "OrderItemRouting" 
             ({QueryHelpers<OrderItemRouting>.ColumnNames})
             VALUES
             {string.Join(",\n", orderTerminalRouting.ItemRouting.Select(QueryHelpers<OrderItemRouting>.GetColumnValues))}

             """;

        connection.Execute(insertOrderItemRoutingSql, null, transaction);
    }


    /// <summary>
    /// Dapper runs the statement once for each element of the parameter sequence, so every item
    /// gets its own UPDATE matched by Id.
    /// </summary>
    private static void UpdateOrderItemsRouting(
        IDbConnection connection, IDbTransaction transaction, OrderItemRouting[] itemsRouting)
    {
        const string updateOrderItemsRouting =
            """

            UPDATE "OrderItemRouting"
            SET NextItemStatus = @NextItemStatus
            WHERE Id = @Id;
            """;

        var queryParams = itemsRouting.Select(oir => new
        {
            Id = oir.Id.ToString(),
            oir.NextItemStatus
        });

        connection.Execute(updateOrderItemsRouting, queryParams, transaction);
    }

    /// <summary>
    /// Runs one UPDATE per route, matched by Id. The Id itself and the other columns stay as
    /// stored.
    /// </summary>
    private static void UpdateOrderTerminalRouting(
        IDbConnection connection, IDbTransaction transaction, IEnumerable<OrderTerminalRouting> orderTerminalRoutings)
    {
        const string updateOrderTerminalSql =
            """

            UPDATE "OrderTerminalRouting" 
            SET 
                TerminalCode = @TerminalCode, 
                NextOrderStatus = @NextOrderStatus,
                ViewMode = @ViewMode
            WHERE Id = @Id;
            """;

        var queryParams = orderTerminalRoutings.Select(o => new
        {
            Id = o.Id.ToString(),
            o.TerminalCode,
            o.NextOrderStatus,
            o.ViewMode
        });

        connection.Execute(updateOrderTerminalSql, queryParams, transaction);
    }

    /// <summary>
    /// All routes are joined into a single VALUES list, so one statement inserts them together.
    /// </summary>
    private static void AddManyOrderTerminalRouting(
        IDbConnection connection, IDbTransaction transaction, IEnumerable<OrderTerminalRouting> orderTerminalRoutings)
    {
        var insertOrderTerminalRoutingSql =
            $"""

             INSERT INTO "OrderTerminalRouting" 
             ({QueryHelpers<OrderTerminalRouting>.ColumnNames})
             VALUES
             {string.Join(",\n", orderTerminalRoutings.Select(QueryHelpers<OrderTerminalRouting>.GetColumnValues))}

             """;

        connection.Execute(insertOrderTerminalRoutingSql, null, transaction);
    }

    /// <summary>
    /// This is the item counterpart of AddManyOrderTerminalRouting, inserting every flattened item
    /// in one statement.
    /// </summary>
    private static void AddManyOrderItemsRouting(
        IDbConnection connection, IDbTransaction transaction, OrderItemRouting[] itemsRouting)
    {
        var insertOrderItemRoutingSql =
            $"""

             INSERT INTO "OrderItemRouting" 
             ({QueryHelpers<OrderItemRouting>.ColumnNames})
             VALUES
             {string.Join(",\n", itemsRouting.Select(QueryHelpers<OrderItemRouting>.GetColumnValues))};

             """;

        connection.Execute(insertOrderItemRoutingSql, null, transaction);
    }

    #endregion
}
