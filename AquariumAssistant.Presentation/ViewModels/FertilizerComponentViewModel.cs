using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// One row of the components grid; the grid adds new rows through the parameterless constructor.
/// </summary>
public class FertilizerComponentViewModel : ViewModelBase
{
    private int _id;
    private Element? _selectedElement;
    private double _mgPerMl;

    public int Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public Element? SelectedElement
    {
        get => _selectedElement;
        set => SetField(ref _selectedElement, value);
    }

    public double MgPerMl
    {
        get => _mgPerMl;
        set => SetField(ref _mgPerMl, value);
    }
}
