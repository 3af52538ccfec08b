using System.Collections.ObjectModel;

namespace AquariumAssistant.Presentation.ViewModels;

public class ProfileViewModel : ViewModelBase
{
    private int _id;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private ObservableCollection<ProfileElementViewModel> _profileElements = [];

    public int Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => SetField(ref _description, value);
    }

    /// <summary>
    /// Replaced after each load, so the grid bound to it is notified of the new collection.
    /// </summary>
    public ObservableCollection<ProfileElementViewModel> ProfileElements
    {
        get => _profileElements;
        set => SetField(ref _profileElements, value);
    }
}
