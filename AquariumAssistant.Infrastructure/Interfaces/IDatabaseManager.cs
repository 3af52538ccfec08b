using Microsoft.Data.Sqlite;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    /// <summary>
    /// Keeps at most one current database; opening, creating or closing a database changes which
    /// connection the Get methods return.
    /// </summary>
    public interface IDatabaseManager : IDisposable
    {
        /// <summary>
        /// Получить путь к текущей открытой БД
        /// </summary>
        string? CurrentDatabasePath { get; }

        /// <summary>
        /// Проверить, подключена ли БД
        /// </summary>
        bool IsDatabaseConnected { get; }

        /// <summary>
        /// Проверить, доступна ли БД для записи
        /// </summary>
        bool IsDatabaseAvailable { get; }

        /// <summary>
        /// Получить путь к последней открытой БД из настроек
        /// </summary>
        string? GetLastDatabasePath();

        /// <summary>
        /// Создать новую БД в указанном месте
        /// </summary>
        Task<bool> CreateNewDatabaseAsync(string filePath);

        /// <summary>
        /// Создать копию шаблонной БД в указанном месте и подключиться к ней
        /// </summary>
        Task<bool> CreateDatabaseFromTemplateAsync(string newFilePath, string templateFilePath);

        /// <summary>
        /// Очистить JournalRecords и JournalMeasurements в текущей БД
        /// </summary>
        Task<bool> ClearJournalTablesAsync();

        /// <summary>
        /// Открыть существующую БД
        /// </summary>
        Task<bool> OpenDatabaseAsync(string filePath);

        /// <summary>
        /// Создать подключение к указанному файлу БД (без открытия)
        /// </summary>
        Task<SqliteConnection?> CreateConnectionAsync(string filePath);

        /// <summary>
        /// Закрыть текущую БД
        /// </summary>
        void CloseDatabase();

        /// <summary>
        /// Сделать резервную копию текущей БД
        /// </summary>
        Task<bool> BackupDatabaseAsync(string backupPath);

        /// <summary>
        /// Создать копию текущей БД в указанной папке (сохранить как)
        /// </summary>
        Task<bool> SaveDatabaseCopyAsync(string destinationFolder);

        /// <summary>
        /// Получить открытое подключение к БД (вернет null, если БД не открыта)
        /// </summary>
        SqliteConnection? GetConnection();

        /// <summary>
        /// Получить открытое подключение к БД с ожиданиями (при переключении БД вернет новое подключение)
        /// </summary>
        Task<SqliteConnection> GetOpenConnectionAsync(CancellationToken cancellationToken = default);
    }
}
