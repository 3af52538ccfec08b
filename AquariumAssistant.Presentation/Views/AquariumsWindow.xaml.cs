/*
 * Lets the user view, add, edit and delete aquariums in a window that is its own binding source.
 * The constructor binds the window to itself and starts LoadDataAsync, which fills the profile
 * list with a placeholder first and then the aquarium list, and then selects the first tank or
 * makes a blank one. Picking a row sets SelectedAquarium, and the Name, Volume,
 * DefaultWaterChangePercent, Description and ProfileId properties read and write through it, so
 * the form edits that row in place. Save and Delete copy the selected view model into an Aquarium
 * entity and call AquariumUseCases; an Id of 0 marks a tank that is not stored yet.
 */
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
namespace AquariumAssistant.Presentation.Views
{
    public partial class AquariumsWindow : Window, INotifyPropertyChanged
    {
        private readonly AquariumUseCases _aquariumUseCases;
        private readonly ProfileUseCases _profileUseCases;
        
        /// <summary>
        /// LoadDataAsync replaces this collection as a whole, so the list view's ItemsSource is set
        /// in code right after the replacement.
        /// </summary>
        private ObservableCollection<AquariumViewModel> _aquariums = new ObservableCollection<AquariumViewModel>();
        /// <summary>
        /// LoadDataAsync clears and refills this same instance, so anything bound to Profiles keeps
        /// seeing the current items.
        /// </summary>
        public ObservableCollection<ProfileViewModel> Profiles => _profiles;
        private ObservableCollection<ProfileViewModel> _profiles = new ObservableCollection<ProfileViewModel>();
        
        /// <summary>
        /// Starts as an empty view model rather than null, so the proxy properties have a target
        /// before loading finishes.
        /// </summary>
        private AquariumViewModel _selectedAquarium = new AquariumViewModel();
        public AquariumViewModel SelectedAquarium 
        {
            get => _selectedAquarium;
            set
            {
                // Assigning the current item again raises nothing. A new item raises change for
                // SelectedAquarium and for every proxy property below, so form fields bound to
                // Name, Volume and the rest re-read from the new tank.
                if (_selectedAquarium != value)
                {
                    _selectedAquarium = value;
                    OnPropertyChanged(nameof(SelectedAquarium));
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(Volume));
                    OnPropertyChanged(nameof(DefaultWaterChangePercent));
                    OnPropertyChanged(nameof(Description));
                    OnPropertyChanged(nameof(ProfileId));
                }
            }
        }

        /// <summary>
        /// Each proxy reads and writes through SelectedAquarium. When it is null, the getters
        /// return a fallback (empty text, 0, or 30 for the percent) and the setters drop the value
        /// but still raise the change.
        /// </summary>
        public string Name
        {
            get => SelectedAquarium?.Name ?? string.Empty;
            set 
            { 
                if (SelectedAquarium != null) SelectedAquarium.Name = value;
                OnPropertyChanged(nameof(Name)); 
            } 
        }

        public double Volume
        {
            get => SelectedAquarium?.Volume ?? 0;
            set 
            { 
                if (SelectedAquarium != null) SelectedAquarium.Volume = value;
                OnPropertyChanged(nameof(Volume)); 
            } 
        }

        public double DefaultWaterChangePercent
        {
            // The fallback of 30 matches the percent that CreateNewAquarium gives a new tank.
            get => SelectedAquarium?.DefaultWaterChangePercent ?? 30;
            set 
            { 
                if (SelectedAquarium != null) SelectedAquarium.DefaultWaterChangePercent = value;
                OnPropertyChanged(nameof(DefaultWaterChangePercent)); 
            } 
        }

        public string Description
        {
            get => SelectedAquarium?.Description ?? string.Empty;
            set 
            { 
                if (SelectedAquarium != null) SelectedAquarium.Description = value;
                OnPropertyChanged(nameof(Description)); 
            } 
        }

        public int ProfileId
        {
            // 0 is the Id of the placeholder profile that LoadDataAsync puts first, so a missing
            // tank reads as having no profile chosen.
            get => SelectedAquarium?.ProfileId ?? 0;
            set 
            { 
                if (SelectedAquarium != null) SelectedAquarium.ProfileId = value;
                OnPropertyChanged(nameof(ProfileId)); 
            } 
        }

        public AquariumsWindow(AquariumUseCases aquariumUseCases, ProfileUseCases profileUseCases)
        {
            _aquariumUseCases = aquariumUseCases;
            _profileUseCases = profileUseCases;
            
            InitializeComponent();
            // The window is set as its own DataContext after InitializeComponent, so bindings in
            // the markup resolve against these properties.
            this.DataContext = this;
            // This call is not awaited: the constructor returns and the window shows while loading
            // runs.
            LoadDataAsync();
        }

