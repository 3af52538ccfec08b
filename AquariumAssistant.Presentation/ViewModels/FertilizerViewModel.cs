/*
 * Bindable form of a fertilizer. Every property stores its value through the SetField helper of
 * ViewModelBase, and Components holds one view model per component.
 */
using System.Collections.ObjectModel;

namespace AquariumAssistant.Presentation.ViewModels;

public class FertilizerViewModel : ViewModelBase
{
    private int _id;
    private string _name = string.Empty;
    private string _description = string.Empty;
    /// <summary>
    /// Starts empty rather than null, so items can be added before any load.
    /// </summary>
    private ObservableCollection<FertilizerComponentViewModel> _components = [];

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

    public ObservableCollection<FertilizerComponentViewModel> Components
    {
        get => _components;
        // Assigning a new collection replaces the instance itself, so code holding the old
        // collection no longer sees the row list.
        set => SetField(ref _components, value);
    }
}
