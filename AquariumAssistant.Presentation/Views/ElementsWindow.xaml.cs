/*
 * Lets the user browse, add, edit and delete element records, each holding a name and a symbol,
 * through ElementUseCases. The constructor starts LoadElementsAsync, which builds the list,
 * selects the first entry and only then binds the window to itself. Selecting a row sets
 * SelectedElement, and the form edits that object directly. Save trims both fields, then either
 * adds a new record after checking that its symbol is free or updates an existing one; an Id of 0
 * marks a record not stored yet. Save and Delete keep the entry they work on in a local variable,
 * so a selection change during an await does not redirect the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumAssistant.Presentation.Views
{
    public partial class ElementsWindow : Window, INotifyPropertyChanged
    {
        private readonly ElementUseCases _elementUseCases;
        /// <summary>
        /// LoadElementsAsync replaces this collection, then points the list's ItemsSource at the
        /// new one.
        /// </summary>
        private ObservableCollection<ElementDisplayViewModel> _elements = new ObservableCollection<ElementDisplayViewModel>();
        /// <summary>
        /// Holds an empty entry rather than null until a row is selected.
        /// </summary>
        private ElementDisplayViewModel _selectedElement = new ElementDisplayViewModel();

        public ElementDisplayViewModel SelectedElement
        {
            get => _selectedElement;
            // There is no equality check, so every assignment raises the change, even when the
            // same object is assigned again.
            set
            {
                _selectedElement = value;
                OnPropertyChanged(nameof(SelectedElement));
            }
        }

        public ElementsWindow(ElementUseCases elementUseCases)
        {
            _elementUseCases = elementUseCases;
            InitializeComponent();
            // This call is not awaited; the window opens while the list loads, and load errors are
            // caught inside the method.
            LoadElementsAsync();
        }

        /// <summary>
        /// Because this is async void, errors from GetAllAsync or the mapping are caught here and
        /// shown. This code sets DataContext only at the end of the try block, so a failed load
        /// leaves it unset here.
        /// </summary>
        private async void LoadElementsAsync()
        {
            try
            {
                var elements = await _elementUseCases.GetAllAsync();
                _elements = new ObservableCollection<ElementDisplayViewModel>(
                    elements.Select(e => new ElementDisplayViewModel
                    {
                        Id = e.Id,
                        Symbol = e.Symbol,
                        Name = e.Name
                    }));
                
                ElementsListView.ItemsSource = _elements;
                
                // Выбираем первый элемент
                if (_elements.Any())
                {
                    // Setting the index fires ElementsListView_SelectionChanged, which makes the
                    // first entry SelectedElement.
                    ElementsListView.SelectedIndex = 0;
                }
                
                // The window binds to itself only after the list and the first selection are in
                // place, so the form's first bound values come from that entry.
                this.DataContext = this;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка загрузки элементов: {ex.Message}", 
                    "Ошибка", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        private void ElementsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ElementsListView.SelectedItem is ElementDisplayViewModel selectedElement)
            {
                SelectedElement = selectedElement;
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Id is not set here, and Save treats an Id of 0 as a record to add. Both fields start
            // blank and must be filled before Save accepts the entry.
            var newElement = new ElementDisplayViewModel 
            { 
                Name = "",
                Symbol = ""
            };
            
            _elements.Add(newElement);
            // Selecting the entry fires SelectionChanged, which makes it SelectedElement before
            // the name box takes focus.
            ElementsListView.SelectedItem = newElement;
            
            // Фокус на поле ввода названия
            NameTextBox.Focus();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedElement == null) return;

            // Валидация
            if (string.IsNullOrWhiteSpace(SelectedElement.Name))
            {
                // The name is checked before the symbol, and each failed check moves focus to the
                // box at fault; whitespace-only values count as empty.
                MessageBox.Show("Название элемента не может быть пустым!", 
                    "Ошибка", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
                NameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectedElement.Symbol))
            {
                MessageBox.Show("Символ элемента не может быть пустым!", 
                    "Ошибка", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
                SymbolTextBox.Focus();
                return;
            }

            try
            {
                // Убираем лишние пробелы
                SelectedElement.Name = SelectedElement.Name.Trim();
                SelectedElement.Symbol = SelectedElement.Symbol.Trim();

                // The trimmed values were written back to the view model first, so the form and
                // the stored entity hold the same text, and the checks above ensure neither is
                // empty.
                var elementEntity = new Element
                {
                    Id = SelectedElement.Id,
                    Name = SelectedElement.Name,
                    Symbol = SelectedElement.Symbol
                };

                if (SelectedElement.Id == 0)
                {
                    // The entry being saved, kept in case another one is selected while the calls
                    // below await.
                    var newElement = SelectedElement;
                    // Проверяем, не существует ли уже элемент с таким символом
                    var existingElement = await _elementUseCases.GetBySymbolAsync(elementEntity.Symbol);
                    // A free symbol is required only when adding; an update is sent without this
                    // lookup. On a clash nothing is stored and the entry keeps Id 0.
                    if (existingElement != null)
                    {
                        MessageBox.Show($"Элемент с символом '{elementEntity.Symbol}' уже существует!", 
                            "Ошибка", 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Error);
                        return;
                    }

                    // AddAsync returns the stored Id. It goes into the kept entry, so later saves
                    // of that entry take the update branch.
                    var id = await _elementUseCases.AddAsync(elementEntity);
                    newElement.Id = id;
                    // An entry typed in after the list was emptied is not in it yet.
                    if (!_elements.Contains(newElement)) _elements.Add(newElement);
                    // The change is raised by hand because the setter is not called here, so
                    // bindings through SelectedElement re-read values such as the new Id.
                    OnPropertyChanged(nameof(SelectedElement));
                    MessageBox.Show("Элемент успешно добавлен", 
                        "Успех", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                }
                else
                {
                    await _elementUseCases.UpdateAsync(elementEntity);
                    MessageBox.Show("Элемент успешно обновлен", 
                        "Успех", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении: {ex.Message}", 
                    "Ошибка", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // An entry that was never stored (Id 0) cannot be deleted, and it stays in the list.
            if (SelectedElement == null || SelectedElement.Id == 0) return;

            var result = MessageBox.Show($"Вы уверены, что хотите удалить элемент {SelectedElement.DisplayText}?", 
                "Подтверждение удаления", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The entry being deleted, kept in case another one is selected while the call
                    // awaits.
                    var deletedElement = SelectedElement;
                    await _elementUseCases.DeleteAsync(deletedElement.Id);
                    // The entry is removed from the list only after DeleteAsync returns; if the
                    // call throws, the entry stays.
                    _elements.Remove(deletedElement);
                    
                    if (_elements.Any())
                    {
                        ElementsListView.SelectedIndex = 0;
                    }
                    else
                    {
                        // With the list empty, a blank entry outside the list becomes the target,
                        // so the form clears.
                        SelectedElement = new ElementDisplayViewModel();
                    }
                    
                    MessageBox.Show("Элемент удален", 
                        "Успех", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка удаления: {ex.Message}", 
                        "Ошибка", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Error);
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is valid only for a window opened with ShowDialog; it reports
            // true to that caller.
            DialogResult = true;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
