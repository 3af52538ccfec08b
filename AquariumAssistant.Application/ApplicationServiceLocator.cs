/*
 * Builds one dependency-injection container when constructed and hands out services from it until
 * it is disposed. The database and migration managers and the updater are singletons, the
 * repositories are scoped, and the use-case classes are transient and receive their repositories
 * through their constructors. GetService resolves from the root provider and no scope is created
 * here, so a scoped repository obtained through it lives as long as the container does.
 */
using System;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using AquariumAssistant.Application.Services;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Infrastructure.Interfaces;
using AquariumAssistant.Infrastructure.Repositories;
using AquariumAssistant.Infrastructure.Services;

namespace AquariumAssistant.Application
{
    public class ApplicationServiceLocator : IDisposable
    {
        /// <summary>
        /// Owns the container and every instance it creates, and releases them in Dispose.
        /// </summary>
        private readonly ServiceProvider _serviceProvider;

        public ApplicationServiceLocator()
        {
            var services = new ServiceCollection();
            // Registration has to finish before BuildServiceProvider runs, because the built
            // provider does not see anything added to the collection afterwards.
            ConfigureServices(services);
            _serviceProvider = services.BuildServiceProvider();
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // Сервисы
            services.AddSingleton<IDatabaseManager, DatabaseManager>();
            services.AddSingleton<IMigrationManager, MigrationManager>();

            // Репозитории
            services.AddScoped<IAquariumRepository>(provider => {
                var dbManager = provider.GetRequiredService<IDatabaseManager>();
                // The path is read once, when the repository is first created, so a later change
                // to CurrentDatabasePath does not reach an instance that already exists.
                var connection = new SqliteConnection($"Data Source={dbManager.CurrentDatabasePath};");
                // The connection is opened here and handed to the repository already open, along
                // with the database manager.
                connection.Open();
                return new AquariumRepository(connection, dbManager);
            });
            services.AddScoped<IFertilizerRepository, FertilizerRepository>();
            services.AddScoped<IMaintenanceRepository, MaintenanceRepository>();
            services.AddScoped<IWaterTestRepository, WaterTestRepository>();
            services.AddScoped<IElementRepository, ElementRepository>();
            services.AddScoped<IProfileRepository, ProfileRepository>();


            // Updater: its path is the last database's, empty when there is none
            services.AddSingleton(provider =>
            {
                var dbManager = provider.GetRequiredService<IDatabaseManager>();
                return new AppUpdater(dbManager, dbManager.GetLastDatabasePath() ?? string.Empty);
            });
            
            // UseCases
            services.AddTransient<AquariumUseCases>();
            services.AddTransient<FertilizerUseCases>();
            services.AddTransient<MaintenanceUseCases>();
            services.AddTransient<ElementUseCases>();
            services.AddTransient<ProfileUseCases>();
            // Registered through a factory that resolves only the water test repository, but as a
            // transient it still yields a new instance on every request.
            services.AddTransient(provider => new WaterTestUseCases(provider.GetRequiredService<IWaterTestRepository>()));
        }

        /// <summary>
        /// Uses GetRequiredService, so asking for a type that is not registered above throws
        /// InvalidOperationException instead of returning null.
        /// </summary>
        public T GetService<T>() where T : class
            => _serviceProvider.GetRequiredService<T>();

        public void Dispose()
        {
            _serviceProvider?.Dispose();
        }
    }
}
