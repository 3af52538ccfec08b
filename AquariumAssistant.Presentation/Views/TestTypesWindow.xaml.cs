/*
 * Lets the user view, add, edit and delete water test types in a WPF window. On construction it
 * loads elements and test types through the use cases, fills the list and binds the window to
 * itself. Picking a row in the list makes that row the item the edit fields work on. Save, add and
 * delete all act on that selected item and on the `_testTypes` collection that feeds the list, so
 * adds and removes appear in the list at once.
 */
using System.Windows;
using System.Windows.Controls;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Infrastructure.Interfaces;
using AquariumAssistant.Presentation.ViewModels;
using System.Globalization;
using AquariumAssistant.Domain.Entities;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq;

namespace AquariumAssistant.Presentation.Views
{
    public partial class TestTypesWindow : INotifyPropertyChanged
    {
        private readonly WaterTestUseCases _waterTestUseCases;
        private readonly IDatabaseManager _databaseManager;
        private readonly ElementUseCases _elementUseCases;

        /// <summary>
        /// Not exposed as a property: the list control gets this instance directly as its
        /// ItemsSource, so replacing the field after load would not update the list.
        /// </summary>
        private ObservableCollection<TestTypesViewModel> _testTypes = [];
        private ObservableCollection<ElementDisplayViewModel> _elementList = [];

        /// <summary>
        /// Every set raises PropertyChanged, even when the same instance is assigned again, so
        /// bound edit fields re-read the item.
        /// </summary>
        public TestTypesViewModel SelectedTestType
        {
            get;
            set
            {
                field = value;
                OnPropertyChanged(nameof(SelectedTestType));
            }
        } = new TestTypesViewModel();

        public ObservableCollection<ElementDisplayViewModel> ElementList
        {
            get => _elementList;
            set
            {
                _elementList = value;
                OnPropertyChanged(nameof(ElementList));
            }
        }

        public TestTypesWindow(WaterTestUseCases waterTestUseCases, IDatabaseManager databaseManager, ElementUseCases elementUseCases)
        {
            _waterTestUseCases = waterTestUseCases;
            _databaseManager = databaseManager;
            _elementUseCases = elementUseCases;
            // Assigned before InitializeComponent, while nothing is subscribed yet, so the
            // bindings start from an empty item rather than null.
            SelectedTestType = new TestTypesViewModel();

            InitializeComponent();
            // Not awaited: the constructor returns before data arrives, and load failures are only
            // reported through the message box inside the method.
            LoadTestTypesAsync();
        }

