/*
 * Checks the plug-in's SQLite storage. Each test builds a fresh database through CreateDatabase,
 * which takes the directory from TestHost.Reset, reads the settings and runs InitSchemaAsync. The
 * test then queries the raw schema or goes through a repository over that context. Repositories
 * get their PluginLogger from Logger, built from the same settings the context uses. The schema
 * step has to finish before any query, since every test reads tables it creates.
 */
using System.Globalization;
using System.IO;
using Brarovo.Front.Api.KdsBalancerPlugin.Database;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Dapper;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    public sealed class DatabaseTests
    {
        [Fact]
        public async Task InitSchemaCreatesThePluginTables()
        {
            var dbContext = await CreateDatabase();

            using var connection = dbContext.CreateConnection();
            // sqlite_master lists every schema object, and filtering on type 'table' leaves out
            // indexes and views, so the loop below only passes for real tables with exactly these
            // names.
            var tables = connection.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
            foreach (var table in new[] { "Order", "OrderItem", "OrderHistory", "OrderItemHistory", "OrderTerminalRouting", "OrderItemRouting", "OrderItemSlip", "BalanceResult" })
            {
                Assert.Contains(table, tables);
            }
        }

        [Fact]
        public async Task AnItemQuantityIsStoredAsANumberUnderACommaCulture()
        {
            var repository = new OrderRepository(await CreateDatabase(), Logger());
            var order = Order.Create(Guid.NewGuid(), 1, Brarovo.Front.Api.Data.Orders.OrderStatus.New, KitchenOrderState.Queued, false, false, false);
            order.AddItem(OrderItem.Create(Guid.NewGuid(), order.Id, Guid.NewGuid(), 1.5m, "Суп", default, false, false, false));
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under ru-RU, 1.5 formats as "1,5". The culture is switched only around Add, so if
            // the quantity were written as culture-formatted text, the read-back below would not
            // equal 1.5m.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                repository.Add(order);
            }
            finally
            {
                // Restored in finally so that a throwing Add does not leave the rest of the
                // thread's tests running under ru-RU.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal(1.5m, repository.GetOrderWithItems(order.Id).OrderItems.Single().ProductQuantity);
        }

        [Fact]
        public async Task ATerminalsHistoryHoldsItsLatestOrders()
        {
            IHistoryRepository repository = new HistoryRepository(await CreateDatabase(), Logger());
            // Each order is newer than the one before and has a higher id, so ids alone would put
            // the newest last.
            var orderIds = new[] { 1, 2, 3 }.Select(i => new Guid($"00000000-0000-0000-0000-00000000000{i}")).ToArray();
            for (var i = 0; i < orderIds.Length; i++)
            {
                // AddMinutes(i) makes order 1 the oldest and order 3 the newest, one minute apart.
                repository.Add(OrderHistory.Create(Guid.NewGuid(), orderIds[i], "GRILL1", KitchenOrderState.Completed, DateTimeOffset.Now.AddMinutes(i)));
            }

            // A count of 2 must return the two newest, newest first: order 3, then order 2, with
            // order 1 cut off by the count.
            Assert.Equal(new[] { orderIds[2], orderIds[1] }, repository.GetTerminalLastOrdersData("GRILL1", 2).Select(h => h.OrderId));
        }

        private static PluginLogger Logger()
        {
            return new PluginLogger(PluginContext.Log, new SettingsManager(PluginContext.Log).GetSettings());
        }

        private static async Task<DbContext> CreateDatabase()
        {
            // The returned directory holds Application.db, which the connection string below
            // points at.
            var dataDirectory = TestHost.Reset();
            var settings = new SettingsManager(PluginContext.Log).GetSettings();
            var dbContext = new DbContext($"Data Source={Path.Combine(dataDirectory, "Application.db")}", new PluginLogger(PluginContext.Log, settings), settings);
            // Awaited before returning because callers query the plug-in tables straight away.
            await dbContext.InitSchemaAsync();
            return dbContext;
        }
    }
}
