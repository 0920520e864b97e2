/*
 * Gives derived repositories two helpers, each opening a connection from the injected context and
 * disposing it afterwards. One runs a write callback inside a transaction that commits only if the
 * callback returns. The other runs a read callback without a transaction and returns its result.
 * Both log database errors and rethrow them.
 */
using System;
using System.Data;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;
using Dapper;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.TypeHandlers;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories
{
    public abstract class BaseRepository
    {
        private readonly IDbContext _dbContext;
        private readonly IPluginLogger _logger;

        protected BaseRepository(
            IDbContext dbContext,
            IPluginLogger logger)
        {
            // Null dependencies fail construction instead of the first query.
            CheckThat.IsNotNull(dbContext, nameof(dbContext));
            CheckThat.IsNotNull(logger, nameof(logger));
            _dbContext = dbContext;
            _logger = logger;
        }

        /// <summary>
        /// The callback gets the transaction so its commands can enlist in it; commit runs only
        /// after the callback returns normally, and both objects are disposed either way.
        /// </summary>
        protected void ActionWithTransaction(Action<IDbConnection, IDbTransaction> action)
        {
            using (var db = _dbContext.CreateConnection())
            {
                using (var transaction = db.BeginTransaction())
                {
                    try
                    {
                        action(db, transaction);
                        transaction.Commit();
                    }
                    catch (Exception exception)
                    {
                        // A failed update is rolled back, logged and rethrown, so callers do not
                        // go on as if it were saved.
                        transaction.Rollback();
                        _logger.Error(exception, $"Database error when trying to update or add a record. {exception.Message}");
                        throw;
                    }
                }
            }
        }

        protected TData GetData<TData>(
            Func<IDbConnection, TData> func)
        {
            // Dapper type handlers are global and are registered before the callback runs, so its
            // Guid, DateTime and DateTimeOffset values map through them.
            SqlMapper.AddTypeHandler(new GuidTypeHandler());
            SqlMapper.AddTypeHandler(new DateTimeTypeHandler());
            SqlMapper.AddTypeHandler(new DateTimeOffsetTypeHandler());
            using (var db = _dbContext.CreateConnection())
            {
                try
                {
                    // The connection is disposed only after the callback returns.
                    return func(db);
                }
                catch (Exception exception)
                {
                    // A read error is logged and rethrown, so callers do not take it for a
                    // missing record.
                    _logger.Error(exception, $"Database error when trying to get a record. {exception.Message}");
                    throw;
                }
            }
        }
    }
}
