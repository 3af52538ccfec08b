/*
 * Applies one schema migration in a fixed order on the caller's connection. It creates the
 * Profiles table, then ProfileElements, which references Profiles and Elements, adds a nullable
 * ProfileId column to Aquariums only if it is not already there, and finally seeds one default
 * profile with up to four element amounts. Every step gets the same optional transaction and
 * attaches it to its commands when it is not null. A failure in the first three steps is logged
 * and rethrown as MigrationException, while failures during seeding are logged and swallowed.
 */
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;

namespace AquariumAssistant.Infrastructure.Migrations
{
    /// <summary>
    /// Миграция 002: Добавление таблицы Profiles и ProfileElements
    /// </summary>
    public class Migration_002_AddProfilesTable : MigrationBase
    {
        /// <summary>
        /// Also written into the start log message by ApplyAsync.
        /// </summary>
        public override string Description => "Добавление таблиц Profiles и ProfileElements, связывание Profiles и Aquariums с профилем";

        /// <summary>
        /// When transaction is null, each command runs directly on the connection with no
        /// transaction attached.
        /// </summary>
        public override async Task ApplyAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
        {
            Log.Information("Начало миграции: {Description}", Description);

            try
            {
                // The order matters because seeding inserts into both Profiles and
                // ProfileElements, so both tables must exist before SeedDefaultProfileAsync runs.
                await CreateProfilesTableAsync(connection, transaction);
                await CreateProfileElementsTableAsync(connection, transaction);
                await AddProfileIdToAquariumsAsync(connection, transaction);
                await SeedDefaultProfileAsync(connection, transaction);
                
                Log.Information("Миграция успешно завершена");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при выполнении миграции");
                // The message uses the migration's Name from the base class, and the original
                // exception is kept as the inner exception; seeding errors never reach this point
                // because they are caught inside SeedDefaultProfileAsync.
                throw new MigrationException($"Ошибка в миграции {Name}", ex);
            }
        }

        private async Task CreateProfilesTableAsync(SqliteConnection connection, SqliteTransaction? transaction)
        {
            Log.Information("Создание таблицы Profiles...");

            // CreatedAt has a CURRENT_TIMESTAMP default, which is why the seed insert supplies
            // only Name and Description.
            await CreateTableAsync(
                connection,
                "Profiles",
                new[]
                {
                    new ColumnDefinition("Id", "INTEGER", isNullable: false, isPrimaryKey: true, isAutoIncrement: true),
                    new ColumnDefinition("Name", "TEXT", isNullable: false),
                    new ColumnDefinition("Description", "TEXT", isNullable: true),
                    new ColumnDefinition("CreatedAt", "DATETIME", isNullable: false, defaultValue: "CURRENT_TIMESTAMP")
                },
                transaction
            );

            Log.Information("Таблица Profiles создана");
        }

        private async Task CreateProfileElementsTableAsync(SqliteConnection connection, SqliteTransaction? transaction)
        {
            Log.Information("Создание таблицы ProfileElements...");

            // UNIQUE (ProfileId, ElementId) lets a profile hold each element only once, so a
            // second row for the same pair fails. Deleting a profile or an element also removes
            // its ProfileElements rows through ON DELETE CASCADE.
            await CreateTableAsync(
                connection,
                "ProfileElements",
                new[]
                {
                    new ColumnDefinition("Id", "INTEGER", isNullable: false, isPrimaryKey: true, isAutoIncrement: true),
                    new ColumnDefinition("ProfileId", "INTEGER", isNullable: false),
                    new ColumnDefinition("ElementId", "INTEGER", isNullable: false),
                    new ColumnDefinition("Amount", "REAL", isNullable: false),
                    new ColumnDefinition("CreatedAt", "DATETIME", isNullable: false, defaultValue: "CURRENT_TIMESTAMP")
                },
                transaction,
                new[]
                {
                    new ConstraintDefinition("FK_ProfileElements_Profile", "FOREIGN KEY (ProfileId) REFERENCES Profiles(Id) ON DELETE CASCADE"),
                    new ConstraintDefinition("FK_ProfileElements_Element", "FOREIGN KEY (ElementId) REFERENCES Elements(Id) ON DELETE CASCADE"),
                    new ConstraintDefinition("UX_ProfileElements_ProfileId_ElementId", "UNIQUE (ProfileId, ElementId)")
                }
            );

            // Separate single-column indexes support lookups by profile and by element.
            await CreateIndexAsync(connection, "IX_ProfileElements_ProfileId", "ProfileElements", new[] { "ProfileId" }, transaction);
            await CreateIndexAsync(connection, "IX_ProfileElements_ElementId", "ProfileElements", new[] { "ElementId" }, transaction);

            Log.Information("Таблица ProfileElements создана");
        }

        private async Task AddProfileIdToAquariumsAsync(SqliteConnection connection, SqliteTransaction? transaction)
        {
            Log.Information("Добавление колонки ProfileId в таблицу Aquariums...");

            var columns = await connection.QueryAsync<dynamic>("PRAGMA table_info(Aquariums);", transaction: transaction);
            // The comparison is exact and case-sensitive.
            var profileIdExists = columns.Any(c => c.name.ToString() == "ProfileId");

            if (!profileIdExists)
            {
                // The column is nullable, so existing Aquariums rows stay valid with no profile,
                // and no foreign key to Profiles is declared for it.
                await AddColumnAsync(
                    connection,
                    "Aquariums",
                    new ColumnDefinition("ProfileId", "INTEGER", isNullable: true),
                    transaction
                );

                Log.Information("Колонка ProfileId добавлена в Aquariums");
            }
            else
            {
                Log.Information("Колонка ProfileId уже существует в Aquariums");
            }
        }

