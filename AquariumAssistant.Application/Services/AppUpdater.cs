using System;
using System.IO;
using AquariumAssistant.Infrastructure.Interfaces;
using Serilog;

namespace AquariumAssistant.Application.Services
{
    /// <summary>
    /// Checks the existing database file before migration; the path comes from the constructor.
    /// </summary>
    public class AppUpdater
    {
        private IDatabaseManager _databaseManager;
        private string _databasePath;

        /// <summary>
        /// The string path cannot be resolved from the container as registered, so it must be
        /// supplied when built.
        /// </summary>
        public AppUpdater(IDatabaseManager databaseManager, string databasePath)
        {
            _databaseManager = databaseManager;
            _databasePath = databasePath;
        }

        /// <summary>
        /// Шаг с миграциями базы данных
        /// </summary>
        public bool PerformMigrations()
        {
            try
            {
                // No database file means nothing to migrate, so success is reported at once.
                if (!File.Exists(_databasePath))
                {
                    // Если нет существующей базы – просто вернём true
                    return true;
                }

                // Временно подключаемся к существующей базе
                // Waited for and closed again, so an error opening the file reaches the catch
                // below before true is returned.
                using var connection = _databaseManager.CreateConnectionAsync(_databasePath).GetAwaiter().GetResult();

                return true;
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the caller sees the original exception and the method
                // never returns false.
                Log.Error(ex, "Ошибка при выполнении миграций базы данных");
                throw; 
            }
        }
    }
}
