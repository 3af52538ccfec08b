using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Serilog;

namespace AquariumAssistant.Infrastructure.Services
{
    /// <summary>
    /// Загрузчик миграций БД
    /// </summary>
    public static class MigrationLoader
    {
        /// <summary>
        /// Загружает все доступные миграции из сборки
        /// </summary>
        /// <returns>Список доступных миграций</returns>
        public static List<MigrationBase> LoadAvailableMigrations()
        {
            // Получаем все типы, наследуемые от MigrationBase, из текущей сборки
            var migrationTypes = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.IsSubclassOf(typeof(MigrationBase)) && !t.IsAbstract
                            && t.Namespace?.Contains("Migrations") == true)
                .OrderBy(t => t.Name) // Сортируем по имени класса для определенного порядка
                .ToList();

            // Migrations are returned in class-name order, so numbered names need zero padding
            // (for example 0002 before 0010) or they apply out of sequence.
            var migrations = new List<MigrationBase>();

            foreach (var type in migrationTypes)
            {
                try
                {
                    var migration = (MigrationBase)Activator.CreateInstance(type)!;
                    migrations.Add(migration);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Не удалось создать экземпляр миграции {type.Name}");
                    // One migration that cannot be constructed fails the whole load, so the
                    // manager is never built with a partial list.
                    throw;
                }
            }

            return migrations;
        }
    }
}
