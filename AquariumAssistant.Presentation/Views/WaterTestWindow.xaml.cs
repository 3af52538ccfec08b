/*
 * Code-behind for a WPF dialog that records water test results for an aquarium, either as a new
 * session or as an edit of an existing one. The constructor sets a fresh WaterTestViewModel as
 * DataContext and starts loading aquariums and test types, and SetEditData waits for that load
 * before filling in a session. Buttons and the value box add, edit, delete or clear entries in the
 * view model's TestResults, and IsEditing decides whether input adds a result or applies an edit.
 * Save sends the results to WaterTestUseCases, updating when a session id was set, and closes with
 * DialogResult true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumAssistant.Presentation.Views
{
    public partial class WaterTestWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly WaterTestUseCases _waterTestUseCases;
        private readonly AquariumUseCases _aquariumUseCases;
        /// <summary>
        /// This is a cast of DataContext, so it is valid only after the constructor has assigned
        /// the WaterTestViewModel.
        /// </summary>
        private WaterTestViewModel ViewModel => (WaterTestViewModel)DataContext;
        /// <summary>
        /// Null means a new session. SetEditData sets it, which switches saving from
        /// SaveTestSessionAsync to UpdateTestSessionAsync.
        /// </summary>
        private int? _editSessionId = null;
        /// <summary>
        /// Kept so that SetEditData can wait for the initial load. LoadDataAsync catches its own
        /// exceptions, so awaiting this does not rethrow a load failure.
        /// </summary>
        private readonly Task _loadTask;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public WaterTestWindow(WaterTestUseCases waterTestUseCases, AquariumUseCases aquariumUseCases, Aquarium selectedAquarium)
        {
            _waterTestUseCases = waterTestUseCases;
            _aquariumUseCases = aquariumUseCases;

            InitializeComponent();
            DataContext = new WaterTestViewModel();
            // The passed aquarium is stored before loading so that LoadDataAsync can later swap it
            // for the matching instance from the loaded list.
            ViewModel.SelectedAquarium = selectedAquarium;
            // Started without awaiting because a constructor cannot await, so the window opens
            // while the data is still arriving.
            _loadTask = LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                var aquariums = await _aquariumUseCases.GetAllAquariums();
                ViewModel.Aquariums = new System.Collections.ObjectModel.ObservableCollection<Aquarium>(aquariums);

                var testTypes = await _waterTestUseCases.GetAllTestTypesAsync();

                // The combined UFE entry is built here rather than loaded. It carries Id -1, and
                // the duplicate check in AddTest treats that Id like any other.
                var ufeTestType = new TestType
                {
                    Id = -1,
                    Parameter = "UFE GH/Ca/Mg (комплексный)",
                    Unit = "мг/л"
                };

                var testTypesList = testTypes.ToList();
                // Inserting at Count appends, so the UFE entry comes last and index 0 is still the
                // first loaded type whenever any types were loaded.
                testTypesList.Insert(testTypesList.Count, ufeTestType);

                ViewModel.TestTypes = new System.Collections.ObjectModel.ObservableCollection<TestType>(testTypesList);

                // Выбираем аквариум, если он был передан
                var aquarium = ViewModel.Aquariums.FirstOrDefault(a => a.Id == ViewModel.SelectedAquarium?.Id);
                if (aquarium != null)
                {
                    // Replacing the passed object with the loaded one, matched by Id, keeps the
                    // selection among the items of Aquariums. If no Id matches, the passed object
                    // stays selected.
                    ViewModel.SelectedAquarium = aquarium;
                }

                // Выбираем первый тип теста
                if (ViewModel.TestTypes.Any())
                {
                    // After a successful load the list holds at least the UFE entry, so this picks
                    // the first loaded type, or the UFE entry when none were loaded.
                    ViewModel.SelectedTestType = ViewModel.TestTypes[0];
                }
            }
            catch (System.Exception ex)
            {
                // A failure in either use case call ends the load here with a message, and any
                // view model lists not yet assigned keep their earlier values.
                MessageBox.Show("Ошибка загрузки данных: " + ex.Message, "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The single action button either commits the edit in progress or adds a new result,
        /// depending on IsEditing.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsEditing)
            {
                ApplyEdit();
            }
            else
            {
                AddTest();
            }
        }

        private void ApplyEdit()
        {
            // As in AddTest, the dot is turned into a comma in the bound Value itself before the
            // text is checked.
            ViewModel.Value = ViewModel.Value.Replace('.', ',');
            // If parsing fails, a warning is shown and editing stays active so the value can be
            // corrected. FinishEditing runs only after a successful parse.
            if (!double.TryParse(ViewModel.Value, out double value))
            {
                MessageBox.Show("Введите корректное значение", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ViewModel.FinishEditing();
        }

        private void TestsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click edits the row the grid has selected, and does nothing when no result
            // is selected.
            if (TestsDataGrid.SelectedItem is WaterTestResultViewModel testResult)
            {
                StartEditingTest(testResult);
            }
        }

        private void EditTestButton_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a grid row, so its DataContext is that row's result.
            if (sender is Button button && button.DataContext is WaterTestResultViewModel testResult)
            {
                StartEditingTest(testResult);
            }
        }

        private void StartEditingTest(WaterTestResultViewModel testResult)
        {
            // Загружаем в режим редактирования
            ViewModel.StartEditing(testResult);

            // Прокручиваем к выбранному элементу
            TestsDataGrid.ScrollIntoView(testResult);
            // Scrolling and selecting keep the edited row visible and highlighted in the grid.
            TestsDataGrid.SelectedItem = testResult;
        }

        private void CancelEditButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CancelEditing();
        }

        private void DeleteTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is WaterTestResultViewModel testResult)
            {
                // If the removed row is the one being edited, editing is cancelled first so that
                // the edit state never points at a result that is no longer in the list.
                if (ViewModel.IsEditing && ViewModel.EditingTestResult == testResult)
                {
                    ViewModel.CancelEditing();
                }

                ViewModel.TestResults.Remove(testResult);
            }
        }

        private void ClearTestsButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsEditing)
            {
                // Any open edit is cancelled before clearing, for the same reason as in
                // DeleteTestButton_Click.
                ViewModel.CancelEditing();
            }

            ViewModel.TestResults.Clear();
        }

        private void AddTest()
        {
            // For example, "7.5" becomes "7,5", is read as 7.5, and is then stored as Value
            // together with the selected type and its Id.
            ViewModel.Value = ViewModel.Value.Replace('.', ',');
            // The comma is read as the decimal separator whatever the culture, never as a group
            // separator.
            if (ViewModel.SelectedTestType == null || !ViewModelBase.TryReadNumber(ViewModel.Value, out double value))
            {
                MessageBox.Show("Выберите тест и введите значение", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only one result per test type Id is allowed, so adding pH a second time is refused,
            // and so is a second UFE entry.
            if (ViewModel.TestResults.Any(r => r.TestType.Id == ViewModel.SelectedTestType.Id))
            {
                MessageBox.Show("Этот тест уже добавлен", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // RangeInfo is computed once from the selected type when the result is created.
            var testResult = new WaterTestResultViewModel
            {
                TestType = ViewModel.SelectedTestType,
                Value = value,
                TestTypeId = ViewModel.SelectedTestType.Id,
                RangeInfo = WaterTestResultViewModel.DescribeRange(ViewModel.SelectedTestType)
            };

            ViewModel.TestResults.Add(testResult);

            // Сбрасываем значение после добавления
            ViewModel.Value = "0";
            // Resetting Value to "0" and the selection to the first type readies the form for the
            // next entry. After a successful load, index 0 exists because the UFE entry is always
            // appended.
            ViewModel.SelectedTestType = ViewModel.TestTypes[0];
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Both checks run before any use case call, so nothing is sent without an aquarium and
            // at least one result.
            if (ViewModel.SelectedAquarium == null)
            {
                MessageBox.Show("Выберите аквариум", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ViewModel.TestResults.Any())
            {
                MessageBox.Show("Добавьте хотя бы один тест", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // _editSessionId, which only SetEditData sets, chooses between updating that
                // session and creating a new one. Both branches pass the results from
                // GetDomainModels and the note.
                if (_editSessionId.HasValue)
                {
                    // Режим редактирования существующей сессии
                    await _waterTestUseCases.UpdateTestSessionAsync(
                        _editSessionId.Value,
                        ViewModel.SelectedAquarium.Id,
                        ViewModel.GetDomainModels(),
                        ViewModel.Note);

                    MessageBox.Show("Тесты воды обновлены успешно!", "Успех",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Режим создания новой сессии
                    await _waterTestUseCases.SaveTestSessionAsync(
                        ViewModel.SelectedAquarium.Id,
                        ViewModel.GetDomainModels(),
                        ViewModel.Note);

                    MessageBox.Show($"Сохранено {ViewModel.TestResults.Count} тестов!", "Успех",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // The window closes only after a successful save. On an exception it stays open
                // with the entered results, so saving can be tried again.
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Ошибка при сохранении тестов: " + ex.Message, "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Any open edit is cancelled first, and closing with DialogResult false tells the
            // caller that nothing was saved.
            if (ViewModel.IsEditing)
            {
                ViewModel.CancelEditing();
            }
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// This awaits the constructor's load so Aquariums and TestTypes are filled before the
        /// session values are copied and matched below, and no later load replaces them.
        /// </summary>
        public async void SetEditData(WaterTestViewModel viewModel, int sessionId, int recordId)
        {
            await _loadTask;

            // The date, note and aquarium come from the caller's view model. The aquarium is then
            // re-matched by Id against the loaded list, as in LoadDataAsync.
            ViewModel.SelectedAquarium = viewModel.SelectedAquarium;
            ViewModel.TestDate = viewModel.TestDate;
            ViewModel.Note = viewModel.Note;

            // Копируем тесты из переданной модели
            ViewModel.LoadFromDomainModels(viewModel.TestResults.Select(vm => vm.ToDomainModel()));

            var aquarium = ViewModel.Aquariums.FirstOrDefault(a => a.Id == ViewModel.SelectedAquarium?.Id);
            if (aquarium != null)
            {
                ViewModel.SelectedAquarium = aquarium;
            }

            // From here on, SaveButton_Click updates this session instead of creating a new one.
            _editSessionId = sessionId; // Устанавливаем ID сессии для обновления
            this.Title = "Редактирование тестов воды";

            // With no results nothing is opened for editing. Otherwise the row whose Id equals
            // recordId is chosen.
            if (ViewModel.TestResults.Any())
            {
                // Находим тест для редактирования по ID записи
                var testToEdit = ViewModel.TestResults.FirstOrDefault(t => t.Id == recordId);

                if (testToEdit != null)
                {
                    // Автоматически запускаем редактирование нужного теста
                    ViewModel.StartEditing(testToEdit);

                    // Прокручиваем к выбранному элементу
                    TestsDataGrid.ScrollIntoView(testToEdit);
                    TestsDataGrid.SelectedItem = testToEdit;
                }
                else
                {
                    // Если не нашли по ID, запускаем редактирование первого теста
                    var firstTest = ViewModel.TestResults.First();
                    // First cannot fail here because the list was checked to be non-empty. The
                    // first row is used as a fallback, and a notice tells the user.
                    ViewModel.StartEditing(firstTest);
                    TestsDataGrid.ScrollIntoView(firstTest);
                    TestsDataGrid.SelectedItem = firstTest;

                    MessageBox.Show("Тест для редактирования не найден. Открыт первый тест сессии.",
                        "Информация", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void ValueTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Pushes the box's text to its source on every key press, so ViewModel.Value holds the
            // typed text before Enter triggers ApplyEdit or AddTest.
            var bindingExpression = ValueTextBox.GetBindingExpression(TextBox.TextProperty);
            bindingExpression?.UpdateSource();

            if (e.Key == Key.Enter)
            {
                if (ViewModel.IsEditing)
                {
                    ApplyEdit();
                }
                else
                {
                    AddTest();
                }
                // Marking Enter as handled stops other handlers from processing it further.
                e.Handled = true;
            }
        }

        // Метод для добавления UFE теста как одного теста
        private void AddUfeTestButton_Click(object sender, RoutedEventArgs e)
        {
            // The view model builds the UFE result itself, and this handler only forwards the
            // click.
            ViewModel.AddUfeTestToResults();
        }

        private void IntegerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Разрешаем только цифры
            if (!int.TryParse(e.Text, out _))
            {
                // Each typed chunk must parse as an int on its own, so "5" passes while "a", "."
                // or "-" are blocked.
                e.Handled = true;
            }
        }

        private void IntegerTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Запрет вставки нецифровых значений
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                // A paste goes through only as text that parses in full as an int, so "12" passes
                // while "1.5" or "abc" is cancelled.
                if (!int.TryParse(text, out _))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Pastes that have no text form are always cancelled.
                e.CancelCommand();
            }
        }
    }
}
