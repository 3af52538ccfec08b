/*
 * Collects two titrant remainders and a hardness flag for one aquarium, shows the derived GH, Ca
 * and Mg values as they are typed, and saves them as a water test session. The constructor creates
 * the view model, subscribes to its changes and starts loading aquariums and test types without
 * waiting for them. Every change to the remainders or the flag reruns the view model's static
 * calculation and writes formatted results back. Saving validates first, then turns a fresh
 * calculation plus the loaded test types into result entities and closes the window with a dialog
 * result.
 */
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using AquariumAssistant.Application.UseCases;
using System.ComponentModel;
using AquariumAssistant.Presentation.ViewModels;
using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Presentation.Views
{
    public partial class UfeGhCaMgTestWindow : Window, INotifyPropertyChanged
    {
        #region Поля
        private readonly WaterTestUseCases _waterTestUseCases;
        private readonly AquariumUseCases _aquariumUseCases;
        /// <summary>
        /// Replaced as a whole by LoadDataAsync, so the ComboBox is bound to the new instance and
        /// not to this initial empty one.
        /// </summary>
        private ObservableCollection<Aquarium> _aquariums = [];
        /// <summary>
        /// Stays empty until loading reaches the test types, and is the list that GetDomainModels
        /// hands to ToTestResults.
        /// </summary>
        private ObservableCollection<TestType> _testTypes = [];

        /// <summary>
        /// Valid only after the constructor assigns the view model as DataContext. Any other
        /// DataContext makes this cast throw.
        /// </summary>
        private UfeGhCaMgTestViewModel ViewModel => (UfeGhCaMgTestViewModel)DataContext;
        #endregion

        public UfeGhCaMgTestWindow(
            WaterTestUseCases waterTestUseCases,
            AquariumUseCases aquariumUseCases,
            Aquarium selectedAquarium)
        {
            _waterTestUseCases = waterTestUseCases;
            _aquariumUseCases = aquariumUseCases;

            // Must run before LoadDataAsync, which uses AquariumComboBox, an element that exists
            // only after this call.
            InitializeComponent();

            // Создаем ViewModel только один раз
            DataContext = new UfeGhCaMgTestViewModel();
            // Subscribed before any input so every remainder or hardness change recomputes the
            // results. Window_Closing removes the handler.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // Устанавливаем выбранный аквариум
            ViewModel.SelectedAquarium = selectedAquarium;

            // Загружаем данные
            LoadDataAsync();
        }

        #region Методы инициализации
        /// <summary>
        /// Aquariums are loaded before test types; if the second call fails, the ComboBox is
        /// already filled but the selection is not set. Any failure is reported in a message box
        /// and leaves the earlier collections as they were.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                // Загружаем аквариумы
                var aquariums = await _aquariumUseCases.GetAllAquariums();
                _aquariums = new ObservableCollection<Aquarium>(aquariums);
                AquariumComboBox.ItemsSource = _aquariums;

                // Загружаем типы тестов
                var testTypes = await _waterTestUseCases.GetAllTestTypesAsync();
                _testTypes = new ObservableCollection<TestType>(testTypes);

                // Устанавливаем выбранный аквариум в комбобоксе
                var selectedAquarium = _aquariums.FirstOrDefault(a => a.Id == ViewModel.SelectedAquarium?.Id);
                // The loaded instance replaces the passed one so the ComboBox finds it among its
                // own items.
                if (selectedAquarium != null)
                {
                    ViewModel.SelectedAquarium = selectedAquarium;
                    AquariumComboBox.SelectedItem = selectedAquarium;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки данных: {ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Вычисления
        /// <summary>
        /// Calculate receives the raw strings, so the displayed values and the saved values come
        /// from the same call.
        /// </summary>
        private CalculationResult CalculateUfeResults() =>
            UfeGhCaMgTestViewModel.Calculate(ViewModel.GhTitrantRemainder, ViewModel.CaTitrantRemainder, ViewModel.IsHighHardness);
        #endregion

        #region Обработчики событий
        private void IntegerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Checks each typed chunk on its own, so only digits pass and a minus sign cannot be
            // typed.
            if (!int.TryParse(e.Text, out _)) e.Handled = true;
        }

        /// <summary>
        /// A pasted string must parse as a whole int, so "42" passes and "4a" is cancelled. Unlike
        /// typing, a pasted "-5" or " 7 " also parses and is accepted. Only the pasted text is
        /// checked, not the text it joins. Data with no string form is always cancelled.
        /// </summary>
        private void IntegerTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var pastedText = (string)e.DataObject.GetData(typeof(string));
                if (!int.TryParse(pastedText, out _)) e.CancelCommand();
            }
            else e.CancelCommand();
        }

        /// <summary>
        /// Checks run in order (aquarium, GH, Ca) and stop at the first failure, so at most one
        /// warning is shown per save attempt.
        /// </summary>
        private bool IsValidForSave()
        {
            if (ViewModel.SelectedAquarium == null)
            {
                MessageBox.Show("Выберите аквариум", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // A remainder of 0 or less is refused even though CalculateUfeResults accepts it.
            if (!int.TryParse(ViewModel.GhTitrantRemainder, out var ghRemainder) || ghRemainder <= 0)
            {
                MessageBox.Show("Введите корректный остаток титра GH", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!int.TryParse(ViewModel.CaTitrantRemainder, out var caRemainder) || caRemainder <= 0)
            {
                MessageBox.Show("Введите корректный остаток титра Ca", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes to CalculatedGh, CalculatedCa and CalculatedMg also raise this event, but they
        /// fall outside the filter, so the update never retriggers itself.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(UfeGhCaMgTestViewModel.GhTitrantRemainder) ||
                e.PropertyName == nameof(UfeGhCaMgTestViewModel.CaTitrantRemainder) ||
                e.PropertyName == nameof(UfeGhCaMgTestViewModel.IsHighHardness))
            {
                UpdateCalculationResults();
            }
        }

        private void UpdateCalculationResults()
        {
            var results = CalculateUfeResults();

            // Zero or negative results, including the unparsed case, show as empty.
            ViewModel.CalculatedGh = results.Gh > 0 ? results.Gh.ToString("F2") : string.Empty;
            ViewModel.CalculatedCa = results.Ca > 0 ? results.Ca.ToString("F2") : string.Empty;
            ViewModel.CalculatedMg = results.Mg > 0 ? results.Mg.ToString("F2") : string.Empty;
        }

        /// <summary>
        /// Recalculates at call time rather than reading the displayed strings; SaveButton_Click
        /// passes 0 as the session id.
        /// </summary>
        private List<WaterTestResult> GetDomainModels(int testSessionId) =>
            UfeGhCaMgTestViewModel.ToTestResults(CalculateUfeResults(), _testTypes, testSessionId);
        
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation guarantees a selected aquarium, which is what the null-forgiving access
            // below relies on.
            if (!IsValidForSave()) return;

            try
            {
                await _waterTestUseCases.SaveTestSessionAsync(
                    ViewModel.SelectedAquarium!.Id,
                    GetDomainModels(0),
                    ViewModel.Note);

                MessageBox.Show("Тест UFE GH/Ca/Mg сохранен успешно!",
                    "Успех", MessageBoxButton.OK, MessageBoxImage.Information);

                // Setting DialogResult needs the window to have been opened with ShowDialog; the
                // caller then gets true.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении теста: {ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved, and the caller receives false.
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When no name is given, CallerMemberName fills in the name of the calling member.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Runs on every close path, including the Close calls in the Save and Cancel handlers.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Removes the handler so the view model no longer refers to this window.
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        #endregion

    }
}