        /// <summary>
        /// Because this is async void, it catches its own errors. A failure in either call shows a
        /// message and leaves the lists as far as they got.
        /// </summary>
        private async void LoadDataAsync()
        {
            try
            {
                // Загружаем профили
                var profiles = await _profileUseCases.GetAllAsync();
                _profiles.Clear();
                // The placeholder with Id 0 goes first, so a ProfileId of 0 shows as no profile
                // and CreateNewAquarium picks it by default.
                _profiles.Add(new ProfileViewModel { Id = 0, Name = "Не выбран", Description = string.Empty });
                
                foreach (var profile in profiles)
                {
                    _profiles.Add(new ProfileViewModel 
                    { 
                        Id = profile.Id, 
                        Name = profile.Name, 
                        Description = profile.Description ?? string.Empty
                    });
                }
                
                // Загружаем аквариумы
                var aquariums = await _aquariumUseCases.GetAllAquariums();
                // Null descriptions become empty strings, so the description box starts with text
                // rather than null.
                _aquariums = new ObservableCollection<AquariumViewModel>(aquariums.Select(a => new AquariumViewModel
                {
                    Id = a.Id,
                    Name = a.Name,
                    Volume = a.Volume,
                    DefaultWaterChangePercent = a.DefaultWaterChangePercent,
                    Description = a.Description ?? string.Empty,
                    ProfileId = a.ProfileId
                }));

                AquariumsListView.ItemsSource = _aquariums;

                if (_aquariums.Any())
                {
                    // Selecting by index fires AquariumsListView_SelectionChanged, which sets
                    // SelectedAquarium. When no tanks are stored, a blank one is made instead so
                    // the form has something to edit.
                    AquariumsListView.SelectedIndex = 0;
                }
                else
                {
                    CreateNewAquarium();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке данных:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void AquariumsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The type check skips a null selection, so SelectedAquarium keeps its last value when
            // the list has nothing selected.
            if (AquariumsListView.SelectedItem is AquariumViewModel selectedAquarium)
            {
                SelectedAquarium = selectedAquarium;
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            CreateNewAquarium();
        }

        private void CreateNewAquarium()
        {
            var newAquarium = new AquariumViewModel 
            { 
                Name = "Новый аквариум",
                Volume = 100.0,
                DefaultWaterChangePercent = 30.0
            };
            
            // Выбираем первый профиль если есть
            if (_profiles.Any())
            {
                // Once LoadDataAsync has run, the first profile is the placeholder with Id 0, so a
                // new tank starts with no profile.
                newAquarium.ProfileId = _profiles.First().Id;
            }
            
            _aquariums.Add(newAquarium);
            // Selecting the new item goes through SelectionChanged, which makes it
            // SelectedAquarium.
            AquariumsListView.SelectedItem = newAquarium;
            
            // Устанавливаем фокус на название
            Dispatcher.BeginInvoke(new Action(() => 
            {
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            }), DispatcherPriority.Render);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Валидация
            if (SelectedAquarium == null || 
                string.IsNullOrWhiteSpace(SelectedAquarium.Name) ||
                SelectedAquarium.Name == "Новый аквариум")
            {
                // A missing tank, a blank name, or a name still equal to the default set by
                // CreateNewAquarium is refused, so a new tank must be renamed before it can be
                // stored.
                MessageBox.Show("Введите корректное название аквариума!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Zero or negative volume is refused; the water-change percent is passed on as it
            // stands.
            if (SelectedAquarium.Volume <= 0)
            {
                MessageBox.Show("Введите корректный объём аквариума (больше 0)!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The entity is a new object copied field by field from the view model.
                var aquarium = new Aquarium 
                { 
                    Id = SelectedAquarium.Id,
                    Name = SelectedAquarium.Name,
                    Volume = SelectedAquarium.Volume,
                    DefaultWaterChangePercent = SelectedAquarium.DefaultWaterChangePercent,
                    Description = SelectedAquarium.Description,
                    ProfileId = SelectedAquarium.ProfileId
                };

                // An Id of 0 means the tank has never been stored, so it takes the Add branch; any
                // other Id is updated in place.
                if (aquarium.Id == 0)
                {
                    await _aquariumUseCases.AddAquarium(aquarium);
                    // AddAquarium writes the stored Id back into the tank it was given; names may
                    // repeat, so the Id is not looked up by name.
                    SelectedAquarium.Id = aquarium.Id;
                }
                else
                {
                    await _aquariumUseCases.UpdateAquarium(aquarium);
                }
                
                MessageBox.Show("Данные сохранены успешно!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // A tank that was never saved (Id 0) has nothing to delete in storage, so the click
            // does nothing and the tank stays in the list.
            if (SelectedAquarium == null || SelectedAquarium.Id == 0) return;

            if (MessageBox.Show("Вы уверены, что хотите удалить этот аквариум?", 
                              "Подтверждение удаления", 
                              MessageBoxButton.YesNo, 
                              MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    await _aquariumUseCases.DeleteAquarium(SelectedAquarium.Id);
                    // The row is removed only after the use case call returns. If the call throws,
                    // the list keeps the tank and the error is shown.
                    _aquariums.Remove(SelectedAquarium);
                    
                    // When rows are left, the first one is selected through SelectionChanged. When
                    // none are left, a blank view model outside the list becomes the target, so
                    // the form clears.
                    if (_aquariums.Any())
                    {
                        AquariumsListView.SelectedIndex = 0;
                    }
                    else
                    {
                        SelectedAquarium = new AquariumViewModel();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при удалении:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is valid only when the window was opened with ShowDialog; true
            // tells that caller the window was closed through this button.
            DialogResult = true;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is given, although every
        /// call in this class passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
