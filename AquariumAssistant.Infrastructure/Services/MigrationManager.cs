using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AquariumAssistant.Infrastructure.Interfaces;
using Microsoft.Data.Sqlite;
using Serilog;

namespace AquariumAssistant.Infrastructure.Services
{
    /// <summary>
    /// Менеджер миграций для управления версиями схемы БД
    /// </summary>
    public class MigrationManager : IMigrationManager
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly List<MigrationBase> _migrations;

        public MigrationManager(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
            // The set of migrations is fixed when the manager is constructed; types added to the
            // assembly later are not seen by this instance.
            _migrations = MigrationLoader.LoadAvailableMigrations();
        }

        /// <summary>
        /// Проверяет необходимость применения миграций и применяет их при необходимости
        /// </summary>
        /// <returns>True, если миграции не нужны или успешно выполнены</returns>
        public async Task<bool> CheckAndApplyMigrationsAsync()
        {
            try
            {
                var databasePath = _databaseManager.GetLastDatabasePath();
                Log.Information($"Путь к БД (GetLastDatabasePath): {databasePath ?? "null"}");

                // With no known database path nothing is migrated and the check reports success.
                if (string.IsNullOrEmpty(databasePath))
                {
                    Log.Information("База данных не существует или путь не указан. Миграции не требуются.");
                    return true;
                }

                // The history table is created before pending migrations are read, so a file that
                // has never been migrated reports every migration as pending.
                await using var connection = await _databaseManager.CreateConnectionAsync(databasePath);
                // Создаем таблицу истории миграций, если она не существует
                await EnsureMigrationHistoryTableAsync(connection);

                // Находим миграции для выполнения
                var pendingMigrations = await GetPendingMigrationsAsync(connection);

                // An empty pending list returns without opening any transaction.
                if (!pendingMigrations.Any())
                {
                    Log.Information("Нет ожидающих миграций.");
                    return true;
                }

                Log.Information($"Найдено {pendingMigrations.Count()} ожидающих миграций.");

                // Выполняем миграции в порядке их появления
                await ApplyPendingMigrationsAsync(connection, pendingMigrations);

                Log.Information("Миграции успешно выполнены");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при выполнении миграций");
                throw;
            }
        }

        /// <summary>
        /// Применяет все ожидающие миграции по порядку
        /// </summary>
        /// <param name="connection">Соединение с БД</param>
        /// <param name="pendingMigrations">Список миграций для применения</param>
        private async Task ApplyPendingMigrationsAsync(SqliteConnection connection, List<MigrationBase> pendingMigrations)
        {
            // Выполняем каждую миграцию
            foreach (var migration in pendingMigrations)
            {
                await ApplySingleMigrationAsync(connection, migration);
            }
        }

        /// <summary>
        /// Применяет одну миграцию с использованием транзакции
        /// </summary>
        /// <param name="connection">Соединение с БД</param>
        /// <param name="migration">Миграция для применения</param>
        private async Task ApplySingleMigrationAsync(SqliteConnection connection, MigrationBase migration)
        {
            Log.Information($"Применение миграции: {migration.Name} - {migration.Description}");

            // Each migration gets its own transaction, so a failure rolls back only that step, and
            // earlier steps stay applied and recorded.
            using var transaction = connection.BeginTransaction();
            try
            {
                await migration.ApplyAsync(connection, transaction);
                // The history row is written inside the same transaction as the schema change, so
                // a step is recorded only when its changes commit.
                await MarkMigrationAppliedAsync(connection, migration.Name, transaction);
                await transaction.CommitAsync();

                Log.Information($"Миграция {migration.Name} успешно применена");
            }
            catch (Exception ex)
            {
                // The rollback runs before the wrap, so the thrown MigrationException always
                // leaves the failed step unrecorded and it is retried on the next start.
                await transaction.RollbackAsync();
                Log.Error(ex, $"Ошибка применения миграции {migration.Name}");
                throw new MigrationException($"Ошибка в миграции {migration.Name}", ex);
            }
        }

        /// <summary>
        /// Получает список миграций, которые нужно применить
        /// </summary>
        /// <param name="connection">Соединение с БД</param>
        /// <returns>Список миграций для применения</returns>
        public async Task<List<MigrationBase>> GetPendingMigrationsAsync(SqliteConnection connection)
        {
            // Получаем список уже примененных миграций
            var appliedMigrations = await GetAppliedMigrationsAsync(connection);

            // Возвращаем миграции, которые еще не применены, отсортированные по имени
            return _migrations
                .Where(m => !appliedMigrations.Contains(m.Name))
                .OrderBy(m => m.Name)
                .ToList();
        }

        #region Дополнительные методы

        /// <summary>
        /// Извлекает порядок из имени миграции
        /// </summary>
        /// <param name="migrationName">Имя миграции (например, "Migration_0001_InitialSchema")</param>
        /// <returns>Порядковое число из имени миграции</returns>
        private int GetMigrationOrder(string migrationName)
        {
            // Извлекаем номер из имени миграции (например, "Migration_0001_InitialSchema" -> 1)
            var match = Regex.Match(migrationName, @"Migration_(\d+)");
            // A name with no Migration_ followed by digits gets int.MaxValue, so it sorts after
            // every numbered name; "Migration_0001_InitialSchema" gives 1.
            if (match.Success)
            {
                return int.Parse(match.Groups[1].Value);
            }
            return int.MaxValue; // Если номер не найден, используем максимальное значение
        }

        /// <summary>
        /// Создает таблицу истории миграций, если она не существует
        /// </summary>
        private async Task EnsureMigrationHistoryTableAsync(SqliteConnection connection)
        {
            // Name is the primary key, so recording the same migration twice fails the insert and
            // rolls back that migration's transaction.
            var sql = @"
                CREATE TABLE IF NOT EXISTS MigrationHistory (
                    Name TEXT PRIMARY KEY,
                    AppliedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";

            await using var cmd = new SqliteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Получает список имен уже примененных миграций
        /// </summary>
        private async Task<HashSet<string>> GetAppliedMigrationsAsync(SqliteConnection connection)
        {
            var sql = "SELECT Name FROM MigrationHistory";
            var appliedMigrations = new HashSet<string>();

            await using var cmd = new SqliteCommand(sql, connection);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Names are matched exactly, so renaming a migration class makes it pending again.
                appliedMigrations.Add(reader.GetString(0));
            }

            return appliedMigrations;
        }

        /// <summary>
        /// Отмечает миграцию как примененную
        /// </summary>
        private async Task MarkMigrationAppliedAsync(
            SqliteConnection connection,
            string migrationName,
            SqliteTransaction? transaction = null)
        {
            var sql = "INSERT INTO MigrationHistory (Name) VALUES (@Name)";

            await using var cmd = new SqliteCommand(sql, connection);
            if (transaction != null)
            {
                cmd.Transaction = transaction;
            }
            cmd.Parameters.AddWithValue("@Name", migrationName);

            await cmd.ExecuteNonQueryAsync();
        }

        #endregion
    }
}
