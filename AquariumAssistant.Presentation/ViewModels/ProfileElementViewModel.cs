/*
 * Bindable row of a profile: one element and its Amount within the profile named by ProfileId.
 * ElementId and Element are stored separately and nothing here keeps them in step, so code that
 * changes one has to set the other as well.
 */
namespace AquariumAssistant.Presentation.ViewModels;

public class ProfileElementViewModel : ViewModelBase
{
    private int _id;
    private int _profileId;
    private int _elementId;
    private ElementDisplayViewModel? _element;
    private double _amount;

    public int Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public int ProfileId
    {
        get => _profileId;
        set => SetField(ref _profileId, value);
    }

    public int ElementId
    {
        get => _elementId;
        set => SetField(ref _elementId, value);
    }

    public ElementDisplayViewModel? Element
    {
        get => _element;
        set => SetField(ref _element, value);
    }

    public double Amount
    {
        get => _amount;
        set => SetField(ref _amount, value);
    }
}
