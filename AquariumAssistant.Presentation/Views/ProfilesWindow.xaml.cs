/*
 * Code-behind for a WPF window that edits profiles, each holding a list of elements with amounts,
 * and acts as its own binding source. On load it fetches all profiles and elements through the
 * use-case services and selects the first profile. Selecting a profile sets SelectedProfile, which
 * reloads that profile's elements from storage. Elements are added, edited and removed only in the
 * in-memory ProfileElements collection of the selected view model. They reach storage when the
 * profile is saved, and each save reloads the whole window. The shared edit state
 * (_editingProfileElement, SelectedElementId, Amount, IsEditingElement) is set by
 * StartEditingElement and cleared by CancelElementEdit.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumAssistant.Presentation.Views;

public partial class ProfilesWindow : Window, INotifyPropertyChanged
{
    private readonly ProfileUseCases _profileUseCases;
    private readonly ElementUseCases _elementUseCases;

    /// <summary>
    /// Backs the profile list. It is handed to ProfilesListView.ItemsSource directly rather than
    /// exposed as a bound property, and it is replaced on every reload.
    /// </summary>
    private ObservableCollection<ProfileViewModel> _profiles = new();
    private ProfileViewModel _selectedProfile = new();
    private ObservableCollection<ElementDisplayViewModel> _elementList = new();
    private ObservableCollection<ProfileElementViewModel> _profileElements = new();
    /// <summary>
    /// Element chosen in the element combo box. Null or 0 means nothing is chosen, and the add
    /// handler rejects both.
    /// </summary>
    private int? _selectedElementId;
    private double _amount;
    private bool _isEditingElement;
    /// <summary>
    /// The row currently being edited, held by reference so the duplicate check in
    /// UpdateElementButton_Click can skip it. It is null whenever IsEditingElement is false.
    /// </summary>
    private ProfileElementViewModel? _editingProfileElement;

    public ProfileViewModel SelectedProfile
    {
        get => _selectedProfile;
        // Every assignment reloads the profile's elements, even if the same profile is assigned
        // again.
        set
        {
            _selectedProfile = value;
            OnPropertyChanged();
            LoadProfileElements();
        }
    }

    public ObservableCollection<ElementDisplayViewModel> ElementList
    {
        get => _elementList;
        set { _elementList = value; OnPropertyChanged(); }
    }

    public ObservableCollection<ProfileElementViewModel> ProfileElements
    {
        get => _profileElements;
        set { _profileElements = value; OnPropertyChanged(); }
    }

    public int? SelectedElementId
    {
        get => _selectedElementId;
        set { _selectedElementId = value; OnPropertyChanged(); }
    }

    public double Amount
    {
        get => _amount;
        set { _amount = value; OnPropertyChanged(); }
    }

    public bool IsEditingElement
    {
        get => _isEditingElement;
        // The setter also raises IsNotEditingElement, because that property has no field of its
        // own and bindings to it would otherwise go stale.
        set
        {
            _isEditingElement = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsNotEditingElement));
        }
    }

    public bool IsNotEditingElement => !IsEditingElement;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public ProfilesWindow(ProfileUseCases profileUseCases, ElementUseCases elementUseCases)
    {
        _profileUseCases = profileUseCases;
        _elementUseCases = elementUseCases;
        // InitializeComponent runs first, so the named controls exist before any handler touches
        // them. Setting DataContext to the window lets the XAML bind to the properties above.
        InitializeComponent();
        DataContext = this;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            // Загрузка профилей
            var profiles = await _profileUseCases.GetAllAsync();
            // A null description becomes an empty string so the description text box never binds
            // to null.
            _profiles = new ObservableCollection<ProfileViewModel>(
                profiles.Select(p => new ProfileViewModel
                {
                    Id = p.Id,
                    Name = p.Name,
                    Description = p.Description ?? ""
                }));
            ProfilesListView.ItemsSource = _profiles;

            // Загрузка элементов
            var elements = await _elementUseCases.GetAllAsync();
            // The list is assigned through the property, so the combo box is notified of the new
            // collection.
            ElementList = new ObservableCollection<ElementDisplayViewModel>(
                elements.Select(e => new ElementDisplayViewModel
                {
                    Id = e.Id,
                    Symbol = e.Symbol,
                    Name = e.Name
                }));

            if (_profiles.Any())
            {
                // Selecting index 0 raises ProfilesListView_SelectionChanged, which sets
                // SelectedProfile and starts loading that profile's elements.
                ProfilesListView.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка загрузки данных: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void LoadProfileElements()
    {
        // A profile with Id 0 has not been saved yet, so there is nothing to fetch and its local
        // list is just emptied.
        if (SelectedProfile == null || SelectedProfile.Id == 0)
        {
            SelectedProfile.ProfileElements.Clear();
            return;
        }

        try
        {
            // The profile whose elements are fetched, kept in case another one is selected while
            // the call awaits.
            var selectedProfile = SelectedProfile;
            var profile = await _profileUseCases.GetByIdAsync(selectedProfile.Id);
            if (profile?.ProfileElements != null)
            {
                // The collection is replaced as a whole on the captured profile, not on
                // SelectedProfile. Any unsaved local additions to that profile are discarded.
                selectedProfile.ProfileElements = new ObservableCollection<ProfileElementViewModel>(
                    profile.ProfileElements.Select(pe => new ProfileElementViewModel
                    {
                        Id = pe.Id,
                        ProfileId = pe.ProfileId,
                        ElementId = pe.ElementId,
                        Element = pe.Element != null ? new ElementDisplayViewModel
                        {
                            Id = pe.Element.Id,
                            Symbol = pe.Element.Symbol,
                            Name = pe.Element.Name
                        } : null,
                        Amount = pe.Amount
                    }));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка загрузки элементов профиля: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ProfilesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProfilesListView.SelectedItem is ProfileViewModel selectedProfile)
        {
            SelectedProfile = selectedProfile;
            // Switching profiles drops any element edit in progress, so the edited row cannot
            // belong to a profile that is no longer shown.
            CancelElementEdit();
        }
    }

    private void AmountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var textBox = sender as TextBox;

        // Only digits and the two decimal separators get through. Any other typed text is
        // swallowed by marking the event handled.
        if (!char.IsDigit(e.Text, 0) && e.Text != "." && e.Text != ",")
        {
            e.Handled = true;
            return;
        }

        if (e.Text == "." || e.Text == ",")
        {
            // At most one separator is allowed. For example, with "1.5" in the box, a typed "," is
            // rejected.
            if (textBox.Text.Contains('.') || textBox.Text.Contains(','))
            {
                e.Handled = true;
                return;
            }
        }

        // A comma is stored as a dot. The comma input is suppressed and a dot is inserted at the
        // caret. For example, text "12" with the caret at 2 becomes "12." with the caret at 3.
        if (e.Text == ",")
        {
            e.Handled = true;
            var caretPosition = textBox.SelectionStart;
            textBox.Text = textBox.Text.Insert(caretPosition, ".");
            textBox.CaretIndex = caretPosition + 1;
        }
    }

    private void AmountTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Принудительно обновляем свойство
            AmountTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

            if (IsEditingElement)
            {
                UpdateElementButton_Click(sender, e);
            }
            else
            {
                AddElementButton_Click(sender, e);
            }
            e.Handled = true;
        }
    }

    private void AddProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Id is not set, so the profile stays unsaved until SaveProfileButton_Click. While its Id
        // is 0, the delete handler ignores it.
        var newProfile = new ProfileViewModel
        {
            Name = "Новый профиль",
            Description = ""
        };

        _profiles.Add(newProfile);
        // This assignment raises SelectionChanged, which makes the new profile the SelectedProfile
        // and clears any element edit.
        ProfilesListView.SelectedItem = newProfile;

        // Фокус на название
        ProfileNameTextBox.Focus();
    }

    private async void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProfile == null) return;

        if (string.IsNullOrWhiteSpace(SelectedProfile.Name))
        {
            MessageBox.Show("Введите название профиля!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            ProfileNameTextBox.Focus();
            return;
        }

        try
        {
            // The entity carries the trimmed name and description, plus every element row
            // currently in memory. This is how additions, edits and removals reach storage.
            var profile = new AquariumAssistant.Domain.Entities.Profile
            {
                Id = SelectedProfile.Id,
                Name = SelectedProfile.Name.Trim(),
                Description = SelectedProfile.Description?.Trim(),
                ProfileElements = SelectedProfile.ProfileElements.Select(pe => new AquariumAssistant.Domain.Entities.ProfileElement
                {
                    Id = pe.Id,
                    ProfileId = pe.ProfileId,
                    ElementId = pe.ElementId,
                    Amount = pe.Amount
                }).ToList()
            };

            // Id 0 selects insert; any other Id selects update. The id returned by AddAsync is
            // written back so the view model is no longer treated as new.
            if (SelectedProfile.Id == 0)
            {
                // Новый профиль
                var newId = await _profileUseCases.AddAsync(profile);
                SelectedProfile.Id = newId;
                MessageBox.Show("Профиль успешно добавлен", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Обновление существующего
                await _profileUseCases.UpdateAsync(profile);
                MessageBox.Show("Профиль успешно обновлен", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // The full reload rebuilds every view model and selects the first profile again. The
            // saved profile is therefore re-read from storage rather than kept as edited.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при сохранении профиля: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Unsaved profiles (Id 0) are not deleted here and stay in the list until the next reload.
        if (SelectedProfile == null || SelectedProfile.Id == 0) return;

        var result = MessageBox.Show(
            $"Вы уверены, что хотите удалить профиль '{SelectedProfile.Name}'?",
            "Подтверждение удаления",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                await _profileUseCases.DeleteAsync(SelectedProfile.Id);
                _profiles.Remove(SelectedProfile);
                if (_profiles.Any())
                {
                    ProfilesListView.SelectedIndex = 0;
                }
                else
                {
                    // When no profiles remain, a blank view model takes the place of the removed
                    // one, so SelectedProfile keeps pointing at an object.
                    SelectedProfile = new ProfileViewModel();
                }
                MessageBox.Show("Профиль удален", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка удаления: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void AddElementButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedElementId == null || SelectedElementId == 0)
        {
            MessageBox.Show("Выберите элемент", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Amount <= 0)
        {
            MessageBox.Show("Введите положительное количество", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Each element may appear only once per profile, matched by ElementId.
        if (SelectedProfile.ProfileElements.Any(pe => pe.ElementId == SelectedElementId.Value))
        {
            MessageBox.Show("Этот элемент уже добавлен в профиль", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The display entry is looked up so the new row can show the element's symbol and name
        // without a round trip to storage.
        var element = ElementList.FirstOrDefault(t => t.Id == SelectedElementId.Value);
        if (element == null)
        {
            MessageBox.Show("Элемент не найден", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var newElement = new ProfileElementViewModel
        {
            ElementId = SelectedElementId!.Value,
            Element = element,
            Amount = Amount,
            ProfileId = SelectedProfile.Id
        };

        SelectedProfile.ProfileElements.Add(newElement);

        // The inputs are reset so the next element starts from an empty selection and a zero
        // amount.
        SelectedElementId = default;
        Amount = 0;

        ElementComboBox.Focus();
    }

    private void UpdateElementButton_Click(object sender, RoutedEventArgs e)
    {
        // This returns silently when no edit is in progress. That happens, for example, when Enter
        // is pressed after the edit has already been cancelled.
        if (SelectedElementId == null || _editingProfileElement == null)
            return;

        if (Amount <= 0)
        {
            MessageBox.Show("Введите положительное количество", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Проверяем, не выбран ли другой элемент, который уже есть в профиле
        if (SelectedProfile.ProfileElements.Any(pe => pe.ElementId == SelectedElementId.Value && pe != _editingProfileElement))
        {
            MessageBox.Show("Этот элемент уже добавлен в профиль", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var element = ElementList.FirstOrDefault(p => p.Id == SelectedElementId.Value);
        if (element == null) return;

        _editingProfileElement.ElementId = SelectedElementId.Value;
        _editingProfileElement.Element = element;
        _editingProfileElement.Amount = Amount;

        // Обновляем коллекцию
        var index = SelectedProfile.ProfileElements.IndexOf(_editingProfileElement);
        if (index >= 0)
        {
            // Assigning the same item back at its index raises a Replace notification on the
            // ObservableCollection, which makes the grid redraw that row.
            SelectedProfile.ProfileElements[index] = _editingProfileElement;
        }

        CancelElementEdit();
    }

    private void CancelEditElementButton_Click(object sender, RoutedEventArgs e)
    {
        CancelElementEdit();
    }

    private void CancelElementEdit()
    {
        // Clears all edit state together, returning the panel to add mode. It is also used after
        // profile switches and deletions.
        _editingProfileElement = null;
        SelectedElementId = default;
        Amount = 0;
        IsEditingElement = false;

        ElementComboBox.Focus();
    }

    private void EditProfileElementButton_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        if (button != null)
        {
            // A button inside a grid row inherits that row's item as its DataContext, which
            // identifies the row to edit.
            var profileElement = button.DataContext as ProfileElementViewModel;
            if (profileElement != null)
            {
                StartEditingElement(profileElement);
            }
        }
    }

    private void StartEditingElement(ProfileElementViewModel profileElement)
    {
        _editingProfileElement = profileElement;
        // The combo box and amount box are loaded with the row's current values. Update then
        // writes them back into the same object.
        SelectedElementId = profileElement.ElementId;
        Amount = profileElement.Amount;
        IsEditingElement = true;

        // Прокрутка к элементу в DataGrid
        ProfileElementsDataGrid.ScrollIntoView(profileElement);
        ProfileElementsDataGrid.SelectedItem = profileElement;
    }

    private void ProfileElementsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProfileElementsDataGrid.SelectedItem is ProfileElementViewModel selectedProfileElement)
        {
            StartEditingElement(selectedProfileElement);
        }
    }

    private void DeleteProfileElementButton_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        if (button != null)
        {
            var profileElement = button.DataContext as ProfileElementViewModel;
            if (profileElement != null)
            {
                // If the row being removed is the one under edit, the edit is cancelled first.
                // Otherwise a later update would modify an object no longer in the collection.
                if (IsEditingElement && _editingProfileElement == profileElement)
                {
                    CancelElementEdit();
                }

                SelectedProfile.ProfileElements.Remove(profileElement);
            }
        }
    }

    private void ProfileElementsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns true to the caller of ShowDialog whether or not anything was saved.
        DialogResult = true;
        Close();
    }
}
