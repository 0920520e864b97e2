using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Helpers;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database;

internal sealed class DbContext : IDbContext
{
    private readonly string _connectionString;
    private readonly IPluginLogger _logger;
    /// <summary>
    /// Read only by ClearOldData, for the row lifetime in hours.
    /// </summary>
    private readonly KdsBalancerPlugin.Models.Settings.PluginSettings _pluginSettings;

    public DbContext(string connectionString, IPluginLogger logger, KdsBalancerPlugin.Models.Settings.PluginSettings pluginSettings)
    {
        CheckThat.IsNotNull(connectionString, nameof(connectionString));
        CheckThat.IsNotNull(logger, nameof(logger));
        CheckThat.IsNotNull(pluginSettings, nameof(pluginSettings));

        _connectionString = connectionString;
        _logger = logger;
        _pluginSettings = pluginSettings;
    }

    /// <summary>
    /// Opens the connection before returning it, so callers can run commands or begin a transaction
    /// at once. Each call creates a new connection rather than reusing one.
    /// </summary>
    public IDbConnection CreateConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();

        return connection;
    }

    public async Task InitSchemaAsync()
    {
        using var connection = CreateConnection();
        await ExecutePragmasAsync(connection);

        // Create tables.
        using var transaction = connection.BeginTransaction();
        try
        {
            // Each table referenced by a foreign key is created before the table that points to
            // it: Order before OrderItem, and OrderTerminalRouting before OrderItemRouting. Every
            // script uses IF NOT EXISTS, so running this against an existing database leaves its
            // tables and rows in place.
            await InitOrderTable(connection, transaction);

            await InitOrderItemTable(connection, transaction);

            await InitOrderHistoryTable(connection, transaction);

            await InitOrderItemHistoryTable(connection, transaction);

            await InitOrderTerminalRoutingTable(connection, transaction);

            await InitOrderItemRoutingTable(connection, transaction);

            await InitOrderItemSlip(connection, transaction);

            await InitBalanceResultTable(connection, transaction);

            // Runs after all the CREATE statements. The columns it adds already appear in those
            // scripts, so this step covers tables that exist without them.
            await UpdateTablesSchema(connection, transaction);

            transaction.Commit();
        }
        catch (Exception ex)
        {
            // Rolling back undoes every table and column created in this call. The error is then
            // logged and rethrown unchanged, so the caller still sees the original exception.
            transaction.Rollback();
            _logger.Error(ex, $"Database error when trying to create tables. {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// The table names keep their double quotes because they are pasted straight into SQL text, and
    /// Order is an SQL keyword. All eight tables that InitSchemaAsync creates are listed here; a
    /// table added there but not here would never be cleaned.
    /// </summary>
    private static readonly IEnumerable<(string table, string dateCreatedColumn)> _tablesWithDateCreated = new []
    {
        ("\"Order\"", "DateCreated"),
        ("\"OrderItemHistory\"", "DateCreated"),
        ("\"OrderItem\"", "DateCreated"),
        ("\"OrderTerminalRouting\"", "DateCreated"),
        ("\"OrderHistory\"", "DateCreated"),
        ("\"OrderItemSlip\"", "DateCreated"),
        ("\"OrderItemRouting\"", "DateCreated"),
        ("\"BalanceResult\"", "DateCreated")
    };

    /// <summary>
    /// Each table is cleaned by its own statement, without a shared transaction. An error therefore
    /// ends the loop, and the tables before it stay cleaned.
    /// </summary>
    public async Task ClearOldData()
    {
        using var connection = CreateConnection();
        foreach (var (table, dateCreatedColumn) 
                 in _tablesWithDateCreated)
        {
            // The age in hours is the julianday difference in days times 24, measured against
            // local time. With DataTtlHours 24, a row created 30 hours ago gives 1.25 * 24 = 30,
            // which is at least 24, so it is deleted; a row created 23 hours ago stays.
            // DateCreated must be text that julianday can read.
            await connection.ExecuteAsync($@"DELETE FROM {table}
WHERE (julianday('now', 'localtime') - julianday({dateCreatedColumn})) * 24 >= @DataTtl
", new { DataTtl = _pluginSettings.DataTtlHours});
        }
    }

    private static async Task ExecutePragmasAsync(IDbConnection connection)
    {
        await connection.ExecuteAsync("PRAGMA journal_mode=WAL;");
        await connection.ExecuteAsync("PRAGMA synchronous=FULL;");
    }

    /// <summary>
    /// Flag columns are INTEGER, limited by CHECK to 0 or 1, which is the form QueryHelpers writes
    /// for bool.
    /// </summary>
    private async Task InitOrderTable(IDbConnection connection, IDbTransaction transaction)
    {
        // Order
        var orderTableScript = @"CREATE TABLE IF NOT EXISTS ""Order"" (
    Id TEXT PRIMARY KEY,
    OrderNumber INTEGER NOT NULL,
    OrderStatus INTEGER NOT NULL,
    State INTEGER NOT NULL,
    SkipCar INTEGER NOT NULL CHECK (SkipCar IN (0, 1)),
    IsParked INTEGER NOT NULL CHECK (IsParked IN (0, 1)),
    SkipForward INTEGER NOT NULL CHECK (SkipForward IN (0, 1)),
    DateCreated TEXT NOT NULL
);";
        await connection.ExecuteAsync(orderTableScript, transaction: transaction);
    }

    /// <summary>
    /// Keyed on the item and terminal pair, so an item holds one row per terminal code.
    /// </summary>
    private async Task InitOrderItemSlip(IDbConnection connection, IDbTransaction transaction)
    {
        // OrderItemSlip
        var orderItemSlipTableScript = @"CREATE TABLE IF NOT EXISTS ""OrderItemSlip"" (
    OrderItemId TEXT NOT NULL,
    TerminalCode TEXT,
    ItemHash TEXT NOT NULL,
    DateCreated TEXT NOT NULL,
    PRIMARY KEY (OrderItemId, TerminalCode)
);";
        await connection.ExecuteAsync(orderItemSlipTableScript, transaction: transaction);
    }

    /// <summary>
    /// ProductQuantity is REAL, so fractional quantities fit.
    /// </summary>
    private async Task InitOrderItemTable(IDbConnection connection, IDbTransaction transaction)
    {
        // OrderItem
        var orderItemTableScript = @"CREATE TABLE IF NOT EXISTS ""OrderItem"" (
    Id TEXT PRIMARY KEY,
    OrderId TEXT NOT NULL,
    ProductId TEXT NOT NULL,
    ProductQuantity REAL NOT NULL,
    Name TEXT,
    ProcessingStatus INTEGER NOT NULL,
    IsDeleted INTEGER NOT NULL CHECK (IsDeleted IN (0, 1)),
    IsModifier INTEGER NOT NULL CHECK (IsModifier IN (0, 1)),
    IsSeparate INTEGER NOT NULL CHECK (IsSeparate IN (0, 1)),
    DateCreated TEXT NOT NULL,
    FOREIGN KEY (OrderId) REFERENCES ""Order""(Id) ON DELETE CASCADE
);";
        await connection.ExecuteAsync(orderItemTableScript, transaction: transaction);
    }

    private async Task InitOrderHistoryTable(IDbConnection connection, IDbTransaction transaction)
    {
        // OrderHistory
        var orderHistoryTableScript = @"CREATE TABLE IF NOT EXISTS ""OrderHistory"" (
    Id TEXT PRIMARY KEY,
    OrderId TEXT NOT NULL,
    TerminalCode TEXT,
    State INTEGER NOT NULL,
    Date TEXT NOT NULL,
    DateCreated TEXT NOT NULL
);";
        await connection.ExecuteAsync(orderHistoryTableScript, transaction: transaction);
    }

    private async Task InitOrderItemHistoryTable(IDbConnection connection, IDbTransaction transaction)
    {
        // OrderItemHistory
        var orderItemHistoryTableScript = @"CREATE TABLE IF NOT EXISTS ""OrderItemHistory"" (
    Id TEXT PRIMARY KEY,
    OrderId TEXT NOT NULL,
    ItemId TEXT NOT NULL,
    TerminalCode TEXT NOT NULL,
    Status INTEGER NOT NULL,
    Date TEXT NOT NULL,
    DateCreated TEXT NOT NULL
);";
        await connection.ExecuteAsync(orderItemHistoryTableScript, transaction: transaction);
    }

    private async Task InitOrderTerminalRoutingTable(IDbConnection connection, IDbTransaction transaction)
    {
        // OrderTerminalRouting
        var orderTerminalRoutingTableScript = @"CREATE TABLE IF NOT EXISTS ""OrderTerminalRouting"" (
    Id TEXT PRIMARY KEY,
    OrderId TEXT NOT NULL,
    TerminalCode TEXT,
    NextOrderStatus INTEGER,
    ViewMode TEXT,
    DateCreated TEXT NOT NULL
);";
        await connection.ExecuteAsync(orderTerminalRoutingTableScript, transaction: transaction);
    }

    /// <summary>
    /// Id has no PRIMARY KEY here, so duplicate Id values are not rejected; rows hang off
    /// OrderTerminalRoutingId.
    /// </summary>
    private async Task InitOrderItemRoutingTable(IDbConnection connection, IDbTransaction transaction)
    {
        // OrderItemRouting
        var orderItemRoutingTableScript = @"CREATE TABLE IF NOT EXISTS ""OrderItemRouting"" (
    Id TEXT,
    OrderTerminalRoutingId TEXT NOT NULL,
    NextItemStatus INTEGER,
    DateCreated TEXT NOT NULL,
    FOREIGN KEY (OrderTerminalRoutingId) REFERENCES ""OrderTerminalRouting""(Id) ON DELETE CASCADE
);";
        await connection.ExecuteAsync(orderItemRoutingTableScript, transaction: transaction);
    }

    /// <summary>
    /// One row per kitchen order, holding its balance result as JSON text.
    /// </summary>
    private async Task InitBalanceResultTable(IDbConnection connection, IDbTransaction transaction)
    {
        // BalanceResult
        var balanceResultTableScript = @"CREATE TABLE IF NOT EXISTS ""BalanceResult"" (
    KitchenOrderId TEXT PRIMARY KEY,
    BalanceResultJson TEXT NOT NULL,
    DateCreated TEXT NOT NULL
);";
        await connection.ExecuteAsync(balanceResultTableScript, transaction: transaction);
    }

    private async Task UpdateTablesSchema(IDbConnection connection, IDbTransaction transaction)
    {
        // The updater receives the same connection and transaction used for table creation, and
        // ApplyAsync is called after all three AddColumnAsync calls.
        var sqliteSchemaUpdater = new TableSchemaUpdater(connection, transaction);
        // SQLite accepts a NOT NULL column in ALTER TABLE ADD COLUMN only with a non-null default.
        // DEFAULT 0 meets that rule and fills the rows already present.
        await sqliteSchemaUpdater.AddColumnAsync(@"""OrderItem""", "IsModifier", "INTEGER NOT NULL DEFAULT 0 CHECK (IsModifier IN (0, 1))");
        await sqliteSchemaUpdater.AddColumnAsync(@"""Order""", "IsParked", "INTEGER NOT NULL DEFAULT 0 CHECK (IsParked IN (0, 1))");
        await sqliteSchemaUpdater.AddColumnAsync(@"""Order""", "SkipForward", "INTEGER NOT NULL DEFAULT 0 CHECK (SkipForward IN (0, 1))");

        await sqliteSchemaUpdater.ApplyAsync();
    }
}
