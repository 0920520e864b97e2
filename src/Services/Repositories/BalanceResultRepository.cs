/*
 * Stores and reads balance results for kitchen orders in the "BalanceResult" table with Dapper,
 * one row per KitchenOrderId. Writes go through the base class's ActionWithTransaction, so each
 * upsert runs inside a transaction. Reads go through GetData, which hands the query a connection
 * and returns what the callback returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories;

internal sealed class BalanceResultRepository : BaseRepository, IBalanceResultRepository
{
    #region Constructors

    public BalanceResultRepository(IDbContext dbContext, IPluginLogger logger) : base(dbContext, logger)
    {
    }

    #endregion

    #region Public methods

    public void AddOrUpdate(BalanceResult balanceResult)
    {
        // The ON CONFLICT target needs a unique index or key on KitchenOrderId. On a repeat call
        // for the same order only BalanceResultJson is replaced, so the row keeps the DateCreated
        // from its first insert.
        const string addStatement = """

                                    INSERT INTO "BalanceResult"
                                    (KitchenOrderId, BalanceResultJson, DateCreated)
                                    VALUES
                                    (@KitchenOrderId, @BalanceResultJson, @DateCreated)
                                    ON CONFLICT (KitchenOrderId) DO UPDATE 
                                    SET BalanceResultJson = excluded.BalanceResultJson
                                    ;
                                    """;

        ActionWithTransaction((connection, transaction) =>
        {
            connection.Execute(addStatement,
                new
                {
                    balanceResult.KitchenOrderId,
                    balanceResult.BalanceResultJson,
                    balanceResult.DateCreated
                }, transaction);
        });
    }

    public BalanceResult? Get(Guid kitchenOrderId)
    {
        const string getStatement = """

                                    SELECT *
                                    FROM "BalanceResult" br
                                    WHERE
                                    br.KitchenOrderId = @KitchenOrderId
                                    """;

        // QueryFirstOrDefault yields null when no row has this KitchenOrderId. Unlike the other
        // repositories, the Guid is passed as a Guid rather than as a string.
        return GetData(connection => connection.QueryFirstOrDefault<BalanceResult>(getStatement,
            new
            {
                KitchenOrderId = kitchenOrderId
            }));
    }

    public IReadOnlyCollection<BalanceResult> GetAll()
    {
        const string getAllStatement = """

                                       SELECT *
                                       FROM "BalanceResult"
                                       """;

        // ToList materializes the rows inside the GetData callback; an empty table gives an empty
        // list, not null.
        return GetData(connection => connection.Query<BalanceResult>(getAllStatement).ToList());
    }

    #endregion
}