        private async void LoadTestTypesAsync()
        {
            try
            {
                // With no database the method returns before DataContext is set, so the window's
                // bindings have no source and both lists stay empty.
                if (!_databaseManager.IsDatabaseAvailable)
                    return;

                var elements = await _elementUseCases.GetAllAsync();
                ElementList = new ObservableCollection<ElementDisplayViewModel>(
                    elements.Select(e => new ElementDisplayViewModel 
                    { 
                        Id = e.Id,
                        Symbol = e.Symbol,
                        Name = e.Name 
                    }));
                
                // A placeholder with Id 0 at the top stands for "no element"; Save turns ElementId
                // 0 into null, so a test type without an element round-trips through this entry.
                ElementList.Insert(0, new ElementDisplayViewModel 
                { 
                    Id = 0,
                    Name = "Не выбран",
                    Symbol = ""
                });

                var testTypes = await _waterTestUseCases.GetAllTestTypesAsync();
                _testTypes = new ObservableCollection<TestTypesViewModel>(
                    testTypes.Select(t => new TestTypesViewModel
                    {
                        Id = t.Id,
                        Parameter = t.Parameter,
                        Unit = t.Unit,
                        RecommendedMin = t.RecommendedMin,
                        RecommendedMax = t.RecommendedMax,
                        ElementId = t.ElementId,
                        Element = t.Element != null ? new ElementDisplayViewModel
                        {
                            Id = t.Element.Id,
                            Symbol = t.Element.Symbol,
                            Name = t.Element.Name
                        } : null
                    }));

                TestTypesListView.ItemsSource = _testTypes;
                
                if(_testTypes.Any())
                {
                    // Setting the index raises SelectionChanged, which is what sets
                    // SelectedTestType to the first row.
                    TestTypesListView.SelectedIndex = 0;
                }

                // Set last, so bindings only see the window once both lists are filled.
                DataContext = this;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки тестов: {ex.Message}",
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TestTypesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives a null item, which fails the pattern, so SelectedTestType
            // keeps the last picked row.
            if (TestTypesListView.SelectedItem is TestTypesViewModel selectedTest)
            {
                SelectedTestType = selectedTest;
            }
        }

        /// <summary>
        /// The new row has Id 0 and exists only in memory until Save inserts it; its default name
        /// is the same text Save rejects, so the user must rename it first.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var newTestType = new TestTypesViewModel
            {
                Parameter = "Новый параметр",
                Unit = "мг/л",
                ElementId = 0
            };

            _testTypes.Add(newTestType);
            TestTypesListView.SelectedItem = newTestType;
            ParameterTextBox.Focus();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Rejects a missing item, a blank name, or the untouched default name from
            // AddButton_Click.
            if (SelectedTestType == null || string.IsNullOrWhiteSpace(SelectedTestType.Parameter) || SelectedTestType.Parameter == "Новый параметр")
            {
                MessageBox.Show("Введите корректное название теста!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // Bounds come from the text boxes, not the bound item. A comma becomes a dot and
                // is parsed with the invariant culture, so "6,5" gives 6.5. An empty box clears
                // the bound. Each value is written to the item as soon as it parses, so a rejected
                // maximum leaves a new minimum already on the item, unsaved.
                if (!string.IsNullOrEmpty(MinValueTextBox.Text))
                {
                    if (double.TryParse(MinValueTextBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var minVal))
                        SelectedTestType.RecommendedMin = minVal;
                    else
                    {
                        MessageBox.Show("Введите корректное числовое значение для минимума", "Ошибка", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                    SelectedTestType.RecommendedMin = null;

                if (!string.IsNullOrEmpty(MaxValueTextBox.Text))
                {
                    if (double.TryParse(MaxValueTextBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var maxVal))
                        SelectedTestType.RecommendedMax = maxVal;
                    else
                    {
                        MessageBox.Show("Введите корректное числовое значение для максимума", "Ошибка", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                    SelectedTestType.RecommendedMax = null;

                // Looked up before saving so the display element can be attached to the item
                // afterwards. A missing match gives null.
                var selectedElement = ElementList.FirstOrDefault(s => s.Id == SelectedTestType.ElementId);

                var testType = new TestType
                {
                    Id = SelectedTestType.Id,
                    Parameter = SelectedTestType.Parameter,
                    Unit = SelectedTestType.Unit,
                    ElementId = SelectedTestType.ElementId == 0 ? null : SelectedTestType.ElementId,
                    RecommendedMin = SelectedTestType.RecommendedMin,
                    RecommendedMax = SelectedTestType.RecommendedMax
                };

                // Id 0 marks an item not yet stored. After inserting, the new Id is found by
                // reloading all test types and taking the first with the same Parameter. If
                // several share that name, the first one's Id is used. If none matches, First
                // throws and the catch below reports it.
                if (testType.Id == 0)
                {
                    await _waterTestUseCases.AddTestTypeAsync(testType);
                    var newTest = (await _waterTestUseCases.GetAllTestTypesAsync())
                        .First(t => t.Parameter == SelectedTestType.Parameter);
                    SelectedTestType.Id = newTest.Id;
                }
                else
                    await _waterTestUseCases.UpdateTestTypeAsync(testType);

                // The "no element" placeholder (Id 0) and a failed lookup both leave Element null.
                SelectedTestType.Element = selectedElement?.Id == 0 ? null : selectedElement;
                // Element changed on the same instance, so change is raised by hand to refresh
                // bindings that read through SelectedTestType.
                OnPropertyChanged(nameof(SelectedTestType));
                MessageBox.Show("Данные сохранены успешно!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Items with Id 0 were never stored, so nothing is deleted and they stay in the list.
            if (SelectedTestType == null || SelectedTestType.Id == 0) return;

            if (MessageBox.Show("Вы уверены, что хотите удалить этот тест?", "Подтверждение удаления",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    await _waterTestUseCases.DeleteTestTypeAsync(SelectedTestType.Id);
                    // Removed from the list only after the database delete succeeds, so a failed
                    // delete leaves the row visible.
                    _testTypes.Remove(SelectedTestType);
                    // Reselecting index 0 goes through SelectionChanged. An empty list gets a
                    // fresh blank item, so the edit fields never bind to the removed one.
                    if (_testTypes.Any())
                        TestTypesListView.SelectedIndex = 0;
                    else
                        SelectedTestType = new TestTypesViewModel();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при удалении: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult is valid only for a window opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// Otherwise it stores the value and raises change for the calling property.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
