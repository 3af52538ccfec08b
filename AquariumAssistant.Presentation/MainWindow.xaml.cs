/*
 * Runs the main window. It opens, creates, backs up, clears and closes the database through
 * IDatabaseManager, and lists that database's aquariums in a combo box. Two grids show the chosen
 * aquarium's maintenance log and its water-test results, one row per result. Dialog windows for
 * directories, log entries and recommendations are built on demand from the injected use-case
 * objects, and most end with RefreshDataAsync. That method reloads the aquariums, restores the
 * previous selection and reloads both grids. The _isProgrammaticSelectionChange flag stops
 * SelectionChanged from loading the grids a second time while a refresh sets the selection itself.
 */
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.Views;
using AquariumAssistant.Presentation.ViewModels;
using AquariumAssistant.Infrastructure.Interfaces;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;

namespace AquariumAssistant.Presentation
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Use-case objects from the constructor. They are passed on to the dialog windows this
        /// window opens, and also used directly for loads, edits and deletes.
        /// </summary>
        private readonly AquariumUseCases _aquariumUseCases;
        private readonly FertilizerUseCases _fertilizerUseCases;
        private readonly WaterTestUseCases _waterTestUseCases;
        private readonly MaintenanceUseCases _maintenanceUseCases;
        private readonly ElementUseCases _elementUseCases;
        private readonly ProfileUseCases _profileUseCases;
        private readonly TestTypesWindow _testTypesWindow;
        /// <summary>
        /// Tells whether a database is open (IsDatabaseAvailable) and which file it is. Most
        /// handlers check it before touching data.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;

        /// <summary>
        /// Aquariums of the open database, in the order GetAllAquariums returned them. The same
        /// list object becomes the combo box's ItemsSource, so index 0 here is the first entry
        /// shown.
        /// </summary>
        private List<Aquarium> _aquariums = new List<Aquarium>();
        /// <summary>
        /// Id of the aquarium the user last picked in the combo box, or -1 if none yet.
        /// RefreshDataAsync uses it to restore the selection after reloading, and closing the
        /// database does not reset it.
        /// </summary>
        private int _lastSelectedAquariumId = -1;
        /// <summary>
        /// True only while RefreshDataAsync runs. While set, SelectionChanged ignores selection
        /// changes, so the refresh, which loads the grids itself, does not start a second load.
        /// </summary>
        private bool _isProgrammaticSelectionChange = false;

        /// <summary>
        /// Stores the injected dependencies and builds the XAML controls. Database work waits for
        /// the Loaded event, so the combo box, grids and progress bar exist before anything writes
        /// to them.
        /// </summary>
        public MainWindow(
            TestTypesWindow testTypesWindow,
            AquariumUseCases aquariumUseCases,
            FertilizerUseCases fertilizerUseCases,
            WaterTestUseCases waterTestUseCases,
            MaintenanceUseCases maintenanceUseCases,
            IDatabaseManager databaseManager,
            ElementUseCases elementUseCases,
            ProfileUseCases profileUseCases)
        {
            _aquariumUseCases = aquariumUseCases;
            _fertilizerUseCases = fertilizerUseCases;
            _waterTestUseCases = waterTestUseCases;
            _elementUseCases = elementUseCases;
            _maintenanceUseCases = maintenanceUseCases;
            _databaseManager = databaseManager;
            _testTypesWindow = testTypesWindow;
            _profileUseCases = profileUseCases;

            InitializeComponent();

            // Подписываемся на событие загрузки окна
            this.Loaded += InitializeAsync;
        }

        // ============ Методы для работы с базой данных ============
        private async void InitializeAsync(object sender, RoutedEventArgs e)
        {
            // Errors from the startup open are caught and shown inside CheckRecentDatabaseAsync.
            await CheckRecentDatabaseAsync();
        }

        /// <summary>
        /// Reopens the database path remembered by the manager. When that path is empty or
        /// OpenDatabaseAsync returns false, the window stays unconnected with no message. Only a
        /// thrown exception is shown to the user.
        /// </summary>
        private async Task CheckRecentDatabaseAsync()
        {
            try
            {
                string lastPath = _databaseManager.GetLastDatabasePath();
                if (!string.IsNullOrEmpty(lastPath))
                {
                    bool opened = await _databaseManager.OpenDatabaseAsync(lastPath);
                    if (opened)
                    {
                        // RefreshDataAsync is not awaited. It shows its own progress and writes
                        // the connection status in its finally block, since this path does not
                        // call UpdateStatus.
                        SetProgress(false);
                        RefreshDataAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске: {ex.Message}");
            }
        }

        private async void SaveDbButton_Click(object sender, RoutedEventArgs e)
        {
            // The backup sits beside the remembered database file with '.backup' appended, e.g.
            // 'tank.db' becomes 'tank.db.backup'. The path comes from GetLastDatabasePath, not
            // CurrentDatabasePath.
            string backupPath = _databaseManager.GetLastDatabasePath() + ".backup";
            try
            {
                // A false result and a thrown exception both end in an error message; only true is
                // reported as success.
                if (await BackupAsync(backupPath))
                    MessageBox.Show(
                                $"База данных успешно сохранена в файл {backupPath}",
                                "Успех",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                else
                    MessageBox.Show("Не удалось сохранить базу данных.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении базы данных:\n{ex.Message}",
                              "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Public wrapper that returns the manager's result unchanged.
        /// </summary>
        public async Task<bool> BackupAsync(string backupPath)
        {
            return await _databaseManager.BackupDatabaseAsync(backupPath);
        }

        /// <summary>
        /// Creates a new database file using the currently open database as its template.
        /// </summary>
        private async void CreateDbButton_Click(object sender, RoutedEventArgs e)
        {
            // Read before the dialog opens, so the template is the database that was open when the
            // button was pressed.
            string currentDbPath = _databaseManager.CurrentDatabasePath;

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "База данных SQLite (*.db)|*.db",
                Title = "Создать новую базу на основе шаблона",
                DefaultExt = ".db"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                SetProgress(true, "Создание базы данных из шаблона...");
                try
                {
                    // The chosen file is the target and the open database is the source. The
                    // success message below states that the test and maintenance journals were
                    // cleared.
                    bool created = await _databaseManager.CreateDatabaseFromTemplateAsync(saveFileDialog.FileName, currentDbPath);
                    if (created)
                    {
                        MessageBox.Show("База данных успешно создана из шаблона!\nЖурналы тестов и обслуживания очищены.",
                                      "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                        // LoadAquariumsAsync runs here without the programmatic-selection flag, so
                        // its SelectedIndex = 0 raises SelectionChanged and that handler loads the
                        // grids. If the new database has no aquariums, the grids are emptied and
                        // the user is asked to add one.
                        await LoadAquariumsAsync();
                    }
                    else
                    {
                        MessageBox.Show("Не удалось создать базу данных из шаблона.",
                                      "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при создании базы данных:\n{ex.Message}",
                                  "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // UpdateStatus runs after SetProgress(false) and replaces the progress message
                    // with the connection status, whether or not creation succeeded.
                    SetProgress(false);
                    UpdateStatus();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation first; answering No changes nothing.
        /// </summary>
        private async void ClearJournalsButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Вы уверены, что хотите очистить все журналы тестов и обслуживания?\nЭто действие нельзя отменить!",
                                        "Подтверждение очистки", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                SetProgress(true, "Очистка журналов...");
                try
                {
                    bool cleared = await _databaseManager.ClearJournalTablesAsync();
                    if (cleared)
                    {
                        MessageBox.Show("Журналы успешно очищены!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Не удалось очистить журналы.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при очистке журналов:\n{ex.Message}",
                                  "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    SetProgress(false);
                    UpdateStatus();
                    // Because this is in finally, the grids are reloaded even after a failed
                    // clear. RefreshDataAsync is not awaited and sets the status text again when
                    // it finishes.
                    RefreshDataAsync();
                }
            }
        }

        /// <summary>
        /// Creates an empty database at the chosen path instead of copying the open one. A false
        /// result is reported to the user as a file that may already exist.
        /// </summary>
        private async void CreateNewDbButton_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "База данных SQLite (*.db)|*.db",
                Title = "Создать новую базу данных",
                DefaultExt = ".db"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                SetProgress(true, "Создание базы данных...");
                try
                {
                    bool created = await _databaseManager.CreateNewDatabaseAsync(saveFileDialog.FileName);
                    if (created)
                    {
                        MessageBox.Show("База данных успешно создана!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                        await LoadAquariumsAsync();
                    }
                    else
                    {
                        MessageBox.Show("Не удалось создать базу данных. Файл может уже существовать.",
                                      "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при создании базы данных:\n{ex.Message}",
                                  "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    SetProgress(false);
                    UpdateStatus();
                }
            }
        }

        /// <summary>
        /// Opens an existing file chosen by the user. On success the aquarium list is reloaded from
        /// it, which through SelectionChanged also fills the grids.
        /// </summary>
        private async void OpenDbButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "База данных SQLite (*.db)|*.db",
                Title = "Открыть базу данных",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                SetProgress(true, "Открытие базы данных...");
                try
                {
                    bool opened = await _databaseManager.OpenDatabaseAsync(openFileDialog.FileName);
                    if (opened)
                    {
                        MessageBox.Show("База данных успешно открыта!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                        await LoadAquariumsAsync();
                    }
                    else
                    {
                        MessageBox.Show("Не удалось открыть базу данных. Файл может быть повреждён или иметь неверный формат.",
                                      "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при открытии базы данных:\n{ex.Message}",
                                  "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    SetProgress(false);
                    UpdateStatus();
                }
            }
        }

        /// <summary>
        /// Runs synchronously: it closes the database and then resets the window's data even if
        /// closing threw.
        /// </summary>
        private void CloseDbButton_Click(object sender, RoutedEventArgs e)
        {
            SetProgress(true, "Закрытие базы данных...");
            try
            {
                _databaseManager.CloseDatabase();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при закрытии базы данных:\n{ex.Message}",
                              "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetProgress(false);
                UpdateStatus();
                _aquariums.Clear();
                // With no open database, LoadAquariumsAsync inside the refresh returns at once, so
                // no new aquarium list is bound.
                RefreshDataAsync();
                // The list was just cleared, so FirstOrDefault gives null and the combo box's
                // displayed text is emptied.
                this.AquariumComboBox.Text = _aquariums.FirstOrDefault()?.Name;
            }
        }

        /// <summary>
        /// Does nothing without an open database. Otherwise it replaces _aquariums with a fresh
        /// list, binds the combo box to show Name with Id as value, and selects the first entry.
        /// With no aquariums it empties both grids and prompts the user to add one.
        /// </summary>
        private async Task LoadAquariumsAsync()
        {
            if (!_databaseManager.IsDatabaseAvailable)
                return;

            try
            {
                var aquariums = await _aquariumUseCases.GetAllAquariums();
                // ToList creates a new list, so the combo box gets a new ItemsSource and its
                // previous selection is dropped.
                _aquariums = aquariums.ToList();

                this.AquariumComboBox.ItemsSource = _aquariums;
                this.AquariumComboBox.DisplayMemberPath = "Name";
                this.AquariumComboBox.SelectedValuePath = "Id";

                if (_aquariums.Any())
                {
                    // Always selects the first aquarium in this branch. Callers that want the
                    // previous one back, such as RefreshDataAsync, reselect it afterwards.
                    this.AquariumComboBox.SelectedIndex = 0;
                }
                else
                {
                    // ItemsSource is detached before Items.Clear, because WPF throws when Items is
                    // modified while an ItemsSource is in use.
                    MaintenanceGrid.ItemsSource = null;
                    MaintenanceGrid.Items.Clear();

                    WaterTestsGrid.ItemsSource = null;
                    WaterTestsGrid.Items.Clear();

                    // Проверяем наличие аквариумов
                    CheckAquariumsExist();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке аквариумов:\n{ex.Message}",
                              "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true when at least one aquarium is loaded. Otherwise it offers to open the
        /// aquariums window and returns false whatever the answer, so the calling action stops even
        /// if an aquarium was added in that window.
        /// </summary>
        private bool CheckAquariumsExist()
        {
            if (_aquariums == null || !_aquariums.Any())
            {
                MessageBoxResult result = MessageBox.Show(
                    "Для работы необходимо добавить хотя бы один аквариум. Открыть справочник аквариумов?",
                    "Нет аквариумов",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    ManageAquariumsOpen();
                }

                return false;
            }
            return true;
        }

        
/// <summary>
/// Loads both grids for an aquarium the user picked. Changes made during RefreshDataAsync are
/// skipped, and a null SelectedItem, as happens when ItemsSource is replaced, does nothing.
/// </summary>
private async void AquariumComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    if (_isProgrammaticSelectionChange)
        return;

    if (AquariumComboBox.SelectedItem is Aquarium selectedAquarium)
    {
        // Recorded so a later refresh can return to this aquarium.
        _lastSelectedAquariumId = selectedAquarium.Id;
        SetProgress(true, "Загрузка данных...");

        try
        {
            // Запускаем параллельно, но не блокируем UI
            var loadMaintenanceTask = LoadMaintenanceLogsAsync(selectedAquarium.Id);
            // Both loads start before either is awaited. They interleave on the UI thread, and
            // each writes only its own grid.
            var loadWaterTestsTask = LoadWaterTestsAsync(selectedAquarium.Id);
            
            await Task.WhenAll(loadMaintenanceTask, loadWaterTestsTask);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка загрузки данных: {ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetProgress(false);
            // Replaces the loading message with the connection status once both loads have
            // finished.
            UpdateStatus();
        }
    }
}

        /// <summary>
        /// Fetches one aquarium's maintenance log and binds it to MaintenanceGrid as anonymous row
        /// objects. Errors are written to the console and leave the grid empty instead of showing a
        /// message box.
        /// </summary>
        private async Task LoadMaintenanceLogsAsync(int aquariumId)
        {
            try
            {
                var logs = await _maintenanceUseCases.GetAllMaintenancesAsync(aquariumId);
                // A load for an aquarium that is no longer selected leaves the grid to the newer one.
                if ((AquariumComboBox.SelectedItem as Aquarium)?.Id != aquariumId) return;

                // Создаём анонимные объекты для отображения с названиями удобрений вместо ID
                var displayLogs = logs.Select(log => new
                {
                    log.Id,
                    LogDate = log.LogDate.ToLocalTime(),
                    LogType = log.LogType,
                    FertilizerName = log.FertilizerName,
                    log.Amount,
                    WaterChangePercent = log.WaterChangePercent != null ? $"{log.WaterChangePercent}%" : "",
                    log.CO2Action,
                    log.Note
                }).ToList();

                // Rows carry LogDate converted with ToLocalTime, and WaterChangePercent as text:
                // e.g. 25 becomes '25%' and null becomes an empty cell.
                MaintenanceGrid.ItemsSource = displayLogs;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка загрузки журнала обслуживания: {ex.Message}");
                // On failure the grid is emptied instead of keeping the rows from the previous
                // aquarium.
                MaintenanceGrid.ItemsSource = null;
            }
        }

        /// <summary>
        /// Fetches all test sessions of an aquarium and flattens them into one row per result. A
        /// session with three results gives three rows that repeat its date and note, and each
        /// row's Id is the result's Id, not the session's.
        /// </summary>
        private async Task LoadWaterTestsAsync(int aquariumId)
        {
            try
            {
                var testSessions = await _waterTestUseCases.GetTestSessionsAsync(aquariumId);
                // If the user switched aquariums during the await, this result is dropped and the
                // newer load fills the grid.
                if ((AquariumComboBox.SelectedItem as Aquarium)?.Id != aquariumId) return;

                // Создаём плоский список результатов тестов для отображения
                var displayTests = new List<object>();
                foreach (var session in testSessions)
                {
                    // Parameter and Unit are read through result.TestType, so each result is
                    // expected to arrive with its test type loaded.
                    foreach (var result in session.Results)
                    {
                        displayTests.Add(new
                        {
                            result.Id,
                            result.TestSessionId,
                            TestDate = session.TestDate.ToLocalTime(),
                            result.TestType.Parameter,
                            result.Value,
                            result.TestType.Unit,
                            session.Note
                        });
                    }
                }

                WaterTestsGrid.ItemsSource = displayTests;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка загрузки тестов воды: {ex.Message}");
                WaterTestsGrid.ItemsSource = null;
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshDataAsync();
        }

        /// <summary>
        /// Is async void, so callers cannot await it and it may still be running when they return.
        /// Example: with _lastSelectedAquariumId = 7, aquarium 7 is reselected if it still exists.
        /// If it was deleted, or the id is -1, the first aquarium is selected. With no aquariums
        /// nothing is selected and no logs load.
        /// </summary>
        private async void RefreshDataAsync()
        {
            SetProgress(true, "Обновление данных...");
            try
            {
                // Set before LoadAquariumsAsync, so its SelectedIndex = 0 and the reselection
                // below do not trigger the SelectionChanged loads.
                _isProgrammaticSelectionChange = true;

                await LoadAquariumsAsync();

                if (_lastSelectedAquariumId != -1)
                {
                    var aquarium = _aquariums.FirstOrDefault(a => a.Id == _lastSelectedAquariumId);
                    if (aquarium != null)
                    {
                        // Only user selections update _lastSelectedAquariumId, so this branch and
                        // the fallbacks below leave it unchanged.
                        AquariumComboBox.SelectedItem = aquarium;
                    }
                    else if (_aquariums.Any())
                    {
                        AquariumComboBox.SelectedIndex = 0;
                    }
                }
                else if (_aquariums.Any())
                {
                    AquariumComboBox.SelectedIndex = 0;
                }

                if (AquariumComboBox.SelectedItem is Aquarium selectedAquarium)
                {
                    // Awaited one after the other, unlike the concurrent loads in
                    // SelectionChanged.
                    await LoadMaintenanceLogsAsync(selectedAquarium.Id);
                    await LoadWaterTestsAsync(selectedAquarium.Id);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при обновлении данных:\n{ex.Message}",
                              "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared in finally, so a failed refresh does not leave later user selections
                // ignored.
                _isProgrammaticSelectionChange = false;
                SetProgress(false);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Shows an indeterminate progress bar while isActive is true. A null or empty status keeps
        /// the current text, so SetProgress(false) alone leaves the last message until UpdateStatus
        /// replaces it. Visibility.Hidden keeps the bar's layout space while it is off.
        /// </summary>
        private void SetProgress(bool isActive, string? status = null)
        {
            ProgressBar.IsIndeterminate = isActive;
            ProgressBar.Visibility = isActive ? Visibility.Visible : Visibility.Hidden;

            if (!string.IsNullOrEmpty(status))
            {
                StatusText.Text = status;
            }
        }

        /// <summary>
        /// Shows only the file name of the open database, e.g. a path ending in 'tank.db' is shown
        /// as 'tank.db'.
        /// </summary>
        private void UpdateStatus()
        {
            StatusText.Text = _databaseManager.IsDatabaseAvailable
                ? $"Подключено к: {Path.GetFileName(_databaseManager.CurrentDatabasePath)}"
                : "Не подключено к базе данных";
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Fully qualified because inside namespace AquariumAssistant.Presentation the name
            // Application would resolve to the AquariumAssistant.Application namespace.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// After the normal close, schedules Environment.Exit(0) in a continuation 300 ms later.
        /// That ends the process even if other windows or foreground threads are still alive.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Task.Delay(300).ContinueWith(t => Environment.Exit(0));
        }

        // Главное меню
        private void ManageAquariumsButton_Click(object sender, RoutedEventArgs e)
        {
            ManageAquariumsOpen();
        }

        /// <summary>
        /// Opens the aquariums window modally, and only when a database is open. The main window
        /// reloads only when the dialog returns true. CheckAquariumsExist also calls this when no
        /// aquariums exist.
        /// </summary>
        private void ManageAquariumsOpen()
        {
            if (!_databaseManager.IsDatabaseAvailable)
            {
                MessageBox.Show("Сначала откройте или создайте базу данных", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                var aquariumsWindow = new AquariumsWindow(_aquariumUseCases, _profileUseCases)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (aquariumsWindow.ShowDialog() == true)
                {
                    RefreshDataAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при открытии окна аквариумов:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the fertilizer directory modally; nothing in the main window is reloaded
        /// afterwards.
        /// </summary>
        private void ManageFertilizersButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
            {
                MessageBox.Show("Сначала откройте или создайте базу данных", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                var fertilizersWindow = new FertilizersWindow(_fertilizerUseCases, _elementUseCases)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                fertilizersWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при открытии справочника удобрений:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the test-type directory and refreshes the main window however the dialog closes.
        /// Water-test rows show test-type parameters and units.
        /// </summary>
        private void ManageTestTypesButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
            {
                MessageBox.Show("Сначала откройте или создайте базу данных", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var testTypesWindow = new TestTypesWindow(_waterTestUseCases, _databaseManager, _elementUseCases)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            testTypesWindow.ShowDialog();
            RefreshDataAsync();
        }

        /// <summary>
        /// Refreshes after the elements dialog closes, whatever its result.
        /// </summary>
        private void ManageElementsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
            {
                MessageBox.Show("Сначала откройте или создайте базу данных", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var elementsWindow = new ElementsWindow(_elementUseCases)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            elementsWindow.ShowDialog();
            RefreshDataAsync();
        }

        /// <summary>
        /// Opens the profile directory; no refresh follows.
        /// </summary>
        private void ManageProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
            {
                MessageBox.Show("Сначала откройте или создайте базу данных", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var profilesWindow = new ProfilesWindow(_profileUseCases, _elementUseCases)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            profilesWindow.ShowDialog();
        }

        /// <summary>
        /// Without a database, this handler and the other entry handlers return silently, unlike
        /// the directory buttons, which show a message. The currently selected aquarium is passed
        /// to the window as its preset.
        /// </summary>
        private void AddFertilizerLogButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
                return;

            if (!CheckAquariumsExist())
                return;

            var selectedAquarium = AquariumComboBox.SelectedItem as Aquarium;
            var fertilizationWindow = new FertilizationWindow(_maintenanceUseCases, _aquariumUseCases, _fertilizerUseCases, selectedAquarium)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            fertilizationWindow.ShowDialog();
            RefreshDataAsync();
        }

        private void AddWaterTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
                return;

            if (!CheckAquariumsExist())
                return;

            var selectedAquarium = AquariumComboBox.SelectedItem as Aquarium;
            var waterTestWindow = new WaterTestWindow(_waterTestUseCases, _aquariumUseCases, selectedAquarium)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Recommendations follow only a saved test (dialog result true), while the refresh
            // runs either way. ShowFertilizationRecommendations is not awaited: it runs to its
            // first await, the refresh starts, and the recommendation window opens once its data
            // has arrived.
            if (waterTestWindow.ShowDialog() == true)
            {
                ShowFertilizationRecommendations(selectedAquarium);
            }
            RefreshDataAsync();
        }

        /// <summary>
        /// Same flow as AddWaterTestButton_Click, but using UfeGhCaMgTestWindow.
        /// </summary>
        private void AddUfeTestGhButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
                return;

            if (!CheckAquariumsExist())
                return;

            var selectedAquarium = AquariumComboBox.SelectedItem as Aquarium;
            var ufeTestWindow = new UfeGhCaMgTestWindow(_waterTestUseCases, _aquariumUseCases, selectedAquarium)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            if (ufeTestWindow.ShowDialog() == true)
            {
                ShowFertilizationRecommendations(selectedAquarium);
            }
            RefreshDataAsync();
        }

        /// <summary>
        /// The returned Task is discarded; ShowFertilizationRecommendations catches and shows its
        /// own errors.
        /// </summary>
        private void RecomendationButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
                return;

            if (!CheckAquariumsExist())
                return;

            var selectedAquarium = AquariumComboBox.SelectedItem as Aquarium;
            _ = ShowFertilizationRecommendations(selectedAquarium);
        }

        /// <summary>
        /// Builds the recommendation window from the aquarium's profile, its latest test session
        /// and the fertilizations logged since that session. It stops with an information message
        /// when there is no profile or no test result.
        /// </summary>
        private async Task ShowFertilizationRecommendations(Aquarium aquarium)
        {
            try
            {
                if (aquarium.Profile == null)
                {
                    MessageBox.Show("У аквариума не задан профиль удобрений", "Информация",
                                   MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var latestTests = await _waterTestUseCases.GetTestSessionsAsync(aquarium.Id);
                // The first session returned is treated as the latest one.
                var latestSession = latestTests.FirstOrDefault();

                // A session with no results counts as having no test data.
                if (latestSession == null || !latestSession.Results.Any())
                {
                    MessageBox.Show("Нет данных тестирования для этого аквариума", "Информация",
                                   MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Only doses after the session's TestDate are passed on, e.g. with a test on day
                // 10 and doses on days 9 and 11, only the day-11 dose is included.
                var fertilizationsAfterTest = await _maintenanceUseCases.GetFertilizationsAfterDateAsync(aquarium.Id, latestSession.TestDate);
                var allFertilizers = await _fertilizerUseCases.GetAllFertilizers();

                var recommendationWindow = new FertilizationRecommendationWindow(
                    _elementUseCases,
                    _maintenanceUseCases,
                    aquarium,
                    latestSession,
                    fertilizationsAfterTest.ToList(),
                    allFertilizers
                )
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                recommendationWindow.ShowDialog();
                // Refreshes after the recommendation window closes, whatever its result.
                RefreshDataAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при создании рекомендаций: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same entry checks as the other add handlers; the refresh runs however the dialog closes.
        /// </summary>
        private void AddMaintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
                return;
            if (!CheckAquariumsExist())
                return;

            var selectedAquarium = AquariumComboBox.SelectedItem as Aquarium;
            var maintenanceWindow = new MaintenanceWindow(_maintenanceUseCases, _aquariumUseCases, selectedAquarium)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            maintenanceWindow.ShowDialog();
            RefreshDataAsync();
        }

        /// <summary>
        /// Reads the record id from the clicked button's Tag, then reloads the record and its
        /// aquarium from the database. It dispatches on LogType: 'Удобрение' goes to the fertilizer
        /// editor, 'Подмена' and 'CO2' go to the maintenance editor, and any other value is
        /// reported as unknown. A sender that is not a Button with an int Tag is ignored.
        /// </summary>
        private async void EditMaintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
            {
                MessageBox.Show("Сначала откройте базу данных", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (sender is Button button && button.Tag is int maintenanceId)
            {
                try
                {
                    var maintenanceRecord = await _maintenanceUseCases.GetMaintenanceByIdAsync(maintenanceId);

                    if (maintenanceRecord == null)
                    {
                        MessageBox.Show("Запись не найдена", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    var aquarium = await _aquariumUseCases.GetAquariumById(maintenanceRecord.AquariumId);
                    if (aquarium == null)
                    {
                        MessageBox.Show("Не удалось загрузить данные аквариума", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    if (maintenanceRecord.LogType == "Удобрение")
                    {
                        await EditFertilizerRecord(maintenanceRecord, aquarium);
                    }
                    else if (maintenanceRecord.LogType == "Подмена" || maintenanceRecord.LogType == "CO2")
                    {
                        await EditMaintenanceRecord(maintenanceRecord, aquarium);
                    }
                    else
                    {
                        MessageBox.Show($"Неизвестный тип записи: {maintenanceRecord.LogType}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при редактировании записи: {ex.Message}",
                                  "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Needs a FertilizerId that still resolves to a fertilizer. It prefills a
        /// FertilizationViewModel, showing a null Amount as '0' and a null Note as empty, and opens
        /// FertilizationWindow for the record's Id. Only a dialog result of true triggers a
        /// refresh.
        /// </summary>
        private async Task EditFertilizerRecord(Maintenance maintenanceRecord, Aquarium aquarium)
        {
            int fertilizerId;
            if (maintenanceRecord.FertilizerId.HasValue)
            {
                fertilizerId = maintenanceRecord.FertilizerId.Value;
            }
            else
            {
                MessageBox.Show("Ошибка: ID удобрения не указан", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var fertilizer = await _fertilizerUseCases.GetFertilizerById(fertilizerId);
            if (fertilizer == null)
            {
                MessageBox.Show("Не удалось загрузить данные удобрения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var fertilizationViewModel = new FertilizationViewModel
            {
                AquariumId = aquarium.Id,
                AquariumName = aquarium.Name,
                FertilizerId = fertilizer.Id,
                FertilizerName = fertilizer.Name,
                Amount = maintenanceRecord.Amount?.ToString() ?? "0",
                Note = maintenanceRecord.Note ?? string.Empty
            };

            var fertilizationWindow = new FertilizationWindow(_maintenanceUseCases, _aquariumUseCases, _fertilizerUseCases, aquarium)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Редактирование внесения удобрений"
            };

            // Must come before ShowDialog, which blocks until the window closes, so the values are
            // in place when the modal window opens.
            fertilizationWindow.SetEditData(fertilizationViewModel, maintenanceRecord.Id);

            if (fertilizationWindow.ShowDialog() == true)
            {
                RefreshDataAsync();
            }
        }

        /// <summary>
        /// Copies the record's maintenance fields into a MaintenanceViewModel and opens
        /// MaintenanceWindow for the record's Id. The main window refreshes only when the dialog
        /// returns true.
        /// </summary>
        private async Task EditMaintenanceRecord(Maintenance maintenanceRecord, Aquarium aquarium)
        {
            var maintenanceViewModel = new MaintenanceViewModel
            {
                AquariumId = aquarium.Id,
                AquariumName = aquarium.Name,
                LogType = maintenanceRecord.LogType,
                WaterChangePercent = maintenanceRecord.WaterChangePercent,
                Reason = maintenanceRecord.Reason,
                CO2Action = maintenanceRecord.CO2Action,
                Note = maintenanceRecord.Note ?? string.Empty
            };

            var maintenanceWindow = new MaintenanceWindow(_maintenanceUseCases, _aquariumUseCases, aquarium)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Редактирование обслуживания"
            };
            maintenanceWindow.SetEditData(maintenanceViewModel, maintenanceRecord.Id);
            if (maintenanceWindow.ShowDialog() == true)
            {
                RefreshDataAsync();
            }
        }

        /// <summary>
        /// After a confirmed delete, only the maintenance grid is reloaded, not the whole window.
        /// This handler makes no database-availability check.
        /// </summary>
        private async void DeleteMaintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int maintenanceId)
            {
                var result = MessageBox.Show("Вы уверены, что хотите удалить эту запись обслуживания?",
                                            "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        await _maintenanceUseCases.DeleteMaintenanceAsync(maintenanceId);
                        if (AquariumComboBox.SelectedItem is Aquarium selectedAquarium)
                        {
                            await LoadMaintenanceLogsAsync(selectedAquarium.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка при удалении:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// The Tag holds a result Id, because water-test rows are per result. The whole session
        /// containing that result is loaded, and the window receives both the session Id and the
        /// clicked result Id.
        /// </summary>
        private async void EditWaterTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_databaseManager.IsDatabaseAvailable)
            {
                MessageBox.Show("Сначала откройте базу данных", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (sender is Button button && button.Tag is int recordId)
            {
                try
                {
                    var testSession = await _waterTestUseCases.GetTestSessionByTestIdAsync(recordId);
                    if (testSession == null)
                    {
                        MessageBox.Show("Сессия тестирования не найдена", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    var aquarium = await _aquariumUseCases.GetAquariumById(testSession.AquariumId);
                    if (aquarium == null)
                    {
                        MessageBox.Show("Не удалось загрузить данные аквариума", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Every result of the session becomes an editable row, not only the one that
                    // was clicked.
                    var results = testSession.Results.Select(result => new WaterTestResultViewModel(result)).ToList();

                    var viewModel = new WaterTestViewModel
                    {
                        EditRecordId = recordId,
                        SelectedAquarium = aquarium,
                        TestDate = testSession.TestDate,
                        Note = testSession.Note ?? string.Empty
                    };
                    viewModel.TestResults = new System.Collections.ObjectModel.ObservableCollection<WaterTestResultViewModel>(
                            results);
                    var waterTestWindow = new WaterTestWindow(_waterTestUseCases, _aquariumUseCases, aquarium)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Title = "Редактирование тестов воды"
                    };
                    waterTestWindow.SetEditData(viewModel, testSession.Id, recordId);
                    if (waterTestWindow.ShowDialog() == true)
                    {
                        RefreshDataAsync();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при редактировании тестов: {ex.Message}",
                                  "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async void DeleteWaterTestButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag here is the result Id from the grid row.
            if (sender is Button button && button.Tag is int testId)
            {
                var result = MessageBox.Show("Вы уверены, что хотите удалить этот тест воды?",
                                            "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        var testSession = await _waterTestUseCases.GetTestSessionByTestIdAsync(testId);
                        // A session with more than one result loses only the clicked result, while
                        // deleting its last result deletes the whole session. E.g. for a session
                        // with results A and B, deleting A removes only A, and then deleting B
                        // removes the session.
                        if (testSession.Results.Count > 1)
                        {
                            await _waterTestUseCases.DeleteTestAsync(testId);
                        }
                        else
                        {
                            await _waterTestUseCases.DeleteTestSessionAsync(testSession.Id);

                        }
                        // Only the water-test grid is reloaded here.
                        if (AquariumComboBox.SelectedItem is Aquarium selectedAquarium)
                        {
                            await LoadWaterTestsAsync(selectedAquarium.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка при удалении:\n{ex.Message}",
                                      "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void ShowChartsButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Графики тестов - в разработке", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowStatisticsButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Статистика - в разработке", "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowAboutButton_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            aboutWindow.ShowDialog();
        }
    }
}
