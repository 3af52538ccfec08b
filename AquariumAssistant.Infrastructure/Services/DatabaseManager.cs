/*
 * Manages one SQLite file for the application through a single shared connection. It can create a
 * new file with its schema and seed data, open and check an existing file, copy a template, back
 * up or copy the file, and clear the journal tables. Each method that switches files calls
 * CloseDatabase first, then sets _connection, and assigns CurrentDatabasePath only after success;
 * that setter saves the path to the settings. IsDatabaseAvailable looks only at that path, while
 * IsDatabaseConnected probes the live connection. After a file is created or opened, a
 * MigrationManager built on this instance updates the schema, and a failure while creating or
 * opening closes the connection again and returns false.
 */
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;

namespace AquariumAssistant.Infrastructure.Services;

public class DatabaseManager : IDatabaseManager, IDisposable
{
    /// <summary>
    /// The {0} is replaced by the file path exactly as given, so "aquarium.db" yields "Data
    /// Source=aquarium.db;". The new-file, existing-file and backup-target connections all build
    /// their strings this way.
    /// </summary>
    private readonly string _connectionStringTemplate = "Data Source={0};";
    
    /// <summary>
    /// This is the one connection shared by all members. It is replaced when a file is created or
    /// opened and set to null by CloseDatabase; connections returned by CreateConnectionAsync are
    /// not tracked here unless they are assigned to it.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// The settings are loaded once, when the manager is built, and the CurrentDatabasePath setter
    /// writes to this same instance and saves it.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    
    /// <summary>
    /// Unlike IsDatabaseAvailable, this sends a query on every read, so it costs a round trip to
    /// SQLite and reports false for a connection that is open but unusable.
    /// </summary>
    public bool IsDatabaseConnected
    {
        get
        {
            if (_connection == null || _connection.State != System.Data.ConnectionState.Open)
                return false;

            try
            {
                using var command = _connection.CreateCommand();
                command.CommandText = "SELECT 1;";
                var result = command.ExecuteScalar();
                // ExecuteScalar returns the boxed 1 from the query; any other result, and any
                // exception caught below, counts as not connected.
                return result != null && Convert.ToInt32(result) == 1;
            }
            catch
            {
                return false;
            }
        }
    }
    
    /// <summary>
    /// The backing store comes from the C# field keyword, and the setter is private, so only the
    /// create, open and close paths change the value.
    /// </summary>
    public string? CurrentDatabasePath
    {
        get;
        private set
        {
            // Returning early on an unchanged value avoids saving the settings again for nothing.
            if (field == value) return;

            field = value;

            // An empty value, as set by CloseDatabase, is not saved, so the last opened path
            // survives closing and GetLastDatabasePath offers it again.
            if (!string.IsNullOrEmpty(value))
            {
                // Сохраняем в настройках
                _settings.LastDatabasePath = value;
                _settings.Save();
            }
        }
    }
    
    /// <summary>
    /// This is judged from the path alone, not from the connection state, and it is the check that
    /// GetOpenConnectionAsync and GetConnection make before handing out the connection.
    /// </summary>
    public bool IsDatabaseAvailable => !string.IsNullOrEmpty(CurrentDatabasePath);
    public bool HasSavedDatabase => !string.IsNullOrEmpty(GetLastDatabasePath());
    
    public string? GetLastDatabasePath()
    {
        var path = _settings.LastDatabasePath;
        // A saved path whose file has since been deleted or moved yields null, so HasSavedDatabase
        // is false in that case.
        return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
    }

    public async Task<SqliteConnection> GetOpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        if (!IsDatabaseAvailable)
            throw new InvalidOperationException("База данных не подключена.");

        // A connection that exists but was closed is reopened here rather than replaced, so
        // callers keep getting the same instance.
        if (_connection != null && _connection.State != System.Data.ConnectionState.Open)
            await _connection.OpenAsync(cancellationToken);

