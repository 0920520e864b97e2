using System.IO;
using Brarovo.Front.Api.KdsBalancerPlugin.Database;
using Brarovo.Front.Api.KdsBalancerPlugin.Services;
using Dapper;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    public sealed class DatabaseTests
    {
        [Fact]
        public async Task InitSchemaCreatesThePluginTables()
        {
            var dataDirectory = TestHost.Reset();
            var settings = new SettingsManager(PluginContext.Log).GetSettings();
            var dbContext = new DbContext($"Data Source={Path.Combine(dataDirectory, "Application.db")}", new PluginLogger(PluginContext.Log, settings), settings);

            await dbContext.InitSchemaAsync();

            using var connection = dbContext.CreateConnection();
            var tables = connection.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
            foreach (var table in new[] { "Order", "OrderItem", "OrderHistory", "OrderItemHistory", "OrderTerminalRouting", "OrderItemRouting", "OrderItemSlip", "BalanceResult" })
            {
                Assert.Contains(table, tables);
            }
        }
    }
}
