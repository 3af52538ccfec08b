/*
 * Provides a base for SQLite schema migrations. Each subclass implements ApplyAsync and builds its
 * steps from protected helpers, which turn table, column, index and row descriptions into SQL text
 * and run it on the caller's connection, attaching the optional transaction to each command.
 * Table, column and index names are wrapped in double quotes, row values travel as named
 * parameters, and WHERE conditions arrive as raw SQL text whose parameters are matched by name.
 * ColumnDefinition and ConstraintDefinition render themselves into the fragments that
 * CreateTableAsync and AddColumnAsync splice in. Order derives a numeric key from the subclass's
 * type name.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using System.Text.RegularExpressions;

namespace AquariumAssistant.Infrastructure
{
    public abstract class MigrationBase
    {
        /// <summary>
        /// Text describing the migration; the helpers here never read it.
        /// </summary>
        public abstract string Description { get; }

        // Метод для применения миграции
        public abstract Task ApplyAsync(SqliteConnection connection, SqliteTransaction? transaction = null);

        // ========== ХЕЛПЕР МЕТОДЫ ==========

        // Создание таблицы
        protected async Task CreateTableAsync(
            SqliteConnection connection,
            string tableName,
            IEnumerable<ColumnDefinition> columns,
            SqliteTransaction? transaction = null,
            IEnumerable<ConstraintDefinition>? constraints = null)
        {
            var columnDefinitions = string.Join(", ", columns.Select(c => c.ToString()));
            // The leading comma is added only when at least one constraint exists, so the column
            // list never ends with a dangling comma; with two columns and one constraint the body
            // reads "a, b, CONSTRAINT ...".
            var constraintDefinitions = constraints != null && constraints.Any()
                ? ", " + string.Join(", ", constraints.Select(c => c.ToString()))
                : string.Empty;

            // IF NOT EXISTS turns a rerun into a no-op, even when the existing table's columns
            // differ from the ones given.
            var sql = $@"
            CREATE TABLE IF NOT EXISTS {EscapeName(tableName)} (
                {columnDefinitions}{constraintDefinitions}
            )";

            await ExecuteNonQueryAsync(connection, sql, transaction);
        }

        // Добавление столбца
        protected async Task AddColumnAsync(
            SqliteConnection connection,
            string tableName,
            ColumnDefinition column,
            SqliteTransaction? transaction = null)
        {
            // Checking first lets the migration run again without error, because SQLite rejects
            // ADD COLUMN for a name the table already has.
            var exists = await ColumnExistsAsync(connection, tableName, column.Name, transaction);
            if (exists)
            {
                // A duplicate is only logged and skipped, so the caller cannot tell from the
                // result whether the column was added.
                Log.Information($"Столбец {column.Name} уже существует в таблице {tableName}");
                return;
            }

            var sql = $"ALTER TABLE {EscapeName(tableName)} ADD COLUMN {column.ToString()}";
            await ExecuteNonQueryAsync(connection, sql, transaction);
        }

        // Переименование таблицы
        protected async Task RenameTableAsync(
            SqliteConnection connection,
            string oldName,
            string newName,
            SqliteTransaction? transaction = null)
        {
            // Unlike DropTableAsync, a missing source table is an error here, raised before any
            // SQL runs; the exception carries no inner exception.
            var exists = await TableExistsAsync(connection, oldName, transaction);
            if (!exists)
            {
                throw new MigrationException($"Таблица {oldName} не существует", null);
            }

            var sql = $"ALTER TABLE {EscapeName(oldName)} RENAME TO {EscapeName(newName)}";
            await ExecuteNonQueryAsync(connection, sql, transaction);
        }

        // Удаление таблицы
        protected async Task DropTableAsync(
            SqliteConnection connection,
            string tableName,
            SqliteTransaction? transaction = null)
        {
            // IF EXISTS makes dropping an absent table succeed silently.
            var sql = $"DROP TABLE IF EXISTS {EscapeName(tableName)}";
            await ExecuteNonQueryAsync(connection, sql, transaction);
        }

        // Создание индекса
        protected async Task CreateIndexAsync(
            SqliteConnection connection,
            string indexName,
            string tableName,
            IEnumerable<string> columns,
            SqliteTransaction? transaction = null,
            bool unique = false)
        {
            // Each column name is quoted on its own, so ["Tank", "Date"] becomes "\"Tank\",
            // \"Date\"".
            var columnsList = string.Join(", ", columns.Select(EscapeName));
            // The trailing space keeps "UNIQUE INDEX" from fusing into one word.
            var uniqueClause = unique ? "UNIQUE " : "";

            var sql = $@"
            CREATE {uniqueClause}INDEX IF NOT EXISTS {EscapeName(indexName)}
            ON {EscapeName(tableName)} ({columnsList})";

            await ExecuteNonQueryAsync(connection, sql, transaction);
        }

        // Вставка данных
        protected async Task<int> InsertDataAsync(
            SqliteConnection connection,
            string tableName,
            Dictionary<string, object> data,
            SqliteTransaction? transaction = null,
            ConflictResolution resolution = ConflictResolution.None)
        {
            // Each key serves as both a quoted column name and a parameter name; for {"Name":
            // "Guppy"} the SQL reads ("Name") VALUES (@Name). A key must therefore also be a valid
            // parameter name, because it is not escaped on that side.
            var columns = string.Join(", ", data.Keys.Select(EscapeName));
            var values = string.Join(", ", data.Keys.Select(k => "@" + k));

            // With None the clause is empty, giving a plain INSERT.
            var conflictResolution = GetConflictResolution(resolution);

            var sql = $@"
            INSERT {conflictResolution} INTO {EscapeName(tableName)} ({columns})
            VALUES ({values})";

            { 
                await using var cmd = new SqliteCommand(sql, connection);
                // Microsoft.Data.Sqlite refuses to run a command that has no Transaction while its
                // connection has one pending, so callers inside a transaction must pass it to
                // every helper.
                if (transaction != null)
                    cmd.Transaction = transaction;

                foreach (var param in data)
                {
                    // Null dictionary values are sent as DBNull, so they are stored as SQL NULL.
                    cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                }

                // Returns the affected row count; with Ignore, a conflicting row gives 0 instead
                // of an error.
                return await cmd.ExecuteNonQueryAsync();
            }
        }

        // Обновление данных
        protected async Task<int> UpdateDataAsync(
            SqliteConnection connection,
            string tableName,
            Dictionary<string, object> setValues,
            string? whereCondition = null,
            Dictionary<string, object>? whereParameters = null,
            SqliteTransaction? transaction = null)
        {
            // The set_ prefix keeps SET parameters apart from WHERE parameters with the same key:
            // SET {"Level": 5} with WHERE "Level = @Level" and {"Level": 3} binds @set_Level=5 and
            // @Level=3.
            var setClause = string.Join(", ", setValues.Keys.Select(k => $"{EscapeName(k)} = @set_{k}"));
            // A null condition leaves out WHERE, so every row in the table is updated.
            var whereClause = whereCondition != null ? "WHERE " + whereCondition : "";

            var sql = $@"
            UPDATE {EscapeName(tableName)}
            SET {setClause}
            {whereClause}";

            { 
                await using var cmd = new SqliteCommand(sql, connection);
                if (transaction != null)
                    cmd.Transaction = transaction;

                foreach (var param in setValues)
                {
                    cmd.Parameters.AddWithValue("@set_" + param.Key, param.Value ?? DBNull.Value);
                }

                if (whereParameters != null)
                {
                    foreach (var param in whereParameters)
                    {
                        // WHERE parameters get only the "@" prefix, so the names used in
                        // whereCondition must match the dictionary keys exactly.
                        cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    }
                }

                return await cmd.ExecuteNonQueryAsync();
            }
        }

        // Удаление данных
        protected async Task<int> DeleteDataAsync(
            SqliteConnection connection,
            string tableName,
            string? whereCondition = null,
            Dictionary<string, object>? parameters = null,
            SqliteTransaction? transaction = null)
        {
            // A null condition deletes every row in the table.
            var whereClause = whereCondition != null ? "WHERE " + whereCondition : "";

            var sql = $"DELETE FROM {EscapeName(tableName)} {whereClause}";

            { 
                await using var cmd = new SqliteCommand(sql, connection);
                if (transaction != null)
                    cmd.Transaction = transaction;

                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    }
                }

                return await cmd.ExecuteNonQueryAsync();
            }
        }

        // Выполнение SQL
        protected async Task ExecuteSqlAsync(
            SqliteConnection connection,
            string sql,
            Dictionary<string, object>? parameters = null,
            SqliteTransaction? transaction = null)
        {
            {
                // Runs arbitrary SQL; parameter keys get an "@" prefix, so the SQL text must refer
                // to @key.
                await using var cmd = new SqliteCommand(sql, connection);
                if (transaction != null)
                    cmd.Transaction = transaction;

                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        cmd.Parameters.AddWithValue("@" + param.Key, param.Value ?? DBNull.Value);
                    }
                }

                await cmd.ExecuteNonQueryAsync();
            }
        }

        // Проверка существования таблицы
        protected async Task<bool> TableExistsAsync(
            SqliteConnection connection,
            string tableName,
            SqliteTransaction? transaction = null)
        {
            // Filtering on type 'table' means an index or view with the same name does not count
            // as a table.
            var sql = @"
            SELECT COUNT(*) 
            FROM sqlite_master 
            WHERE type = 'table' AND name = @name";

            { 
                await using var cmd = new SqliteCommand(sql, connection);
                if (transaction != null)
                    cmd.Transaction = transaction;

                cmd.Parameters.AddWithValue("@name", tableName);
                var result = await cmd.ExecuteScalarAsync();
                // SQLite returns COUNT(*) as a 64-bit integer, hence the conversion to Int64
                // before comparing.
                return Convert.ToInt64(result) > 0;
            }
        }

        // Проверка существования столбца
        protected async Task<bool> ColumnExistsAsync(
            SqliteConnection connection,
            string tableName,
            string columnName,
            SqliteTransaction? transaction = null)
        {
            var sql = @"
            SELECT COUNT(*) 
            FROM pragma_table_info(@table) 
            WHERE name = @column";

            { 
                await using var cmd = new SqliteCommand(sql, connection);
                if (transaction != null)
                    cmd.Transaction = transaction;

                cmd.Parameters.AddWithValue("@table", tableName);
                cmd.Parameters.AddWithValue("@column", columnName);
                var result = await cmd.ExecuteScalarAsync();
                return Convert.ToInt64(result) > 0;
            }
        }

        // Получение списка столбцов таблицы
        protected async Task<List<string>> GetTableColumnsAsync(
            SqliteConnection connection,
            string tableName,
            SqliteTransaction? transaction = null)
        {
            // Ordering by cid returns columns in declaration order; a missing table yields an
            // empty list.
            var sql = "SELECT name FROM pragma_table_info(@table) ORDER BY cid";

            var columns = new List<string>();

            { 
                await using var cmd = new SqliteCommand(sql, connection);
                if (transaction != null)
                    cmd.Transaction = transaction;

                cmd.Parameters.AddWithValue("@table", tableName);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    columns.Add(reader.GetString(0));
                }
            }

            return columns;
        }

        // Выполнение команды
        protected async Task ExecuteNonQueryAsync(
            SqliteConnection connection,
            string sql,
            SqliteTransaction? transaction = null)
        {
            { 
                // Shared runner for the DDL helpers; it returns nothing, so their row counts are
                // discarded.
                await using var cmd = new SqliteCommand(sql, connection);
                if (transaction != null)
                    cmd.Transaction = transaction;

                await cmd.ExecuteNonQueryAsync();
            }
        }

        private string EscapeName(string name)
        {
            // Embedded quotes are doubled, so my"tbl becomes "my""tbl".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private string GetConflictResolution(ConflictResolution resolution)
        {
            // None, and any value not listed, maps to an empty clause.
            return resolution switch
            {
                ConflictResolution.Rollback => "OR ROLLBACK",
                ConflictResolution.Abort => "OR ABORT",
                ConflictResolution.Fail => "OR FAIL",
                ConflictResolution.Ignore => "OR IGNORE",
                ConflictResolution.Replace => "OR REPLACE",
                _ => ""
            };
        }
        /// <summary>
        /// Taken from the runtime subclass type, not from MigrationBase.
        /// </summary>
        public string Name => GetType().Name;
        public int Order
        {
            get
            {
                // The pattern is not anchored, so both "Migration_003_AddFish" and
                // "AddMigration_3" give 3. A name without the pattern gets int.MaxValue and sorts
                // after all numbered migrations, while a run of digits beyond int range makes
                // int.Parse throw.
                var match = Regex.Match(Name, @"Migration_(\d+)");
                return match.Success ? int.Parse(match.Groups[1].Value) : int.MaxValue;
            }
        }
    }

    public class ColumnDefinition
    {
        public string Name { get; }
        public string Type { get; }
        public bool IsNullable { get; }
        /// <summary>
        /// Inserted verbatim after DEFAULT, so it must already be an SQL literal or expression, for
        /// example "0" or "'none'".
        /// </summary>
        public string? DefaultValue { get; }
        public bool IsPrimaryKey { get; }
        public bool AutoIncrement { get; }

        public ColumnDefinition(
            string name,
            string type,
            bool isNullable = true,
            string? defaultValue = null,
            bool isPrimaryKey = false,
            bool isAutoIncrement = false)
        {
            Name = name;
            Type = type;
            IsNullable = isNullable;
            DefaultValue = defaultValue;
            IsPrimaryKey = isPrimaryKey;
            AutoIncrement = isAutoIncrement;
        }

        /// <summary>
        /// new ColumnDefinition("Id", "INTEGER", false, null, true, true) renders as "Id" INTEGER
        /// NOT NULL PRIMARY KEY AUTOINCREMENT; SQLite accepts AUTOINCREMENT only on an INTEGER
        /// PRIMARY KEY column.
        /// </summary>
        public override string ToString()
        {
            var nullable = IsNullable ? "" : " NOT NULL";
            var defaultVal = DefaultValue != null ? $" DEFAULT {DefaultValue}" : "";
            var primaryKey = IsPrimaryKey ? " PRIMARY KEY" : "";
            var autoInc = AutoIncrement ? " AUTOINCREMENT" : "";
            // The name is wrapped in quotes without doubling any quotes it contains, unlike
            // EscapeName.
            return $"\"{Name}\" {Type}{nullable}{defaultVal}{primaryKey}{autoInc}";
        }
    }

    public class ConstraintDefinition
    {
        public string Name { get; }
        public string Definition { get; }

        public ConstraintDefinition(string name, string definition)
        {
            Name = name;
            Definition = definition;
        }

        /// <summary>
        /// ("fk_tank", "FOREIGN KEY (TankId) REFERENCES Tanks(Id)") renders as CONSTRAINT "fk_tank"
        /// FOREIGN KEY (TankId) REFERENCES Tanks(Id), with the definition text used as given.
        /// </summary>
        public override string ToString()
        {
            return $"CONSTRAINT \"{Name}\" {Definition}";
        }
    }
}