        return _connection!;
    }
    
    /// <summary>
    /// The fresh file is built in a fixed order: release the old connection, remove any file at the
    /// path, write a zero-length file, open it, create the schema, seed TestTypes and Fertilizers,
    /// record the path, then run migrations. SQLite treats a zero-length file as an empty database,
    /// so the schema script can use plain CREATE TABLE.
    /// </summary>
    public async Task<bool> CreateNewDatabaseAsync(string filePath)
    {
        try
        {
            // The connection open now is closed first, so it and its file are not left behind.
            CloseDatabase();

            // The result of TryDeleteFile is not used. If the file could not be deleted, the empty
            // write below either overwrites it or throws into the catch.
            if (File.Exists(filePath))
            {
                // Если файл существует, пытаемся удалить его
                TryDeleteFile(filePath);
            }

            // 1. Убедиться, что папка существует
            var dir = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null or empty for a bare file name. In that case no folder
            // is created and the file is written relative to the current directory.
            if (!Directory.Exists(dir) && !string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            
            // 2. Создаём новый файл
            await File.WriteAllBytesAsync(filePath, []);

            // 3. Открываем соединение
            var connectionString = string.Format(_connectionStringTemplate, filePath);

            // The connection is stored before the schema step because
            // InitializeDatabaseSchemaAsync and both seed methods work on _connection. Each of
            // them returns silently when IsDatabaseConnected is false.
            _connection = new SqliteConnection(connectionString);
            await _connection.OpenAsync();

            // 4. Создаём схему
            await InitializeDatabaseSchemaAsync();

            // 5. Заполняем таблицу TestTypes эталонными данными аквариумного теста
            await AddDefaultTestTypesAsync();

            // 6. Заполняем таблицу Fertilizers эталонными данными:
            await AddDefaultFertilizersAsync();
            
            // 7. Обновляем состояние
            CurrentDatabasePath = filePath;

            Log.Information("Новая база данных успешно создана: {FilePath}", filePath);
            
            // Применяем все миграции для новой базы
            var migrationManager = new MigrationManager(this);
            // By this point CurrentDatabasePath is set, so IsDatabaseAvailable is already true
            // while MigrationManager runs against this instance. A migration failure still reaches
            // the catch, which closes the file, but the path has already been saved to the
            // settings.
            await migrationManager.CheckAndApplyMigrationsAsync();
            
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при создании новой базы данных: {FilePath}", filePath);
            // CloseDatabase also clears CurrentDatabasePath, so a partly built file stays on disk
            // but is not reported as available.
            CloseDatabase();
            return false;
        }
    }
    
    /// <summary>
    /// The delete is tried up to maxAttempts times, and the calling thread sleeps delayMs after
    /// each IOException or access error. With the defaults, five locked attempts block for about
    /// 500 ms and then return false. A file that is already absent makes every pass skip ahead
    /// without sleeping and also returns false, so false does not mean the file still exists.
    /// </summary>
    private static bool TryDeleteFile(string filePath, int maxAttempts = 5, int delayMs = 100)
    {
        for (var i = 0; i < maxAttempts; i++)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
            }
            catch (IOException)
            {
                // Файл используется, ждём и повторяем
                Thread.Sleep(delayMs);
            }
            catch (UnauthorizedAccessException)
            {
                // Нет доступа - сбрасываем атрибуты и повторяем
                File.SetAttributes(filePath, FileAttributes.Normal);
                Thread.Sleep(delayMs);
            }
        }
        return false;
    }
    
    /// <summary>
    /// The current file is closed, the new one is opened and checked for all seven tables, and then
    /// the path is recorded and migrations run. A missing file makes CreateConnectionAsync throw,
    /// which the catch turns into false. A file that opens but fails the check is closed before its
    /// path is recorded, so the settings keep the previous path.
    /// </summary>
    public async Task<bool> OpenDatabaseAsync(string filePath)
    {
        try
        {
            // 1. Закрываем текущее соединение
            CloseDatabase();

            // 2. Создаём новое соединение через вспомогательный метод
            _connection = await CreateConnectionAsync(filePath);
            // 3. Проверяем валидность
            if (!await IsValidDatabaseAsync())
            {
                Log.Error("Выбранный файл не является корректной базой данных Aquarium Assistant: {FilePath}", filePath);
                CloseDatabase();
                return false;
            }

            CurrentDatabasePath = filePath;

            Log.Information("База данных успешно открыта: {FilePath}", filePath);

            var migrationManager = new MigrationManager(this);
            // Migrations run after the path is recorded. If they throw, the catch closes the file
            // and clears CurrentDatabasePath, but the settings keep this path.
            await migrationManager.CheckAndApplyMigrationsAsync();
            
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при открытии базы данных: {FilePath}", filePath);
            CloseDatabase();
            return false;
        }
    }
    
    /// <summary>
    /// Создаёт открытое соединение с базой данных по указанному пути без сохранения состояния.
    /// Метод открывает SQLite-соединение к существующему файлу, проверяет его существование
    /// и возвращает готовое к использованию соединение.
    /// </summary>
    /// <param name="filePath">Полный путь к файлу базы данных SQLite.</param>
    /// <returns>
    /// Открытый экземпляр <see cref="SqliteConnection"/>.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Выбрасывается, если файл базы данных не существует по указанному пути.
    /// </exception>
    /// <exception cref="SqliteException">
    /// Выбрасывается при ошибках подключения к базе данных (например, некорректный формат файла).
    /// </exception>
    public async Task<SqliteConnection> CreateConnectionAsync(string filePath)
    {
        // Проверяем существование файла
        if (!File.Exists(filePath))
            throw new InvalidOperationException($"Файл базы данных не найден: {filePath}");

        // Создаём строку подключения и открываем соединение
        var connectionString = string.Format(_connectionStringTemplate, filePath);

        // The returned connection belongs to the caller, who must dispose it; OpenDatabaseAsync
        // passes it to _connection, which then owns it.
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync();

        // Метод не обновляет CurrentDatabasePath и не проверяет валидность схемы,
        // лишь предоставляет готовое соединение
        return connection;
    }
    
    /// <summary>
    /// Close is followed by Dispose and a reset to null, so later checks see no connection; the
    /// path is then set to empty, which the setter does not save. If Close or Dispose throws, the
    /// error is logged and swallowed, and both _connection and the path keep their old values.
    /// </summary>
    public void CloseDatabase()
    {
        try
        {
            _connection?.Close();
            _connection?.Dispose();
            _connection = null;

            // Очищаем текущий путь только при явном закрытии
            CurrentDatabasePath = string.Empty;

            Log.Information("Соединение с базой данных закрыто.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при закрытии соединения с базой данных");
        }
    }

    /// <summary>
    /// SqliteConnection.BackupDatabase uses SQLite's online backup, so the live connection stays
    /// open while the target file is created or overwritten with a full copy. When
    /// CheckDatabaseConnected fails, false is returned before anything touches the disk.
    /// </summary>
    public async Task<bool> BackupDatabaseAsync(string backupPath)
    {
        if (!await CheckDatabaseConnected())
            return false;

        try
        {
            // Создаём папку для бэкапа, если не существует
            var backupDir = Path.GetDirectoryName(backupPath);
            if (!Directory.Exists(backupDir) && !string.IsNullOrEmpty(backupDir))
            {
                Directory.CreateDirectory(backupDir);
            }

            var backupConnectionString = string.Format(_connectionStringTemplate, backupPath);

            // The target connection is disposed when the method exits, which releases the backup
            // file.
            await using var backupConnection = new SqliteConnection(backupConnectionString);

            await backupConnection.OpenAsync();

            _connection?.BackupDatabase(backupConnection);

            Log.Information("Резервная копия базы данных создана: {BackupPath}", backupPath);

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при создании резервной копии: {BackupPath}", backupPath);
            return false;
        }
    }

    /// <summary>
    /// The whole script runs as one command, and Microsoft.Data.Sqlite executes its statements in
    /// turn. The tables use plain CREATE TABLE, so this only succeeds on a file that has none of
    /// them yet, as in CreateNewDatabaseAsync. Errors are logged and rethrown so that the caller's
    /// catch returns false. Deleting an aquarium cascades to its sessions and maintenance entries,
    /// and deleting a session cascades to its results; deleting a fertilizer only sets
    /// Maintenances.FertilizerId to null. LogType and CO2Action accept only the literals listed in
    /// their CHECK clauses.
    /// </summary>
    private async Task InitializeDatabaseSchemaAsync()
    {
        if (!IsDatabaseConnected) return;

        const string initSql = """

                                    -- Таблица аквариумов
                                    CREATE TABLE Aquariums (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                        Name TEXT NOT NULL,
                                        Volume REAL NOT NULL CHECK(Volume > 0),
                                        DefaultWaterChangePercent REAL NOT NULL DEFAULT 20.0 CHECK(DefaultWaterChangePercent >= 0 AND DefaultWaterChangePercent <= 100),
                                        Description TEXT,
                                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                                        UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                                    );

                                    -- Справочник тестов воды (расширенный)
                                    CREATE TABLE TestTypes (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                        Parameter TEXT NOT NULL UNIQUE,
                                        Unit TEXT NOT NULL,
                                        RecommendedMin REAL,
                                        RecommendedMax REAL,
                                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                                    );

                                    -- Журнал тестов воды
                                    CREATE TABLE WaterTestSessions (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                        AquariumId INTEGER NOT NULL,
                                        TestDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                                        Note TEXT,
                                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                                        FOREIGN KEY (AquariumId) REFERENCES Aquariums (Id) ON DELETE CASCADE
                                    );

                                    CREATE TABLE WaterTestResults (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                        TestSessionId INTEGER NOT NULL,
                                        TestTypeId INTEGER NOT NULL,
                                        Value REAL NOT NULL,
                                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                                        FOREIGN KEY (TestSessionId) REFERENCES WaterTestSessions (Id) ON DELETE CASCADE,
                                        FOREIGN KEY (TestTypeId) REFERENCES TestTypes (Id) ON DELETE CASCADE
                                    );

                                    -- Справочник удобрений
                                    CREATE TABLE Fertilizers (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                        Name TEXT NOT NULL UNIQUE,
                                        Description TEXT,
                                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                                    );

                                    -- Состав удобрений (связь удобрения с элементами)
                                    CREATE TABLE FertilizerComponents (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                        FertilizerId INTEGER NOT NULL,
                                        ElementName TEXT NOT NULL,
                                        MgPerMl REAL NOT NULL CHECK(MgPerMl >= 0),
                                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                                        FOREIGN KEY (FertilizerId) REFERENCES Fertilizers (Id) ON DELETE CASCADE
                                    );

                                    -- Журнала обслуживания (удобрения + подмены + CO2)
                                    CREATE TABLE Maintenances (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                        AquariumId INTEGER NOT NULL,
                                        LogDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                                        LogType TEXT NOT NULL CHECK(LogType IN ('Удобрение', 'Подмена', 'CO2', 'Общее')),
                                        
                                        -- Поля для удобрений
                                        FertilizerId INTEGER,
                                        Amount REAL CHECK(Amount >= 0),
                                        
                                        -- Поля для подмен воды
                                        WaterChangePercent REAL CHECK(WaterChangePercent >= 0 AND WaterChangePercent <= 100),
                                        
                                        -- Поля для CO2
                                        CO2Action TEXT CHECK(CO2Action IN ('Запуск', 'Настройка')),
                                        
                                        -- Общие поля
                                        Note TEXT NOT NULL,
                                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                                        
                                        FOREIGN KEY (AquariumId) REFERENCES Aquariums (Id) ON DELETE CASCADE,
                                        FOREIGN KEY (FertilizerId) REFERENCES Fertilizers (Id) ON DELETE SET NULL
                                    );

                                -- Индексы для улучшения производительности
                                CREATE INDEX IX_WaterTestSessions_AquariumId ON WaterTestSessions (AquariumId);
                                CREATE INDEX IX_WaterTestSessions_TestDate ON WaterTestSessions (TestDate);
                                CREATE INDEX IX_WaterTestResults_TestSessionId ON WaterTestResults (TestSessionId);
                                CREATE INDEX IX_WaterTestResults_TestTypeId ON WaterTestResults (TestTypeId);
                                CREATE INDEX IX_Maintenances_AquariumId ON Maintenances (AquariumId);
                                CREATE INDEX IX_Maintenances_LogDate ON Maintenances (LogDate);
                                CREATE INDEX IX_Maintenances_LogType ON Maintenances (LogType);
                                CREATE INDEX IX_FertilizerComponents_FertilizerId ON FertilizerComponents (FertilizerId);
                            """;

        try
        {
            await using var command = _connection!.CreateCommand();
            command.CommandText = initSql;
            await command.ExecuteNonQueryAsync();
            
            Log.Information("Схема базы данных успешно инициализирована.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при инициализации схемы базы данных");
            throw;
        }
    }

    /// <summary>
    /// The fourteen reference parameters are seeded with their recommended minimum and maximum.
    /// Parameter is UNIQUE, so INSERT OR IGNORE skips any name already present and a second run
    /// adds nothing. Each insert runs on its own, outside a transaction, so a failure partway
    /// leaves the earlier rows in place and propagates to the caller.
    /// </summary>
    private async Task AddDefaultTestTypesAsync()
    {
        if (!IsDatabaseConnected) return;

        // The pH entry uses an empty Unit; the column is NOT NULL, so null would be rejected.
        var defaultTestTypes =
            new[]
            {
                ("Углекислый газ (CO₂)", "мг/л", 15.0, 30.0),
                ("Кислотность (pH)", "", 6.5, 7.5),
                ("Жёсткость общая (GH)", "°dH", 4.0, 12.0),
                ("Жёсткость временная (KH)", "°dH", 3.0, 6.0),
                ("Нитрит (NO₂)", "мг/л", 0.0, 0.10),
                ("Нитрат (NO₃)", "мг/л", 5.0, 30.0),
                ("Аммиак/аммоний(NH₃/NH₄)", "мг/л", 0.0, 0.10),
                ("Фосфат (PO₄)", "мг/л", 0.10, 2.0),
                ("Железо (Fe)", "мг/л", 0.10, 0.50),
                ("Калий (K)", "мг/л", 5.0, 50.0),
                ("Марганец (Mn)", "мг/л", 0.05, 0.30),
                ("Кальций (Ca)", "мг/л", 20.0, 60.0),
                ("Магний (Mg)", "мг/л", 5.0, 20.0),
                ("Медь (Cu)", "мг/л", 0.01, 0.05),
            };

        foreach (var (param, unit, min, max) in defaultTestTypes)
        {
            const string sql = """
                                   INSERT OR IGNORE INTO TestTypes (Parameter, Unit, RecommendedMin, RecommendedMax)
                                   VALUES (@Parameter, @Unit, @RecommendedMin, @RecommendedMax)
                               """;
            await _connection!.ExecuteAsync(sql, new
            {
                Parameter = param,
                Unit = unit,
                RecommendedMin = min,
                RecommendedMax = max
            });
        }
            
        Log.Information("Добавлены тестовые параметры воды по умолчанию.");
    }
    
    /// <summary>
    /// Eight fertilizers and their element contents are inserted inside one transaction, which is
    /// rolled back and the error rethrown on any failure. The component tuples name fertilizers by
    /// the numbers 1 to 8. In a freshly created table these match the ids AUTOINCREMENT assigns in
    /// array order: 1 is potassium nitrate, 8 is the micronutrient mix, and 6, copper chelate, has
    /// no components listed.
    /// </summary>
    private async Task AddDefaultFertilizersAsync()
    {
        if (!IsDatabaseConnected) return;
            
        await using var transaction = await _connection!.BeginTransactionAsync();
            
        try
        {
            var defaultFertilizers = new[]
            {
                ("Калиевая селитра (KNO₃)", "Источник калия и азота"),
                ("Монофосфат калия (KH₂PO₄)", "Источник калия и фосфора"),
                ("Сульфат калия (K₂SO₄)", "Источник калия"),
                ("Хелат железа (Fe DTPA)", "Источник железа"),
                ("Сульфат магния (MgSO₄)", "Источник магния"),
                ("Хелат меди (Cu EDTA)", "Источник меди"),
                ("Аммиачная селитра (NH₄NO₃)", "Источник азота"),
                ("Комплексное микроудобрение", "Смесь микроэлементов (включая марганец)"),
            };

            var fertilizerIds = new List<int>();
            
            foreach (var (name, description) in defaultFertilizers)
            {
                const string sql = """
                                       INSERT OR IGNORE INTO Fertilizers (Name, Description)
                                       VALUES (@Name, @Description);
                                       SELECT last_insert_rowid();
                                   """;
                var id = await _connection.ExecuteScalarAsync<int>(sql, new { Name = name, Description = description });
                // Only positive ids are collected. The length of this list later sets the limit on
                // which component rows are written.
                if (id > 0) fertilizerIds.Add(id);
            }

            // Если фертилизаторы уже существуют, получаем их ID
            if (fertilizerIds.Count == 0)
            {
                // This query runs only when no id was collected, and it reads back the ids of the
                // default names already stored.
                const string selectSql = "SELECT Id FROM Fertilizers WHERE Name IN (@Names)";
                var existingIds = await _connection.QueryAsync<int>(selectSql, new { Names = defaultFertilizers.Select(f => f.Item1) });

                fertilizerIds = existingIds.ToList();
            }

            // Пример состава удобрений в виде кортежей (FertilizerId, ElementName, MgPerMl)
            (int FertilizerId, string ElementName, double MgPerMl)[] components =
            [
                // Селитра — азот и калий
                (1, "K", 100.90),
                (1, "NO₃", 159.00),

                // Монофосфат калия — фосфор и калий
                (2, "PO₄", 50.00),
                (2, "K", 22.00),

                // Сульфат калия — калий
                (3, "K", 50.84),

                // Хелат железа — железо
                (4, "Fe", 5.00),

                // Сульфат магния — магний
                (5, "Mg", 19.60),

                // Аммиачная селитра — азот
                (7, "NO₃", 500.00),
                
                // Комплексное микроудобрение
                (8, "Mn", 2.545),
                (8, "Zn", 0.755),
                (8, "B", 0.4613),
                (8, "Mo", 0.0718),
            ];

            foreach (var (fertId, element, mgPerMl) in components)
            {
                // Entries whose fertilizer number is higher than the count of collected ids are
                // skipped. With five ids, for example, the rows for 1 to 5 are inserted and those
                // for 7 and 8 are not.
                if (fertId > fertilizerIds.Count) continue;

                const string sql = """
                                       INSERT OR IGNORE INTO FertilizerComponents (FertilizerId, ElementName, MgPerMl)
                                       VALUES (@FertilizerId, @ElementName, @MgPerMl)
                                   """;
                    
                var values = new { FertilizerId = fertId, ElementName = element, MgPerMl = mgPerMl };
                await _connection.ExecuteAsync(sql, values);
            }
            // Committing here makes the fertilizers and their components appear together, and the
            // catch rolls back both.
            await transaction.CommitAsync();
                
            Log.Information("Добавлены удобрения по умолчанию.");
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            Log.Error(ex, "Ошибка при добавлении удобрений по умолчанию");
            throw;
        }
    }
    
    /// <summary>
    /// The query counts how many of the seven required tables exist in sqlite_master. The name
    /// filter ignores any other tables, so a count of 7 means all are present. A file with only
    /// Aquariums and TestTypes counts 2 and fails. An error while querying, such as a file that is
    /// not an SQLite database, also yields false.
    /// </summary>
    private async Task<bool> IsValidDatabaseAsync()
    {
        try
        {
            const string sql = """
                SELECT COUNT(*) FROM sqlite_master 
                WHERE type='table' AND name IN (
                    'Aquariums', 
                    'TestTypes', 
                    'WaterTestSessions',
                    'WaterTestResults',
                    'Fertilizers',
                    'FertilizerComponents', 
                    'Maintenances'
                );
            """;
            var count = await _connection!.ExecuteScalarAsync<int>(sql);
            return count >= 7;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Возвращает открытое соединение с базой данных для обратной совместимости.
    /// </summary>
    /// <returns>Открытое соединение с базой данных.</returns>
    /// <exception cref="InvalidOperationException">Выбрасывается, если база данных не подключена.</exception>
    public SqliteConnection GetConnection()
    {
        if (!IsDatabaseAvailable)
            throw new InvalidOperationException("База данных не подключена.");

        // This is the blocking counterpart of the reopen in GetOpenConnectionAsync, with the same
        // path-based check, and it returns the same shared instance.
        if (_connection!.State != System.Data.ConnectionState.Open)
            _connection.Open();

        return _connection;
    }
    /// <summary>
    /// Disposing runs CloseDatabase, so the connection is released and the current path cleared,
    /// while the last path saved in the settings is kept for the next start.
    /// </summary>
    public void Dispose()
    {
        CloseDatabase();
        Log.Information("DatabaseManager disposed");
    }

    
    /// <summary>
    /// Создаёт новую базу данных из шаблона с автоматической миграцией и инициализацией
    /// </summary>
    /// <param name="newFilePath">Путь для новой базы данных</param>
    /// <param name="templateFilePath">Путь к файлу шаблона</param>
    /// <returns>true если база успешно создана</returns>
    public async Task<bool> CreateDatabaseFromTemplateAsync(string newFilePath, string templateFilePath)
    {
        try
        {
            // 1. Проверяем существование шаблона
            if (!File.Exists(templateFilePath))
            {
                Log.Error("Файл шаблона не найден: {TemplateFilePath}", templateFilePath);
                return false;
            }

            // 2. Закрываем текущее соединение
            CloseDatabase();

            var copied = false;
            try
            {
                // 3. Создаём копию шаблона
                File.Copy(templateFilePath, newFilePath, overwrite: true);
                copied = true;
                Log.Information("Файл БД скопирован: {TemplateFilePath} -> {NewFilePath}", 
                    templateFilePath, newFilePath);

                // 4. Подключаемся к новой базе данных
                if (!await OpenDatabaseAsync(newFilePath))
                {
                    Log.Error("Не удалось открыть скопированную базу данных");
                    TryDeleteFile(newFilePath);
                    return false;
                }

                // 5. Очищаем журнальные таблицы
                // A failure is thrown, so the catch below removes the copy as for any other error.
                if (!await ClearJournalTablesAsync())
                    throw new InvalidOperationException("Не удалось очистить журнальные таблицы");

                // On success the copy keeps the template's aquariums, test types, fertilizers and
                // components, with the journals emptied and their id counters reset. Its path is
                // the one now saved in the settings.
                Log.Information("База данных успешно создана из шаблона: {NewFilePath}", newFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при создании базы из шаблона");
                // The settings may still hold the copy's path from the open step even after the
                // copy is deleted. GetLastDatabasePath then returns null, because the file no
                // longer exists.
                CloseDatabase();
                // Removes the copy, and only a copy: when the copy itself failed, newFilePath may be
                // the template or another file of the user's. If the file is still locked, the
                // retries give up quietly.
                if (copied) TryDeleteFile(newFilePath);
                return false;
            }
        }
        catch (Exception ex)
        {
            // This is reached only by exceptions from outside the inner try or from its catch,
            // such as the cleanup there throwing.
            Log.Error(ex, "Критическая ошибка при создании базы данных из шаблона: {NewFilePath}", newFilePath);
            return false;
        }
    }

    /// <summary>
    /// Проверяет соединение с базой данных.
    /// </summary>
    /// <returns>True, если соединение установлено и открыто; иначе false.</returns>
    private async Task<bool> CheckDatabaseConnected()
    {
        // The method falls through to true whenever the connection exists and is open, including
        // when IsDatabaseConnected failed only because its probe query threw. A null connection or
        // a failed reopen is logged and gives false.
        if (!IsDatabaseConnected)
        {
            if (_connection == null)
            {
                Log.Error("Соединение с базой данных не установлено.");

                return false;
            }

            if (_connection.State != System.Data.ConnectionState.Open)
            {
                try
                {
                    await _connection.OpenAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Не удалось открыть соединение с базой данных.");
                    return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// Очищает все записи из журнальных таблиц (WaterTestResults, WaterTestSessions, Maintenances).
    /// Используется при необходимости сбросить историю без удаления основной конфигурации.
    /// </summary>
    public async Task<bool> ClearJournalTablesAsync()
    {
        // This is the same connection check as CheckDatabaseConnected, written out inline.
        if (!IsDatabaseConnected)
        {
            if (_connection == null)
            {
                Log.Error("Соединение с базой данных не установлено.");

                return false;
            }

            if (_connection.State != System.Data.ConnectionState.Open)
            {
                try
                {
                    await _connection.OpenAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Не удалось открыть соединение с базой данных.");
                    return false;
                }
            }
        }

        try
        {
            // The inner catch rolls back and rethrows. The outer catch turns that, or a failure to
            // begin the transaction, into false, so callers only ever see a bool.
            await using var transaction = await _connection!.BeginTransactionAsync();
            
            try
            {
                // Временно отключаем foreign keys, если включены
                await _connection.ExecuteAsync("PRAGMA foreign_keys = OFF;");

                // Очищаем журнальные таблицы
                string[] clearCommands =  
                [
                    "DELETE FROM WaterTestResults;",
                    "DELETE FROM WaterTestSessions;",
                    "DELETE FROM Maintenances;",
                    "DELETE FROM sqlite_sequence WHERE name IN ('WaterTestResults', 'WaterTestSessions', 'Maintenances');"
                ];

                // The sqlite_sequence rows hold the AUTOINCREMENT high-water mark for each table.
                // Removing them makes the next insert into each cleared table get Id 1 again
                // instead of continuing from, say, 57; a table that never had rows has no entry,
                // and that delete changes nothing.
                foreach (var command in clearCommands)
                {
                    await _connection.ExecuteAsync(command);
                }

                // Включаем обратно foreign keys
                await _connection.ExecuteAsync("PRAGMA foreign_keys = ON;");

                await transaction.CommitAsync();
                
                Log.Information("Журнальные таблицы успешно очищены");
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                
                // Re-enabling foreign keys is tried in its own try, so a failure there does not
                // replace the original exception rethrown below.
                try
                {
                    await _connection.ExecuteAsync("PRAGMA foreign_keys = ON;");
                }
                catch { }
                
                Log.Error(ex, "Ошибка при очистке журнальных таблиц");
                throw;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Не удалось очистить журнальные таблицы");
            return false;
        }
    }
    /// <summary>
    /// Сохраняет копию активной базы данных в указанный каталог.
    /// Метод закрывает соединение, копирует файл, затем переподключается к оригинальной БД.
    /// </summary>
    /// <param name="destinationFolder">Путь к папке назначения для копии базы данных.</param>
    /// <returns>True, если копирование прошло успешно; иначе false.</returns>
    public async Task<bool> SaveDatabaseCopyAsync(string destinationFolder)
    {
        // string.IsNullOrEmpty is annotated for null analysis, so this second test is what lets
        // sourcePath below be treated as non-null.
        if (!IsDatabaseAvailable || string.IsNullOrEmpty(CurrentDatabasePath))
        {
            Log.Error("Нет доступной базы данных для копирования");
            return false;
        }

        var sourcePath = CurrentDatabasePath;

        try
        {
            var fileName = Path.GetFileName(sourcePath);
            // The copy keeps the source file name, so a file of that name already in the
            // destination folder is overwritten.
            var destinationPath = Path.Combine(destinationFolder, fileName);
            
            // The connection must be closed before File.Copy so the file is released. Between
            // CloseDatabase and the reopen below, no database is available to other callers, and a
            // failed reopen returns false with nothing open.
            Log.Debug("Копируем БД: {Source} -> {Destination}", sourcePath, destinationPath);

            // Закрываем соединение, чтобы освободить файл
            CloseDatabase();
            
            // Копируем файл
            File.Copy(sourcePath, destinationPath, true);

            // Переподключаемся к оригинальной базе
            if (!await OpenDatabaseAsync(sourcePath))
                return false;
            
            // This line is reached only after the reopen succeeded, which also checked the source
            // for its tables again and ran its migrations again.
            Log.Information("БД скопирована в: {DestinationPath}", destinationPath);
            
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при копировании БД в папку: {DestinationFolder}", destinationFolder);
            
            // Если что-то пошло не так, переподключаемся к базе
            try
            {
                // IsDatabaseAvailable is false here whenever CloseDatabase already ran, so the
                // source is reopened. If the error came before that point, the original connection
                // is still open and is left alone. A failed reopen is ignored, and false is
                // returned either way.
                if (!IsDatabaseAvailable && !string.IsNullOrEmpty(sourcePath))
                {
                    await OpenDatabaseAsync(sourcePath);
                }
            }
            catch { }
            
            return false;
        }
    }

    /// <summary>
    /// Проверяет, является ли файл валидной базой данных Aquarium Assistant
    /// </summary>
    private async Task<bool> IsValidDatabaseAsync(SqliteConnection connection)
    {
        try
        {
            const string sql = """
            SELECT COUNT(*) FROM sqlite_master 
            WHERE type='table' AND name IN (
                'Aquariums', 
                'TestTypes', 
                'WaterTestSessions',
                'WaterTestResults',
                'Fertilizers',
                'FertilizerComponents', 
                'Maintenances'
            );
        """;
            // The query is the same seven-table count as the parameterless version, but it runs on
            // whatever connection is passed in, such as one from CreateConnectionAsync, instead of
            // _connection.
            var count = await connection.ExecuteScalarAsync<int>(sql);
            return count >= 7; // Должно быть как минимум 7 таблиц
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Копирует данные из одной базы в другую
    /// </summary>
    private async Task CopyDataFromTemplateAsync(SqliteConnection source, SqliteConnection destination)
    {
        // Получаем список таблиц для копирования (исключаем журнальные таблицы)
        string[] tablesToCopy = 
        [
            "Aquariums",
            "TestTypes",
            "Fertilizers",
            "FertilizerComponents"
        ];

        // All four tables are copied inside one transaction on the destination, so a failure in
        // any table rolls back the rows of the earlier ones before the error is rethrown.
        // Fertilizers is copied before FertilizerComponents. Id columns are not copied, so the
        // destination numbers its own rows, and the copied FertilizerId values point at the right
        // fertilizers only when those new ids match the source's.
        await using var transaction = await destination.BeginTransactionAsync();
        try
        {
            foreach (var tableName in tablesToCopy)
            {
                await CopyTableAsync(source, destination, tableName);
            }

            await transaction.CommitAsync();
            Log.Information("Данные успешно скопированы из шаблона");
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            Log.Error(ex, "Ошибка при копировании данных из шаблона");
            throw;
        }
    }

    /// <summary>
    /// Копирует данные из одной таблицы в другую
    /// </summary>
    private async Task CopyTableAsync(SqliteConnection source, SqliteConnection destination, string tableName)
    {
        try
        {
            // Получаем структуру таблицы
            const string columnsQuery = @"
            SELECT name 
            FROM pragma_table_info(@TableName) 
            WHERE name != 'Id' 
            ORDER BY cid";

            var columns = (await source.QueryAsync<string>(columnsQuery, new { TableName = tableName })).ToList();
                
            // A table with no columns other than Id, or a name that does not exist, yields no
            // columns. Such a table is skipped without a log entry.
            if (!columns.Any())
                return;

            var columnList = string.Join(", ", columns);
            // Each column becomes a parameter of the same name, for example "@Name, @Description,
            // @CreatedAt" for Fertilizers.
            var parameterList = string.Join(", ", columns.Select(c => "@" + c));

            // Копируем данные
            var selectQuery = $"SELECT {columnList} FROM {tableName}";
            // tableName is placed directly into the SQL text because identifiers cannot be bound
            // as parameters; here it comes from the fixed list in CopyDataFromTemplateAsync.
            var data = await source.QueryAsync<dynamic>(selectQuery);
            
            // Dapper's dynamic rows can be read as IDictionary<string, object>, so values are
            // picked by column name; a column missing from a row is inserted as null.
            foreach (IDictionary<string, object> row in data)
            {
                var parameters = new DynamicParameters();
                foreach (var column in columns)
                {
                    parameters.Add(column, row.ContainsKey(column) ? row[column] : null);
                }

                var insertQuery = $"INSERT INTO {tableName} ({columnList}) VALUES ({parameterList})";
                // Rows are inserted one statement at a time on the destination connection, inside
                // whatever transaction the caller opened.
                await destination.ExecuteAsync(insertQuery, parameters);
            }

            // Dapper's QueryAsync buffers its results by default, so counting them here does not
            // run the query again.
            Log.Debug("Скопирована таблица {TableName}: {RowCount} строк", tableName, data.Count());
        }
        catch (Exception ex)
        {
            // Logging and rethrowing leaves the rollback to CopyDataFromTemplateAsync, which owns
            // the transaction.
            Log.Error(ex, "Ошибка при копировании таблицы {TableName}", tableName);
            throw;
        }
    }

}
