/*
 * Moves the schema from free-text element names to a shared Elements table. ApplyAsync runs six
 * steps in a fixed order on one connection, and every command is given the optional transaction
 * whenever it is not null. The steps create and seed Elements, add a nullable ElementId to
 * TestTypes and fill it by matching each test's Parameter text, then rebuild FertilizerComponents
 * so each row points to an element by ElementId instead of holding an ElementName. The
 * symbol-to-Id dictionary returned by the seeding step is the state the later steps share, so it
 * must be built before they run. Test types whose names match no element are left unlinked, and
 * such fertilizer components are not carried into the rebuilt table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Serilog;

namespace AquariumAssistant.Infrastructure.Migrations;

/// <summary>
/// Миграция 1: Добавление таблицы Elements и связывание с TestTypes и FertilizerComponents
/// </summary>
public class Migration_001_AddElementsTable : MigrationBase
{
    /// <inheritdoc />
    public override string Description => "Добавление таблицы Elements, связывание TestTypes и FertilizerComponents с элементами";

    /// <inheritdoc />
    public override async Task ApplyAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        Log.Information("Начало миграции: {Description}", Description);
        
        // The order of the steps matters. Elements must exist before it is seeded, the ElementId
        // column must be added before step 5 writes it, and the element map from step 4 feeds both
        // step 5 and step 6. A failure in any step is logged and rewrapped below; this method does
        // not roll back, which is left to whoever owns the transaction.
        try
        {
            // Шаг 1: Создаем таблицу Elements
            await CreateElementsTableAsync(connection, transaction);
            
            // Шаг 2: Добавляем ElementId в TestTypes
            await AddElementIdToTestTypesAsync(connection, transaction);
            
            // Шаг 3: Получаем существующие записи для сопоставления
            var existingTests = await GetExistingTestTypesAsync(connection, transaction);
            
            // Шаг 4: Заполняем таблицу Elements базовыми данными
            var elementMapping = await SeedElementsTableAsync(connection, transaction);
            
            // Шаг 5: Обновляем TestTypes сопоставлением с элементами
            await UpdateTestTypesWithElementsAsync(connection, existingTests, elementMapping, transaction);
            
            // Шаг 6: Пересоздаем FertilizerComponents с новой структурой
            await RecreateFertilizerComponentsWithElementsAsync(connection, elementMapping, transaction);
            
            Log.Information("Миграция успешно завершена");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при выполнении миграции");
            // Name comes from MigrationBase. The original exception is kept as the inner
            // exception, so callers see one MigrationException type with the real cause inside.
            throw new MigrationException("Ошибка в миграции " + Name, ex);
        }
    }

    /// <summary>
    /// Создает таблицу Elements
    /// </summary>
    private async Task CreateElementsTableAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        Log.Information("Создание таблицы Elements...");
        
        // UQ_Elements_Symbol allows at most one row per Symbol. That is what lets
        // SeedElementsTableAsync look an element up by Symbol and reuse the single Id it finds.
        await CreateTableAsync(connection, "Elements", new[]
        {
            new ColumnDefinition("Id", "INTEGER", isPrimaryKey: true, isAutoIncrement: true),
            new ColumnDefinition("Symbol", "TEXT", isNullable: false),
            new ColumnDefinition("Name", "TEXT", isNullable: false),
            new ColumnDefinition("CreatedAt", "DATETIME", isNullable: false, defaultValue: "CURRENT_TIMESTAMP")
        }, transaction, new[]
        {
            new ConstraintDefinition("UQ_Elements_Symbol", "UNIQUE(Symbol)")
        });
        
        Log.Information("Таблица Elements создана");
    }

    /// <summary>
    /// Добавляет поле ElementId в таблицу TestTypes
    /// </summary>
    private async Task AddElementIdToTestTypesAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var columns = await GetTableColumnsAsync(connection, "TestTypes", transaction);
        
        // Because of this check the step is skipped when the column already exists, so a rerun
        // does not attempt a duplicate column. The column is nullable because existing rows, and
        // parameters that match no element, have no element to point to.
        if (!columns.Contains("ElementId"))
        {
            Log.Information("Добавление колонки ElementId в таблицу TestTypes...");
            
            await AddColumnAsync(connection, "TestTypes", 
                new ColumnDefinition("ElementId", "INTEGER", isNullable: true), 
                transaction);
                
            // The index is created only together with the column, so a run that finds the column
            // already present does not try to create the index again.
            await CreateIndexAsync(connection, "IX_TestTypes_ElementId", "TestTypes", 
                new[] { "ElementId" }, transaction);
                
            Log.Information("Колонка ElementId добавлена");
        }
        else
        {
            Log.Information("Колонка ElementId уже существует в таблице TestTypes");
        }
    }

    /// <summary>
    /// Получает существующие тестовые параметры
    /// </summary>
    private async Task<List<TestTypeInfo>> GetExistingTestTypesAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        Log.Information("Получение существующих тестовых параметров...");
        var tests = new List<TestTypeInfo>();

        // Ordering by Id makes the updates and their log lines follow table order. Parameter and
        // Unit are read with GetString, so a NULL in either column throws and aborts the migration
        // through ApplyAsync's catch.
        var sql = "SELECT Id, Parameter, Unit FROM TestTypes ORDER BY Id";
        await using var command = new SqliteCommand(sql, connection);
        
        // With Microsoft.Data.Sqlite, a command on a connection that has an open transaction must
        // carry that transaction. That is why each command here attaches it whenever one was
        // passed.
        if (transaction != null)
            command.Transaction = transaction;

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            tests.Add(new TestTypeInfo
            {
                Id = reader.GetInt32(0),
                Parameter = reader.GetString(1),
                Unit = reader.GetString(2)
            });
        }

        Log.Information($"Получено {tests.Count} тестовых параметров");
        return tests;
    }

    /// <summary>
    /// Заполняет таблицу Elements базовыми данными
    /// </summary>
    private async Task<Dictionary<string, int>> SeedElementsTableAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        Log.Information("Заполнение таблицы Elements...");
        
        // Основные химические элементы
        var elementsData = new[]
        {
            (Symbol: "NO₃", Name: "Нитрат"),
            (Symbol: "NO₂", Name: "Нитрит"),
            (Symbol: "PO₄", Name: "Фосфат"),
            (Symbol: "K", Name: "Калий"),
            (Symbol: "Ca", Name: "Кальций"),
            (Symbol: "Mg", Name: "Магний"),
            (Symbol: "Fe", Name: "Железо"),
            (Symbol: "Mn", Name: "Марганец"),
            (Symbol: "Cu", Name: "Медь"),
            (Symbol: "Zn", Name: "Цинк"),
            (Symbol: "B", Name: "Бор"),
            (Symbol: "Mo", Name: "Молибден"),
            (Symbol: "Cl", Name: "Хлор"),
            (Symbol: "S", Name: "Сера")
        };

        // By the end of the loop this holds an Id for all fourteen symbols above, whether each was
        // found or inserted. Steps 5 and 6 can only link to symbols present here.
        var elementMapping = new Dictionary<string, int>();

        foreach (var element in elementsData)
        {
            // Проверяем, существует ли уже элемент
            var checkSql = "SELECT Id FROM Elements WHERE Symbol = @Symbol";
            await using var checkCmd = new SqliteCommand(checkSql, connection);
            if (transaction != null) checkCmd.Transaction = transaction;
            checkCmd.Parameters.AddWithValue("@Symbol", element.Symbol);
            
            // ExecuteScalarAsync returns null when no row matches, and that is the signal to
            // insert. SQLite returns the Id as a 64-bit integer, hence the Convert.ToInt32 calls.
            var existingId = await checkCmd.ExecuteScalarAsync();
            
            // When the symbol already exists, its Id is reused and nothing is inserted. Rerunning
            // the seeding therefore neither duplicates rows nor runs into UQ_Elements_Symbol.
            if (existingId != null)
            {
                elementMapping[element.Symbol] = Convert.ToInt32(existingId);
                Log.Information($"Элемент {element.Name} ({element.Symbol}) уже существует (Id: {existingId})");
                continue;
            }

            // Вставляем новый элемент
            var insertSql = @"
                INSERT INTO Elements (Symbol, Name)
                VALUES (@Symbol, @Name);
                SELECT last_insert_rowid();";
            
            // The INSERT and the SELECT run as one command. The INSERT yields no rows, so
            // ExecuteScalarAsync returns the value of last_insert_rowid(), which is the Id just
            // assigned to this element.
            await using var insertCmd = new SqliteCommand(insertSql, connection);
            if (transaction != null) insertCmd.Transaction = transaction;
            insertCmd.Parameters.AddWithValue("@Symbol", element.Symbol);
            insertCmd.Parameters.AddWithValue("@Name", element.Name);
            
            var newId = await insertCmd.ExecuteScalarAsync();
            elementMapping[element.Symbol] = Convert.ToInt32(newId);
            
            Log.Information($"Добавлен элемент: {element.Name} ({element.Symbol}), Id: {newId}");
        }
        
        return elementMapping;
    }

    /// <summary>
    /// Обновляет TestTypes сопоставлением с элементами
    /// </summary>
    private async Task UpdateTestTypesWithElementsAsync(
        SqliteConnection connection,
        List<TestTypeInfo> tests,
        Dictionary<string, int> elementMapping,
        SqliteTransaction? transaction = null)
    {
        Log.Information("Сопоставление тестовых параметров с элементами...");

        // Таблица соответствия параметров к элементам
        var parameterMappings = new Dictionary<string, string>
        {
            // Нитрат
            { "NO₃", "NO₃" },
            { "Нитрат", "NO₃" },
            
            // Нитрит
            { "NO₂", "NO₂" },
            { "Нитрит", "NO₂" },
            
            // Фосфат
            { "PO₄", "PO₄" },
            { "Фосфат", "PO₄" },
            
            // Калий
            { "K", "K" },
            { "Калий", "K" },
            
            // Кальций
            { "Ca", "Ca" },
            { "Кальций", "Ca" },
            
            // Магний
            { "Mg", "Mg" },
            { "Магний", "Mg" },
            
            // Железо
            { "Fe", "Fe" },
            { "Железо", "Fe" },
            
            // Марганец
            { "Mn", "Mn" },
            { "Марганец", "Mn" },
            
            // Медь
            { "Cu", "Cu" },
            { "Медь", "Cu" }
            
            // KH, GH, pH, CO2 НЕ сопоставляются с химическими элементами
            // Это стандартные параметры аквариумной химии
        };

        // For each test, the skip list below is checked first. Otherwise, the first key of
        // parameterMappings in the dictionary's enumeration order that occurs anywhere in
        // Parameter, ignoring case, picks the symbol. For example, "Нитрат (NO₃)" hits the first
        // key "NO₃" and gets that element's Id, and "Нитрат" alone hits the key "Нитрат" and gets
        // the same symbol.
        foreach (var test in tests)
        {
            // Пропускаем параметры, которые не должны сопоставляться с элементами
            if (test.Parameter.Contains("KH", StringComparison.OrdinalIgnoreCase) ||
                test.Parameter.Contains("Жёсткость временная", StringComparison.OrdinalIgnoreCase) ||
                test.Parameter.Contains("GH", StringComparison.OrdinalIgnoreCase) ||
                test.Parameter.Contains("Жёсткость общая", StringComparison.OrdinalIgnoreCase) ||
                test.Parameter.Contains("CO₂", StringComparison.OrdinalIgnoreCase) ||
                test.Parameter.Contains("Углекислый газ", StringComparison.OrdinalIgnoreCase) ||
                test.Parameter.Contains("pH", StringComparison.Ordinal) ||
                test.Parameter.Contains("Кислотность", StringComparison.OrdinalIgnoreCase))
            {
                // Reached when Parameter contains any hardness, CO₂ or acidity marker, so such
                // tests are never compared with the element keys. The "pH" clause uses Ordinal and
                // is case-sensitive, unlike the others, so only that exact casing is caught by it.
                Log.Information($"Пропущен параметр '{test.Parameter}' (KH, GH, pH, CO₂ и т.д.)");
                continue;
            }

            // Находим подходящий элемент
            string? elementSymbol = null;
            
            // Keys are found as substrings, so when a Parameter contains several keys, the
            // enumeration order decides the result: the loop stops at the first hit.
            foreach (var mapping in parameterMappings)
            {
                if (test.Parameter.Contains(mapping.Key, StringComparison.OrdinalIgnoreCase))
                {
                    elementSymbol = mapping.Value;
                    break;
                }
            }

            // A test with no matching key gets no UPDATE, so its ElementId keeps its previous
            // value, which is NULL when step 2 has just added the column. Every symbol that
            // parameterMappings can yield is among those seeded, so the ContainsKey test passes
            // whenever a key matched.
            if (elementSymbol != null && elementMapping.ContainsKey(elementSymbol))
            {
                var elementId = elementMapping[elementSymbol];
                
                var updateSql = "UPDATE TestTypes SET ElementId = @ElementId WHERE Id = @Id";
                await using var updateCmd = new SqliteCommand(updateSql, connection);
                if (transaction != null) updateCmd.Transaction = transaction;
                updateCmd.Parameters.AddWithValue("@ElementId", elementId);
                updateCmd.Parameters.AddWithValue("@Id", test.Id);
                
                await updateCmd.ExecuteNonQueryAsync();
                Log.Information($"Сопоставлен параметр '{test.Parameter}' с элементом {elementSymbol} (Id: {elementId})");
            }
            else
            {
                Log.Information($"Параметр '{test.Parameter}' не сопоставлен с элементом");
            }
        }
        
        Log.Information("Сопоставление тестовых параметров завершено");
    }

    /// <summary>
    /// Пересоздает таблицу FertilizerComponents с привязкой к элементам
    /// </summary>
    private async Task RecreateFertilizerComponentsWithElementsAsync(
        SqliteConnection connection,
        Dictionary<string, int> elementMapping,
        SqliteTransaction? transaction = null)
    {
        Log.Information("Пересоздание таблицы FertilizerComponents с привязкой к элементам...");

        // The table is rebuilt through a copy. Old rows are read into memory before anything
        // changes, FertilizerComponents_NEW is created and filled, the two tables swap names, and
        // the old one is dropped. The renames must come before
        // CreateFertilizerComponentsIndexesAsync, because the indexes are created on the name
        // FertilizerComponents.
        try
        {
            // Шаг 1: Получаем существующие данные
            var oldComponents = await GetExistingFertilizerComponentsAsync(connection, transaction);
            
            // Шаг 2: Создаем новую таблицу FertilizerComponents с ElementId
            await CreateTempFertilizerComponentsTableAsync(connection, transaction);
            
            // Шаг 3: Переносим данные с маппингом имен элементов на ElementId
            await TransferFertilizerComponentsDataAsync(connection, oldComponents, elementMapping, transaction);
            
            // Шаг 4: Переименовываем старую таблицу и новую
            await RenameTableAsync(connection, "FertilizerComponents", "FertilizerComponents_OLD", transaction);
            // After this rename the rebuilt table carries the original name. The old rows stay in
            // FertilizerComponents_OLD until the drop at the end of this block.
            await RenameTableAsync(connection, "FertilizerComponents_NEW", "FertilizerComponents", transaction);
            
            // Шаг 5: Создаем индексы
            await CreateFertilizerComponentsIndexesAsync(connection, transaction);
            
            // Шаг 6: Удаляем старую таблицу
            await DropTableAsync(connection, "FertilizerComponents_OLD", transaction);
            
            Log.Information("Таблица FertilizerComponents успешно обновлена");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при пересоздании таблицы FertilizerComponents");
            // Rethrows the exception unchanged so that ApplyAsync's catch can wrap it in a
            // MigrationException.
            throw;
        }
    }

    /// <summary>
    /// Получает существующие компоненты удобрений
    /// </summary>
    private async Task<List<OldComponent>> GetExistingFertilizerComponentsAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var components = new List<OldComponent>();

        // ElementName, the old table's text column, is the value the transfer step turns into an
        // ElementId. GetString, GetDouble and GetDateTime are used below, so a NULL in any of
        // these columns throws.
        var sql = @"
            SELECT fc.Id, fc.FertilizerId, fc.ElementName, fc.MgPerMl, fc.CreatedAt
            FROM FertilizerComponents fc
            ORDER BY fc.Id";
        
        await using var command = new SqliteCommand(sql, connection);
        if (transaction != null) command.Transaction = transaction;

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            components.Add(new OldComponent
            {
                Id = reader.GetInt32(0),
                FertilizerId = reader.GetInt32(1),
                ElementName = reader.GetString(2),
                MgPerMl = reader.GetDouble(3),
                CreatedAt = reader.GetDateTime(4)
            });
        }

        Log.Information($"Получено {components.Count} записей о составе удобрений");
        return components;
    }

    /// <summary>
    /// Создает временную таблицу FertilizerComponents_NEW
    /// </summary>
    private async Task CreateTempFertilizerComponentsTableAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        // Because ElementId is NOT NULL, a component can be inserted only once its element is
        // known, and unmatched components are skipped in the transfer. Both foreign keys cascade
        // on delete: when SQLite foreign key enforcement is on, deleting a fertilizer or an
        // element also deletes its component rows.
        await CreateTableAsync(connection, "FertilizerComponents_NEW", new[]
        {
            new ColumnDefinition("Id", "INTEGER", isPrimaryKey: true, isAutoIncrement: true),
            new ColumnDefinition("FertilizerId", "INTEGER", isNullable: false),
            new ColumnDefinition("ElementId", "INTEGER", isNullable: false),
            new ColumnDefinition("MgPerMl", "REAL", isNullable: false),
            new ColumnDefinition("CreatedAt", "DATETIME", isNullable: false, defaultValue: "CURRENT_TIMESTAMP")
        }, transaction, new[]
        {
            new ConstraintDefinition("FK_FertilizerComponents_Fertilizer", "FOREIGN KEY (FertilizerId) REFERENCES Fertilizers(Id) ON DELETE CASCADE"),
            new ConstraintDefinition("FK_FertilizerComponents_Element", "FOREIGN KEY (ElementId) REFERENCES Elements(Id) ON DELETE CASCADE")
        });
        
        Log.Information("Временная таблица FertilizerComponents_NEW создана");
    }

    /// <summary>
    /// Переносит данные о составе в новую таблицу
    /// </summary>
    private async Task TransferFertilizerComponentsDataAsync(
        SqliteConnection connection,
        List<OldComponent> oldComponents,
        Dictionary<string, int> elementMapping,
        SqliteTransaction? transaction = null)
    {
        Log.Information("Перенос данных в новую таблицу...");

        // Маппинг имен элементов на символы
        // Поддерживаем как полные имена (Железо, Магний), так и символы (Fe, Mg)
        var nameToSymbolMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Азотные соединения
            { "NO₃", "NO₃" },
            { "NO3", "NO₃" },
            { "Нитрат", "NO₃" },
            { "NH₃", "NO₃" },
            { "NH3", "NO₃" },
            { "Аммиак", "NO₃" },
            { "NH₄", "NO₃" },
            { "NH4", "NO₃" },
            { "Аммоний", "NO₃" },
            { "N", "NO₃" },
            { "Азот", "NO₃" },
            
            // Нитрит
            { "NO₂", "NO₂" },
            { "NO2", "NO₂" },
            { "Нитрит", "NO₂" },
            
            // Фосфат
            { "PO₄", "PO₄" },
            { "PO4", "PO₄" },
            { "Фосфат", "PO₄" },
            
            // Металлы
            { "K", "K" },
            { "Калий", "K" },
            
            { "Fe", "Fe" },
            { "Железо", "Fe" },
            
            { "Mg", "Mg" },
            { "Магний", "Mg" },
            
            { "Mn", "Mn" },
            { "Марганец", "Mn" },
            
            { "Zn", "Zn" },
            { "Цинк", "Zn" },
            
            { "B", "B" },
            { "Бор", "B" },
            
            { "Mo", "Mo" },
            { "Молибден", "Mo" },
            
            { "Cu", "Cu" },
            { "Медь", "Cu" },
            
            { "Ca", "Ca" },
            { "Кальций", "Ca" },
            
            { "Cl", "Cl" },
            { "Хлор", "Cl" },
            
            { "S", "S" },
            { "Сера", "S" }
        };

        // nameToSymbolMap compares keys ignoring case and accepts plain digits as well as
        // subscripts, so "no3" and "NO₃" both give "NO₃". All the nitrogen forms listed, including
        // ammonia, ammonium, "N" and "Азот", are folded into the NO₃ element.
        var transferred = 0;
        var skipped = 0;

        foreach (var oldComponent in oldComponents)
        {
            // Находим соответствующий элемент
            string? elementSymbol = null;
            
            // An exact dictionary lookup with case-insensitive keys. A name with extra text, such
            // as "Железо (хелат)", is then taken by its first word that the map knows.
            if (nameToSymbolMap.TryGetValue(oldComponent.ElementName, out var mappedSymbol))
            {
                elementSymbol = mappedSymbol;
            }
            else
            {
                // As a worked example of the fallback, "Калий/Магний" is not a key. It splits into
                // "Калий" and "Магний", and the first word found gives "K". Words the map does not
                // know give null from GetValueOrDefault and are passed over. If no word matches,
                // elementSymbol stays null.
                elementSymbol = oldComponent.ElementName.Split([' ', '(', ')', ',', '/', '-'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(word => nameToSymbolMap.GetValueOrDefault(word))
                    .FirstOrDefault(symbol => symbol != null);
            }
            
            // A row is carried over only when its symbol maps both here and in elementMapping.
            // Anything else is logged and skipped, so the rows whose original Id is dropped are
            // lost when the old table is dropped below.
            if (elementSymbol != null && elementMapping.TryGetValue(elementSymbol, out var elementId))
            {
                // CreatedAt is written explicitly, so the copied row keeps its old timestamp
                // instead of getting the column default CURRENT_TIMESTAMP.
                await InsertDataAsync(connection, "FertilizerComponents_NEW", new Dictionary<string, object?>
                {
                    ["FertilizerId"] = oldComponent.FertilizerId,
                    ["ElementId"] = elementId,
                    ["MgPerMl"] = oldComponent.MgPerMl,
                    ["CreatedAt"] = oldComponent.CreatedAt
                }, transaction);
                
                transferred++;
            }
            else
            {
                Log.Warning($"Пропущен элемент: {oldComponent.ElementName} (FertilizerId: {oldComponent.FertilizerId})");
                skipped++;
            }
        }

        // Every old row takes exactly one branch above, so transferred plus skipped equals the
        // number of rows that were read.
        Log.Information($"Перенесено записей: {transferred}, пропущено: {skipped}");
    }

    /// <summary>
    /// Создает индексы для FertilizerComponents
    /// </summary>
    private async Task CreateFertilizerComponentsIndexesAsync(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        // This runs after the renames, so both indexes are built on the final FertilizerComponents
        // table rather than on the temporary name.
        await CreateIndexAsync(connection, "IX_FertilizerComponents_FertilizerId", 
            "FertilizerComponents", new[] { "FertilizerId" }, transaction);
        
        await CreateIndexAsync(connection, "IX_FertilizerComponents_ElementId", 
            "FertilizerComponents", new[] { "ElementId" }, transaction);
            
        Log.Information("Индексы для таблицы FertilizerComponents созданы");
    }

    /// <summary>
    /// Информация о тестовом параметре
    /// </summary>
    private class TestTypeInfo
    {
        /// <summary>
        /// Holds one TestTypes row as it was read before any update. Id is the key that
        /// UpdateTestTypesWithElementsAsync uses in its WHERE clause.
        /// </summary>
        public int Id { get; set; }
        public string Parameter { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Информация о старом компоненте удобрения
    /// </summary>
    private class OldComponent
    {
        public int Id { get; set; }
        public int FertilizerId { get; set; }
        /// <summary>
        /// Holds the free text that the transfer step turns into a symbol, first as a whole and
        /// otherwise word by word.
        /// </summary>
        public string ElementName { get; set; } = string.Empty;
        public double MgPerMl { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
