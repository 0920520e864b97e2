/*
 * Records and reads change history for orders and order items in the "OrderHistory" and
 * "OrderItemHistory" tables. Lookups by order pass the id as a string, so stored OrderId values
 * must use the same Guid text form. Inserts build their SQL text from QueryHelpers column names
 * and per-record value lists, and run it in a transaction with no Dapper parameters. The two
 * terminal queries use ROW_NUMBER windows to keep only the newest record per order or per item.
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

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories;

internal sealed class HistoryRepository : BaseRepository, IHistoryRepository
{
    #region Constructors

    public HistoryRepository(IDbContext dbContext, IPluginLogger logger) : base(dbContext, logger)
    {
    }

    #endregion

    #region Public methods

    public OrderHistory[] GetOrderHistory(Guid orderId)
    {
        const string getOrdersHistorySql = """

                                           SELECT *
                                           FROM "OrderHistory" oh
                                           WHERE oh.OrderId = @OrderId;
                                           """;

        // Returns every history row for the order, oldest or newest in whatever order the database
        // gives; no match gives an empty array.
        return GetData(connection =>
            connection.Query<OrderHistory>(getOrdersHistorySql, new { OrderId = orderId.ToString() }).ToArray());
    }

    public OrderItemHistory[] GetOrderItemsHistory(Guid orderId)
    {
        const string getOrderItemsHistorySql = """

                                               SELECT *
                                               FROM "OrderItemHistory" oih
                                               WHERE oih.OrderId = @OrderId;
                                               """;

        return GetData(connection =>
            connection.Query<OrderItemHistory>(getOrderItemsHistorySql, new { OrderId = orderId.ToString() })
                .ToArray());
    }

    public void Add(OrderHistory orderChangeRecord)
    {
        // ColumnNames and GetColumnValues must list columns in the same order, because the values
        // group is matched to the column list by position.
        var insertOrderHistorySql = $"""

                                     INSERT INTO "OrderHistory"
                                     ({QueryHelpers<OrderHistory>.ColumnNames})
                                     VALUES
                                     {QueryHelpers<OrderHistory>.GetColumnValues(orderChangeRecord)}
                                     """;

        // Parameters are null because the values are already in the SQL text produced by
        // GetColumnValues.
        ActionWithTransaction((connection, transaction) => { connection.Execute(insertOrderHistorySql, null, transaction); });
    }

    public void AddMany(IEnumerable<OrderItemHistory> orderItemChangeRecords)
    {
        // Each record becomes one values group, and the groups are joined with ",\n" into a single
        // multi-row insert. An empty sequence leaves nothing after VALUES, so callers must pass at
        // least one record.
        var insertOrderItemsHistorySql = $"""

                                          INSERT INTO "OrderItemHistory" 
                                          ({QueryHelpers<OrderItemHistory>.ColumnNames})
                                          VALUES
                                          {string.Join(",\n", orderItemChangeRecords.Select(QueryHelpers<OrderItemHistory>.GetColumnValues))}
                                          """;

        // One statement inserts the whole batch inside one transaction.
        ActionWithTransaction((connection, transaction) => { connection.Execute(insertOrderItemsHistorySql, null, transaction); });
    }

    #endregion

    #region Implementation of IHistoryRepository

    /// <summary>
    /// The inner query numbers each order's rows for this terminal newest Date first, and rn = 1
    /// keeps only the latest row per order. The outer query sorts those rows by Date and keeps
    /// ordersCount of them. For example, order A has rows at 10:00 and 10:05 and order B has a row
    /// at 10:02; with ordersCount 1 the result is only A's 10:05 row. Because this is an explicit
    /// interface implementation, it can only be called through IHistoryRepository.
    /// </summary>
    OrderHistory[] IHistoryRepository.GetTerminalLastOrdersData(string terminalCode, int ordersCount)
    {
        const string getOrdersHistoryDataSql = """

                                               SELECT *
                                               FROM (
                                                   SELECT *,
                                                          ROW_NUMBER() OVER (PARTITION BY OrderId ORDER BY Date DESC) AS rn
                                                   FROM "OrderHistory"
                                                   WHERE TerminalCode = @TerminalCode
                                               ) oh
                                               WHERE oh.rn = 1
                                               ORDER BY oh.Date DESC
                                               LIMIT @OrdersCount;
                                               """;

        return GetData(connection =>
            connection.Query<OrderHistory>(getOrdersHistoryDataSql,
                new { TerminalCode = terminalCode, OrdersCount = ordersCount }).ToArray());
    }

    OrderItemHistory[] IHistoryRepository.GetTerminalLastOrderItemsData(string terminalCode, Guid orderId)
    {
        // Partitions by ItemId within one order and terminal, so each item yields its latest row.
        // No outer ORDER BY is applied, so the order of the result is left to the database.
        const string getOrderItemsHistoryDataSql = """

                                                   SELECT *
                                                   FROM (
                                                       SELECT *, ROW_NUMBER() OVER (PARTITION BY ItemId ORDER BY Date DESC) AS rn
                                                       FROM "OrderItemHistory"
                                                       WHERE TerminalCode = @TerminalCode
                                                       AND OrderId = @OrderId
                                                   ) oih
                                                   WHERE oih.rn = 1
                                                   """;

        return GetData(connection =>
            connection.Query<OrderItemHistory>(getOrderItemsHistoryDataSql,
                new { TerminalCode = terminalCode, OrderId = orderId.ToString() }).ToArray());
    }

    #endregion
}