        private async Task SeedDefaultProfileAsync(SqliteConnection connection, SqliteTransaction? transaction)
        {
            Log.Information("Создание профиля по умолчанию...");

            try
            {
                // Проверяем, есть ли уже профили
                var checkSql = "SELECT COUNT(*) FROM Profiles";
                // If Profiles already has any row, the whole seed is skipped, so running it again
                // does not create a second default profile.
                await using var checkCmd = new SqliteCommand(checkSql, connection);
                if (transaction != null) checkCmd.Transaction = transaction;
                
                var count = await checkCmd.ExecuteScalarAsync();
                // COUNT(*) comes back as a 64-bit integer boxed in object, and Convert.ToInt32
                // unboxes and narrows it.
                if (Convert.ToInt32(count) > 0)
                {
                    Log.Information("В таблице Profiles уже есть данные, пропускаем заполнение");
                    return;
                }

                // Получаем ID элементов
                var elementSymbols = new[] { "NO₃", "PO₄", "K", "Fe" };
                // Only symbols actually found in Elements get an entry. Missing ones are logged
                // and later skipped, so the profile can end up with fewer than four elements. For
                // example, if only K and Fe exist, two rows are inserted.
                var elementIds = new Dictionary<string, int>();

                foreach (var symbol in elementSymbols)
                {
                    var getElementSql = "SELECT Id FROM Elements WHERE Symbol = @Symbol";
                    await using var getElementCmd = new SqliteCommand(getElementSql, connection);
                    if (transaction != null) getElementCmd.Transaction = transaction;
                    
                    getElementCmd.Parameters.AddWithValue("@Symbol", symbol);
                    // Returns null when no Elements row has this symbol; then the symbol is left
                    // out of elementIds.
                    var idResult = await getElementCmd.ExecuteScalarAsync();
                    
                    if (idResult != null)
                    {
                        elementIds[symbol] = Convert.ToInt32(idResult);
                        Log.Information($"Найден элемент {symbol}: Id = {idResult}");
                    }
                    else
                    {
                        Log.Warning($"Элемент {symbol} не найден в таблице Elements");
                    }
                }

                // Создаем профиль "Пробный"
                var profileSql = @"
            INSERT INTO Profiles (Name, Description) 
            VALUES (@Name, @Description);
            SELECT last_insert_rowid();";

                // One command runs the INSERT and then SELECT last_insert_rowid(), so the scalar
                // result is the Id generated for the new profile.
                await using var profileCmd = new SqliteCommand(profileSql, connection);
                if (transaction != null) profileCmd.Transaction = transaction;
                
                profileCmd.Parameters.AddWithValue("@Name", "Пробный");
                profileCmd.Parameters.AddWithValue("@Description", "Профиль по умолчанию, содержит минимально необходимые питательные вещества для растений.");
                
                var profileId = await profileCmd.ExecuteScalarAsync();
                // This Id becomes ProfileId for every ProfileElements row inserted below.
                var profileIdInt = Convert.ToInt32(profileId);
                Log.Information($"Создан профиль по умолчанию с ID: {profileIdInt}");

                // Добавляем элементы в профиль
                var elementsInserted = 0;
                var insertElementSql = @"
            INSERT INTO ProfileElements (ProfileId, ElementId, Amount) 
            VALUES (@ProfileId, @ElementId, @Amount)";

                // The keys must match the symbols in elementSymbols exactly, including the
                // subscript characters. Otherwise TryGetValue misses and that element is silently
                // skipped.
                var defaultAmounts = new Dictionary<string, double>
                {
                    { "Fe", 0.1 },     // 0.1 ppm
                    { "K", 5.0 },      // 5 ppm
                    { "NO₃", 1.0 },   // 1 ppm
                    { "PO₄", 0.1 }    // 0.1 ppm
                };

                foreach (var kvp in defaultAmounts)
                {
                    // The loop runs over the amounts, not over the found ids, so any symbol that
                    // has no Id is passed over.
                    if (elementIds.TryGetValue(kvp.Key, out var elementId))
                    {
                        // A new command is created for each row and disposed at the end of that
                        // iteration.
                        await using var insertCmd = new SqliteCommand(insertElementSql, connection);
                        if (transaction != null) insertCmd.Transaction = transaction;
                        
                        insertCmd.Parameters.AddWithValue("@ProfileId", profileIdInt);
                        insertCmd.Parameters.AddWithValue("@ElementId", elementId);
                        insertCmd.Parameters.AddWithValue("@Amount", kvp.Value);
                        await insertCmd.ExecuteNonQueryAsync();
                        // Counts only the rows that were actually inserted. The total logged
                        // afterwards can be anywhere from 0 to 4.
                        elementsInserted++;
                        Log.Information($"Добавлен элемент {kvp.Key} в профиль");
                    }
                }

                Log.Information($"Добавлено {elementsInserted} элементов в профиль по умолчанию");
            }
            catch (Exception ex)
            {
                // After this catch, ApplyAsync still logs success and returns normally. Anything
                // inserted before the error, such as the profile row without its elements, stays
                // in place. On a later run the existing profile causes the seed to be skipped, so
                // the missing elements are not added then.
                Log.Error(ex, "Ошибка при создании профиля по умолчанию");
                // Не выбрасываем исключение, так как это не критично для работы
            }
        }
    }
}
