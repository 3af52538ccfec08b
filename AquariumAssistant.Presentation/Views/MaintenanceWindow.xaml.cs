/*
 * A dialog that records maintenance for an aquarium: either a water change with a percentage and a
 * reason, or a CO2 generation run with an acid concentration. The constructor fills a fresh view
 * model from the given aquarium and starts loading the aquarium list without awaiting it.
 * SetEditData instead installs a view model for an existing record. Changing the selected aquarium
 * can reset the water-change percentage to that aquarium's default. Saving reads the aquarium from
 * the ComboBox, folds the extra fields into the note text, and adds or updates the record through
 * the maintenance use cases.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumAssistant.Presentation.Views
{
    public partial class MaintenanceWindow : Window, INotifyPropertyChanged
    {
        private readonly MaintenanceUseCases _maintenanceUseCases;
        private readonly AquariumUseCases _aquariumUseCases;

        private ObservableCollection<Aquarium> _aquariums = new ObservableCollection<Aquarium>();

        private MaintenanceViewModel _viewModel = new MaintenanceViewModel();
        /// <summary>
        /// There is no view-model event to move here, so the setter only swaps the instance and
        /// notifies bindings.
        /// </summary>
        public MaintenanceViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                _viewModel = value;
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        public MaintenanceWindow(
            MaintenanceUseCases maintenanceUseCases,
            AquariumUseCases aquariumUseCases,
            Aquarium selectedAquarium)
        {
            _maintenanceUseCases = maintenanceUseCases;
            _aquariumUseCases = aquariumUseCases;

            InitializeComponent();
            DataContext = this;

            // The defaults come from the passed aquarium right away, before the list load
            // finishes. selectedAquarium is dereferenced here, so it must not be null.
            ViewModel.AquariumId = selectedAquarium.Id;
            ViewModel.AquariumName = selectedAquarium.Name;
            // New records start as the "Подмена" type.
            ViewModel.LogType = "Подмена"; // По умолчанию
            ViewModel.WaterChangePercent = selectedAquarium.DefaultWaterChangePercent;

            // Загружаем список аквариумов
            LoadDataAsync(selectedAquarium);
        }

        /// <summary>
        /// It is async void so the constructor can start it without waiting. Every exception is
        /// caught here because no caller could observe it.
        /// </summary>
        private async void LoadDataAsync(Aquarium selectedAquarium)
        {
            try
            {
                // Загружаем аквариумы
                var aquariumsList = await _aquariumUseCases.GetAllAquariums();
                _aquariums = new ObservableCollection<Aquarium>(aquariumsList);
                AquariumComboBox.ItemsSource = _aquariums;

                // Выбираем текущий аквариум
                var foundAq = _aquariums.FirstOrDefault(a => a.Id == selectedAquarium.Id);
                if (foundAq != null)
                {
                    AquariumComboBox.SelectedItem = foundAq;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки данных: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void SetEditData(MaintenanceViewModel viewModel, int recordId)
        {
            ViewModel = viewModel;
            ViewModel.EditRecordId = recordId;

            // Разбираем примечание для подмены воды
            if (ViewModel.LogType == "Подмена")
            {
                // Only the "Подмена" and "CO2" types have their note passed to a parse method;
                // notes of other types stay as loaded.
                ViewModel.ParseNoteForWaterChange();
            }
            else if (ViewModel.LogType == "CO2")
            {
                ViewModel.ParseNoteForCO2();
            }

            // Устанавливаем выбранный аквариум в ComboBox
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_aquariums != null)
                {
                    var aquarium = _aquariums.FirstOrDefault(a => a.Id == ViewModel.AquariumId);
                    if (aquarium != null)
                    {
                        AquariumComboBox.SelectedItem = aquarium;
                    }
                }
            }),
            System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The aquarium comes from the ComboBox rather than ViewModel.AquariumId, so an empty
            // or unloaded list blocks saving.
            if (AquariumComboBox.SelectedItem is not Aquarium selectedAquarium)
            {
                MessageBox.Show("Выберите аквариум", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (ViewModel.IsWaterChangeSelected)
                {
                    // Добавляем цель подмены воды в примечание
                    string reasonText = ViewModel.Reason == "" ? ViewModel.Note : "Цель: " + ViewModel.Reason + ". " + ViewModel.Note;

                    // EditRecordId decides between update and add; the Id is carried only on
                    // update.
                    if (ViewModel.EditRecordId.HasValue)
                    {
                        // Обновление существующей записи
                        await _maintenanceUseCases.UpdateWaterChangeAsync(
                            new WaterChange
                            {
                                Id = ViewModel.EditRecordId.Value,
                                AquariumId = selectedAquarium.Id,
                                WaterChangePercent = ViewModel.WaterChangePercent,
                                Note = reasonText
                            });
                        MessageBox.Show("Запись обслуживания обновлена успешно!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // Создание новой записи
                        await _maintenanceUseCases.AddWaterChangeAsync(
                            new WaterChange
                            {
                                AquariumId = selectedAquarium.Id,
                                WaterChangePercent = ViewModel.WaterChangePercent,
                                Note = reasonText
                            });
                        MessageBox.Show("Запись обслуживания сохранена!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else if (ViewModel.IsCO2Selected)
                {
                    // Example: 20 with note "x" gives "Концентрация кислоты: 20%. x". The prefix
                    // is always added, even when the note is empty.
                    string noteText = $"Концентрация кислоты: {ViewModel.CO2AcidPercent}%. {ViewModel.Note}";

                    if (ViewModel.EditRecordId.HasValue)
                    {
                        // Обновление существующей записи
                        await _maintenanceUseCases.UpdateCo2GenerationAsync(
                            new Co2Generation
                            {
                                Id = ViewModel.EditRecordId.Value,
                                AquariumId = selectedAquarium.Id,
                                CO2Action = "Запуск",
                                Note = noteText
                            });
                        MessageBox.Show("Запись обслуживания обновлена успешно!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // Создание новой записи
                        await _maintenanceUseCases.AddCo2GenerationAsync(
                            new Co2Generation
                            {
                                AquariumId = selectedAquarium.Id,
                                CO2Action = "Запуск",
                                Note = noteText
                            });
                        MessageBox.Show("Запись обслуживания сохранена!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }

                // Reached only after a successful save; on an exception the dialog stays open with
                // the message.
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
            DialogResult = false;
            Close();
        }

        private void AquariumComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // При смене аквариума обновляем дефолтный процент подмены
            if (AquariumComboBox.SelectedItem is Aquarium selectedAquarium)
            {
                // Обновляем только если это новая запись (у существующей может быть другое значение)
                if (!ViewModel.EditRecordId.HasValue || (ViewModel.EditRecordId.HasValue && !ViewModel.WaterChangePercent.HasValue))
                {
                    // Example: switching a new record to an aquarium whose default is 30 sets
                    // WaterChangePercent to 30.
                    ViewModel.WaterChangePercent = selectedAquarium.DefaultWaterChangePercent;
                }
            }
        }

        public new event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// In this window it is raised only by the ViewModel setter.
        /// </summary>
        protected virtual new void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
