using System.Windows;
using AquariumAssistant.Application;
using AquariumAssistant.Application.Services;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Infrastructure.Interfaces;
using AquariumAssistant.Presentation.Views;

namespace AquariumAssistant.Presentation;

/// <summary>
/// The start: one ApplicationServiceLocator for the whole run, its migration step, then the main
/// window, which reopens the last database by itself.
/// </summary>
public partial class App : System.Windows.Application
{
    private ApplicationServiceLocator? _serviceLocator;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        _serviceLocator = new ApplicationServiceLocator();
        try
        {
            _serviceLocator.GetService<AppUpdater>().PerformMigrations();
        }
        catch (Exception)
        {
            // Logged by PerformMigrations. The program still starts: the main window tries the
            // last database itself and stays without one when it cannot be opened.
        }

        var waterTestUseCases = _serviceLocator.GetService<WaterTestUseCases>();
        var databaseManager = _serviceLocator.GetService<IDatabaseManager>();
        var elementUseCases = _serviceLocator.GetService<ElementUseCases>();

        // The test types window is built first, so the main window is named explicitly.
        MainWindow = new MainWindow(
            new TestTypesWindow(waterTestUseCases, databaseManager, elementUseCases),
            _serviceLocator.GetService<AquariumUseCases>(),
            _serviceLocator.GetService<FertilizerUseCases>(),
            waterTestUseCases,
            _serviceLocator.GetService<MaintenanceUseCases>(),
            databaseManager,
            elementUseCases,
            _serviceLocator.GetService<ProfileUseCases>());
        MainWindow.Show();
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        _serviceLocator?.Dispose();
    }
}
