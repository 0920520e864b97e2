/*
 * Keeps one slip record per order item and terminal in the "OrderItemSlip" table, holding the
 * item's hash and the date it was written. Get looks up the record for an (item, terminal) pair.
 * Upsert inserts the record or overwrites it inside a transaction. Both methods pass the item id
 * as a string, so lookups match what was stored.
 */
using System;
using Dapper;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories;

public sealed class OrderItemSlipRepository : BaseRepository, IOrderItemSlipRepository
{
    public OrderItemSlipRepository(IDbContext dbContext, IPluginLogger logger) : base(dbContext, logger)
    {
    }

    #region Implementation of IOrderItemSlipRepository

    public OrderItemSlip? Get(Guid kitchenOrderItemId, string terminalCode)
    {
        const string getOrderItemSlipSql = """

                                           SELECT *
                                           FROM "OrderItemSlip" ois
                                           WHERE ois.OrderItemId = @OrderItemId 
                                           AND ois.TerminalCode = @TerminalCode
                                           """;

        // Yields null when no record exists for this item and terminal pair.
        return GetData(connection =>
            connection.QueryFirstOrDefault<OrderItemSlip>(getOrderItemSlipSql,
                new { OrderItemId = kitchenOrderItemId.ToString(), TerminalCode = terminalCode }));
    }

    public void Upsert(OrderItemSlip printedItemData)
    {
        // The conflict target needs a unique key on (OrderItemId, TerminalCode). Unlike the
        // balance-result upsert, both ItemHash and DateCreated are replaced, so the date reflects
        // the latest write.
        const string upsertOrderItemSlipSql = """

                                              INSERT INTO "OrderItemSlip"
                                              (OrderItemId,TerminalCode,ItemHash, DateCreated)
                                              VALUES (@OrderItemId, @TerminalCode, @ItemHash, @DateCreated)
                                              ON CONFLICT (OrderItemId,TerminalCode)
                                              DO UPDATE SET ItemHash = excluded.ItemHash,
                                                            DateCreated = excluded.DateCreated;
                                              """;

        ActionWithTransaction((connection, transaction) =>
        {
            // OrderItemId is stored as a string, the same form Get compares against.
            connection.Execute(upsertOrderItemSlipSql,
                new
                {
                    OrderItemId = printedItemData.OrderItemId.ToString(),
                    printedItemData.TerminalCode,
                    printedItemData.ItemHash,
                    printedItemData.DateCreated
                }, transaction);
        });
    }

    #endregion
}
