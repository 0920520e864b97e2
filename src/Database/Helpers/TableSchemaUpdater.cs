using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using Dapper;

using Brarovo.Front.Api.KdsBalancerPlugin.Database.Models;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.Helpers
{
    internal sealed class TableSchemaUpdater
    {
        /// <summary>
        /// Per-table column names as they will be once the queued statements have run.
        /// </summary>
        private readonly IDictionary<string, HashSet<string>> _tableColumnNamesCache;
        private readonly List<string> _commandsToExecute;

        private readonly IDbConnection _connection;
        private readonly IDbTransaction _transaction;

        public TableSchemaUpdater(
            IDbConnection connection,
            IDbTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;

            _tableColumnNamesCache = new Dictionary<string, HashSet<string>>();
            _commandsToExecute = new List<string>();
        }

        public async Task AddColumnAsync(string tableName, string column, string type)
        {
            var columns = await GetColumnsAsync(tableName);
            // Adding an existing column does nothing, so two identical calls queue one statement.
            if (!columns.Contains(column))
            {
                _commandsToExecute.Add($"ALTER TABLE {tableName} ADD COLUMN {column} {type};");
                // The entry exists because GetColumnsAsync has just filled it.
                _tableColumnNamesCache[tableName].Add(column);
            }
        }

        public async Task RenameColumnAsync(string tableName, string oldName, string newName)
        {
            var columns = await GetColumnsAsync(tableName);
            // Skipped when the old column is gone or the new name is taken. After renaming A to B,
            // a second identical call finds no A and queues nothing.
            if (columns.Contains(oldName) && !columns.Contains(newName))
            {
                _commandsToExecute.Add($"ALTER TABLE {tableName} RENAME COLUMN {oldName} TO {newName};");
                _tableColumnNamesCache[tableName].Remove(oldName);
                _tableColumnNamesCache[tableName].Add(newName);
            }
        }

        public async Task DropColumnAsync(string tableName, string column)
        {
            var columns = await GetColumnsAsync(tableName);
            if (columns.Contains(column))
            {
                _commandsToExecute.Add($"ALTER TABLE {tableName} DROP COLUMN {column};");
                _tableColumnNamesCache[tableName].Remove(column);
            }
        }

        public async Task ApplyAsync()
        {
            if (_commandsToExecute.Any())
            {
                foreach (var command in _commandsToExecute)
                {
                    // Statements run in the order they were queued, within the caller's
                    // transaction. Committing is left to the caller.
                    await _connection.ExecuteAsync(command, transaction: _transaction);
                }

                _commandsToExecute.Clear();
                // With the cache cleared, the next call reads the schema from the database again.
                _tableColumnNamesCache.Clear();
            }
        }

        private async Task<HashSet<string>> GetColumnsAsync(string tableName)
        {
            if (_tableColumnNamesCache.TryGetValue(tableName, out var columns))
            {
                return columns;
            }

            var columnInfos = await _connection.QueryAsync<TableColumnInfo>(
                sql: $"PRAGMA table_info({tableName});",
                transaction: _transaction);

            var newColumns = columnInfos.Select(c => c.Name).ToHashSet();
            _tableColumnNamesCache[tableName] = newColumns;

            return newColumns;
        }
    }
}
