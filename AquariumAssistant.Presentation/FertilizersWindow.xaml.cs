/*
 * A WPF window for listing, creating, editing and deleting fertilizers and their element
 * components. The window is its own DataContext and raises PropertyChanged for AvailableElements
 * and SelectedFertilizer so that bindings follow them. The constructor starts a load that is not
 * awaited: it fetches elements first, then maps fertilizers into view models that fill Fertilizers
 * and the list box. Picking a list item sets SelectedFertilizer, which Save and Delete act on.
 * Save maps that view model back to a domain Fertilizer, adds or updates it depending on whether
 * Id is 0, then reloads the list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumAssistant.Presentation;

public partial class FertilizersWindow : Window, INotifyPropertyChanged
{
    private readonly FertilizerUseCases _fertilizerUseCases;
    private readonly ElementUseCases _elementUseCases;
    private FertilizerViewModel? _selectedFertilizer;
    /// <summary>
    /// Starts as an empty collection so bindings have something to show before the load finishes.
    /// </summary>
    private ObservableCollection<Element> _availableElements = [];

    public FertilizersWindow(FertilizerUseCases fertilizerUseCases, ElementUseCases elementUseCases)
    {
        _fertilizerUseCases = fertilizerUseCases;
        _elementUseCases = elementUseCases;
        InitializeComponent();
        DataContext = this;
        // The task is discarded rather than awaited so the constructor returns at once.
        // LoadDataAsync catches its own errors and shows them, so none are lost with the task.
        _ = LoadDataAsync();
    }

    public ObservableCollection<Element> AvailableElements
    {
        get => _availableElements;
        set
        {
            // The check compares references, so assigning the same collection again raises no
            // notification.
            if (_availableElements != value)
            {
                _availableElements = value;
                OnPropertyChanged();
            }
        }
    }

    public FertilizerViewModel? SelectedFertilizer
    {
        get => _selectedFertilizer;
        set
        {
            if (_selectedFertilizer != value)
            {
                _selectedFertilizer = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Reloads clear and refill this one instance in place. Replacing it through the setter would
    /// raise no PropertyChanged.
    /// </summary>
    public ObservableCollection<FertilizerViewModel> Fertilizers { get; set; } = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    private async Task LoadDataAsync()
    {
        try
        {
            // If fetching elements fails, LoadFertilizersAsync is never reached, and a single
            // message reports the failure.
            var elements = await _elementUseCases.GetAllAsync();
            AvailableElements = new ObservableCollection<Element>(elements);
            await LoadFertilizersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка при загрузке данных:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadFertilizersAsync()
    {
        try
        {
            var fertilizers = await _fertilizerUseCases.GetAllFertilizers();
            // The list is cleared only after the fetch returns, so a failed fetch leaves the
            // previous items in place.
            Fertilizers.Clear();

            foreach (var fertilizer in fertilizers)
            {
                var vm = new FertilizerViewModel
                {
                    Id = fertilizer.Id,
                    Name = fertilizer.Name,
                    Description = fertilizer.Description,
                    Components = []
                };

                // Each component keeps the stored Element object itself as SelectedElement.
                foreach (var component in fertilizer.Components)
                {
                    vm.Components.Add(new FertilizerComponentViewModel
                    {
                        Id = component.Id,
                        SelectedElement = component.Element,
                        MgPerMl = component.MgPerMl
                    });
                }

                Fertilizers.Add(vm);
            }

            FertilizersListBox.ItemsSource = Fertilizers;
            if (Fertilizers.Count > 0)
            {
                // The list selects the fertilizer shown before the reload, else the first one, and
                // SelectionChanged makes it SelectedFertilizer, so the panel and Save or Delete
                // act on the same record.
                FertilizersListBox.SelectedItem = Fertilizers.FirstOrDefault(f => f.Id == _selectedFertilizer?.Id) ?? Fertilizers.First();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка при загрузке удобрений:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void FertilizersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives null, which fails this pattern, so SelectedFertilizer keeps
        // its previous value.
        if (FertilizersListBox.SelectedItem is FertilizerViewModel selected)
        {
            SelectedFertilizer = selected;
        }
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Id is left unset, and Save treats an Id of 0 as not yet stored. The item exists only in
        // this window until it is saved.
        var newFertilizer = new FertilizerViewModel 
        { 
            Name = "Новое удобрение", 
            Description = "", 
            Components = [] 
        };
        Fertilizers.Add(newFertilizer);
        FertilizersListBox.SelectedItem = newFertilizer;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The placeholder name counts as invalid, so a new item must be renamed before it can be
        // saved.
        if (SelectedFertilizer == null || string.IsNullOrWhiteSpace(SelectedFertilizer.Name) || 
            SelectedFertilizer.Name == "Новое удобрение")
        {
            MessageBox.Show("Введите корректное название удобрения!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // For a fertilizer that has not been stored yet, each component's FertilizerId is
            // copied as 0.
            var fertilizerToSave = new Domain.Models.Fertilizer
            {
                Id = SelectedFertilizer.Id,
                Name = SelectedFertilizer.Name,
                Description = SelectedFertilizer.Description,
                Components = SelectedFertilizer.Components.Select(c => new FertilizerComponent
                {
                    Id = c.Id,
                    FertilizerId = SelectedFertilizer.Id,
                    ElementId = c.SelectedElement!.Id,
                    MgPerMl = c.MgPerMl
                }).ToList()
            };

            // For example, if AddFertilizer returns 7, the view model's Id becomes 7. The reload
            // then reselects the item with Id 7 through the match in LoadFertilizersAsync.
            if (fertilizerToSave.Id == 0)
            {
                var newId = await _fertilizerUseCases.AddFertilizer(fertilizerToSave);
                SelectedFertilizer.Id = newId;
            }
            else
            {
                await _fertilizerUseCases.UpdateFertilizer(fertilizerToSave);
            }

            MessageBox.Show("Данные сохранены успешно!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            // The reload rebuilds every view model from storage, so unsaved edits and unsaved new
            // items elsewhere in the list are dropped.
            await LoadFertilizersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка при сохранении:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Items with Id 0 were never stored, so there is nothing to delete and the method returns
        // without asking.
        if (SelectedFertilizer == null || SelectedFertilizer.Id == 0)
            return;

        if (MessageBox.Show("Вы уверены, что хотите удалить это удобрение?", "Подтверждение удаления",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            try
            {
                await _fertilizerUseCases.DeleteFertilizer(SelectedFertilizer.Id);
                // The item leaves the list only after the stored delete succeeds, and is no longer
                // the one that Save or Delete act on.
                Fertilizers.Remove(SelectedFertilizer);
                // Removing the item clears the list selection, but the SelectionChanged handler
                // ignores null. Without this explicit reset, the deleted item would stay selected.
                SelectedFertilizer = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при удалении:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// CallerMemberName fills in the name of the calling property setter when no argument is given.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
