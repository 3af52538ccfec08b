namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// Same fields as ElementDisplayViewModel but with no combined display text, so each setter
/// notifies only its own property.
/// </summary>
public class ElementViewModel : ViewModelBase
{
    private int _id;
    private string _symbol = string.Empty;
    private string _name = string.Empty;

    public int Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public string Symbol
    {
        get => _symbol;
        set => SetField(ref _symbol, value);
    }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }
}
