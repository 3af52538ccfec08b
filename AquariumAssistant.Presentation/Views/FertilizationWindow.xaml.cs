/*
 * A dialog that records a fertilizer dose for an aquarium, either as a new entry or as an edit of
 * an existing one. The constructor starts loading the aquarium and fertilizer lists and keeps that
 * task, and SetEditData swaps in a prefilled view model and waits on the task before selecting
 * items. ComboBox selections copy ids and names into the view model. Whenever the view model
 * raises RequestCalculationUpdate, the window recomputes the per-element concentration lines it
 * shows. Saving checks the same three fields the calculation needs, then adds or updates the
 * record through the maintenance use cases.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumAssistant.Presentation.Views
{
    public partial class FertilizationWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Use cases are supplied by the caller and only held here; the window neither creates nor
        /// disposes them.
        /// </summary>
        private readonly MaintenanceUseCases _maintenanceUseCases;
        private readonly AquariumUseCases _aquariumUseCases;
        private readonly FertilizerUseCases _fertilizerUseCases;

        /// <summary>
        /// LoadDataAsync replaces this whole collection. Until then it is empty, so lookups by id
        /// in UpdateCalculation and SetEditData find nothing.
        /// </summary>
        private ObservableCollection<Aquarium> _aquariums = new ObservableCollection<Aquarium>();
        private ObservableCollection<Fertilizer> _fertilizers = new ObservableCollection<Fertilizer>();

        /// <summary>
        /// Starts as a blank view model, so bindings and the constructor's subscription have a
        /// target before SetEditData supplies a filled one.
        /// </summary>
        private FertilizationViewModel _viewModel = new FertilizationViewModel();
        private readonly Task _loadTask;
        /// <summary>
        /// Counts the calculations started, so one that finishes after a newer one shows nothing.
        /// </summary>
        private int _calculationCount;
        public FertilizationViewModel ViewModel
        {
            get => _viewModel;
            // The handler moves from the old view model to the new one. Only the current view
            // model can trigger recalculation, and a replaced one stops calling into this window.
            set
            {
                // Отписываемся от старого ViewModel
                if (_viewModel != null)
                {
                    _viewModel.RequestCalculationUpdate -= OnRequestCalculationUpdate;
                }

                _viewModel = value;

                // Подписываемся на события нового ViewModel
                if (_viewModel != null)
                {
                    _viewModel.RequestCalculationUpdate += OnRequestCalculationUpdate;
                }

                // Raised so that bindings going through ViewModel re-read the new instance.
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        public FertilizationWindow(
            MaintenanceUseCases maintenanceUseCases,
            AquariumUseCases aquariumUseCases,
            FertilizerUseCases fertilizerUseCases,
            Aquarium? selectedAquarium = null)
        {
            _maintenanceUseCases = maintenanceUseCases;
            _aquariumUseCases = aquariumUseCases;
            _fertilizerUseCases = fertilizerUseCases;

            InitializeComponent();
            // Bindings resolve against the window itself, so XAML paths go through the ViewModel
            // property and its change notification.
            DataContext = this;

            // Подписываемся на события ViewModel
            ViewModel.RequestCalculationUpdate += OnRequestCalculationUpdate;

            // Загружаем данные асинхронно
            _loadTask = LoadDataAsync(selectedAquarium);
        }

        /// <summary>
        /// Adapts the view model's parameterless event to UpdateCalculation. That method is async
        /// void, so the view model does not wait for the result.
        /// </summary>
        private void OnRequestCalculationUpdate()
        {
            UpdateCalculation();
        }

        /// <summary>
        /// The constructor keeps its task for SetEditData, which selects items of these lists.
        /// Every failure is caught inside.
        /// </summary>
        private async Task LoadDataAsync(Aquarium? selectedAquarium)
        {
            try
            {
                // Загружаем аквариумы
                var aquariumsList = await _aquariumUseCases.GetAllAquariums();
                // New collections replace the field-initialized ones and are assigned to
                // ItemsSource directly, not through a binding.
                _aquariums = new ObservableCollection<Aquarium>(aquariumsList);
                AquariumComboBox.ItemsSource = _aquariums;

                // Загружаем удобрения
                var fertilizersList = await _fertilizerUseCases.GetAllFertilizers();
                _fertilizers = new ObservableCollection<Fertilizer>(fertilizersList);
                FertilizerComboBox.ItemsSource = _fertilizers;

                // Если передан выбранный аквариум, выбираем его
                if (selectedAquarium != null)
                {
                    // Matched by Id because the passed aquarium need not be the same instance as
                    // any loaded item, and the ComboBox can only select its own items.
                    var foundAq = _aquariums.FirstOrDefault(a => a.Id == selectedAquarium.Id);
                    if (foundAq != null)
                    {
                        // Setting SelectedItem raises AquariumComboBox_SelectionChanged, which
                        // copies the id and name into the view model.
                        AquariumComboBox.SelectedItem = foundAq;
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure the lists may stay empty, so the form still opens but nothing
                // can be chosen.
                MessageBox.Show($"Ошибка загрузки данных: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void SetEditData(FertilizationViewModel viewModel, int recordId)
        {
            // Assigned through the setter so that the calculation handler moves to this view
            // model.
            ViewModel = viewModel;
            // A non-null EditRecordId makes AddButton_Click update this record instead of adding a
            // new one.
            ViewModel.EditRecordId = recordId;

            // Устанавливаем выбранные значения в ComboBox
            // The callback first waits for the constructor's load, so both lists are filled.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await _loadTask;
                if (_aquariums != null)
                {
                    var aquarium = _aquariums.FirstOrDefault(a => a.Id == ViewModel.AquariumId);
                    if (aquarium != null)
                    {
                        AquariumComboBox.SelectedItem = aquarium;
                    }
                }

                if (_fertilizers != null)
                {
                    var fertilizer = _fertilizers.FirstOrDefault(f => f.Id == ViewModel.FertilizerId);
                    if (fertilizer != null)
                    {
                        FertilizerComboBox.SelectedItem = fertilizer;
                    }
                }

                // Run explicitly once both selections are set, so the concentrations appear even
                // if the view model raises no request of its own for these changes.
                UpdateCalculation();
            }),
            System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Only copies the selection into the view model. With no Aquarium selected, the previous
        /// id and name stay.
        /// </summary>
        private void AquariumComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AquariumComboBox.SelectedItem is Aquarium selectedAquarium)
            {
                ViewModel.AquariumId = selectedAquarium.Id;
                ViewModel.AquariumName = selectedAquarium.Name;
            }
        }

        private void FertilizerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FertilizerComboBox.SelectedItem is Fertilizer selectedFertilizer)
            {
                ViewModel.FertilizerId = selectedFertilizer.Id;
                ViewModel.FertilizerName = selectedFertilizer.Name;
            }
        }

        private async void UpdateCalculation()
        {
            // The number is taken before the input checks, so an early return also outdates any
            // earlier call still awaiting components.
            var calculation = ++_calculationCount;
            // An id of 0 stands for nothing selected, and the amount must be positive.
            if (ViewModel.AquariumId == 0 || ViewModel.FertilizerId == 0 || ViewModel.AmountValue <= 0)
            {
                ViewModel.Concentrations = new ObservableCollection<string>();
                ViewModel.CalculationInfo = "Выберите аквариум, удобрение и укажите количество";
                return;
            }

            // Looked up in the loaded lists to get Volume and Name. Before LoadDataAsync finishes
            // these lists are empty, so the not-found message is shown.
            var selectedAquarium = _aquariums.FirstOrDefault(a => a.Id == ViewModel.AquariumId);
            var selectedFertilizer = _fertilizers.FirstOrDefault(f => f.Id == ViewModel.FertilizerId);

            if (selectedAquarium == null || selectedFertilizer == null)
            {
                ViewModel.Concentrations = new ObservableCollection<string>();
                ViewModel.CalculationInfo = "Ошибка: выбранные объекты не найдены";
                return;
            }

            try
            {
                // Получаем компоненты удобрения
                var components = await _fertilizerUseCases.GetFertilizerComponents(ViewModel.FertilizerId);
                // A newer call started while this one was awaiting, so this result is stale and is
                // dropped. Everything after this line runs without another await.
                if (calculation != _calculationCount) return;

                if (!components.Any())
                {
                    ViewModel.Concentrations = new ObservableCollection<string> { "Состав удобрения не указан", "Добавьте компоненты в справочнике" };
                    ViewModel.CalculationInfo = $"Удобрение: {selectedFertilizer.Name}\nНеобходимо указать состав для расчёта";
                    return;
                }

                // Показываем концентрации для ВСЕХ компонентов
                var concentrations = new ObservableCollection<string>();
                double totalConcentration = 0;

                foreach (var comp in components)
                {
                    // Концентрация = (мг/мл × мл) / литры = мг/л
                    double concentration = (comp.MgPerMl * ViewModel.AmountValue) / selectedAquarium.Volume;
                    totalConcentration += concentration;

                    // Форматируем вывод так, чтобы были видны все значимые цифры
                    string formattedConcentration;
                    // More decimals are shown as the value shrinks: 0.1 prints as 0.10 (F2), 0.05
                    // as 0.050 (F3) and 0.005 as 0.0050 (F4). Interpolation uses the current
                    // culture, so the separator may be a comma.
                    if (concentration < 0.01)
                    {
                        formattedConcentration = $"{concentration:F4}";
                    }
                    else if (concentration < 0.1)
                    {
                        formattedConcentration = $"{concentration:F3}";
                    }
                    else
                    {
                        formattedConcentration = $"{concentration:F2}";
                    }

                    // Each line names the element and its symbol, taken from the component's
                    // Element.
                    concentrations.Add($"{comp.Element.Name} ({comp.Element.Symbol}): {formattedConcentration} мг/л");
                }

                // Assigned as a new collection rather than filled in place, so the view sees one
                // change per calculation.
                ViewModel.Concentrations = concentrations;
                ViewModel.CalculationInfo = $"Расчёт для аквариума {selectedAquarium.Name} ({selectedAquarium.Volume}л)";
            }
            catch (Exception ex)
            {
                // Failures while loading components end up here and are shown in place of the
                // concentrations; the window stays open.
                ViewModel.Concentrations = new ObservableCollection<string> { $"Ошибка расчёта: {ex.Message}" };
                ViewModel.CalculationInfo = "Произошла ошибка при расчёте концентраций";
            }
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // The same three checks as UpdateCalculation, so nothing is saved without an aquarium,
            // a fertilizer and a positive amount.
            if (ViewModel.AquariumId == 0 || ViewModel.FertilizerId == 0 || ViewModel.AmountValue <= 0)
            {
                MessageBox.Show("Заполните все поля", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Both branches build the same Fertilization; only the update carries the record's
                // Id.
                if (ViewModel.EditRecordId.HasValue)
                {
                    // Обновление существующей записи
                    var fertilization = new Fertilization
                    {
                        Id = ViewModel.EditRecordId.Value,
                        AquariumId = ViewModel.AquariumId,
                        FertilizerId = ViewModel.FertilizerId,
                        Amount = ViewModel.AmountValue,
                        Note = ViewModel.Note
                    };

                    await _maintenanceUseCases.UpdateFertilizationAsync(fertilization);
                    MessageBox.Show("Запись удобрения обновлена успешно!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Создание новой записи
                    var fertilization = new Fertilization
                    {
                        AquariumId = ViewModel.AquariumId,
                        FertilizerId = ViewModel.FertilizerId,
                        Amount = ViewModel.AmountValue,
                        Note = ViewModel.Note
                    };

                    await _maintenanceUseCases.AddFertilizationAsync(fertilization);
                    MessageBox.Show("Удобрение внесено успешно!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Reached only after the save succeeds. On an exception the dialog stays open with
                // the message, so the user can try again.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing with false tells the opener that nothing was saved.
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Отписываемся от ViewModel события
            if (ViewModel != null)
            {
                // A view model passed in through SetEditData can outlive the window. Without
                // detaching, it would keep calling UpdateCalculation on the closed window.
                ViewModel.RequestCalculationUpdate -= OnRequestCalculationUpdate;
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Implements INotifyPropertyChanged for the window itself; in this window only the
        /// ViewModel setter raises it.
        /// </summary>
        public new event PropertyChangedEventHandler? PropertyChanged;

        protected virtual new void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void AmountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input that comes from anything other than a TextBox is ignored.
            if (sender is not TextBox textBox) return;

            // Разрешаем цифры и только одну точку/запятую
            bool isValid = char.IsDigit(e.Text, 0) ||
                          e.Text == "." ||
                          e.Text == "," ||
                          e.Text == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            // Any other text, such as letters or a minus sign, is blocked, so a negative amount
            // cannot be typed.
            e.Handled = !isValid;

            // Если пытаемся ввести точку или запятую, гарантируем, что она будет в правильном формате
            if (!e.Handled)
            {
                // A typed '.' or ',' is replaced by the current culture's decimal separator at the
                // caret, for example ',' under ru-RU, so both keys give the same text. Assigning
                // Text updates the bound Amount at once. Assigning Text puts the caret at the start,
                // so it is put back after the separator.
                if (e.Text == "." || e.Text == ",")
                {
                    // Предотвращаем стандартный ввод и вставляем правильный разделитель
                    e.Handled = true;
                    var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                    var caretIndex = textBox.CaretIndex;
                    textBox.Text = textBox.Text.Insert(caretIndex, separator);
                    textBox.CaretIndex = caretIndex + separator.Length;
                }
            }
        }

        private void AmountTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
