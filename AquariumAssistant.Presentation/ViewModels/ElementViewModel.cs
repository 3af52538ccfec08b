/*
 * Holds an element's id, symbol and name for binding, raising PropertyChanged from each setter
 * through SetField. There is no combined text, so each property notifies only under its own name.
 */
namespace AquariumAssistant.Presentation.ViewModels;

public class ElementViewModel : System.ComponentModel.INotifyPropertyChanged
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

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Strings compare by content here, so reassigning an equal string raises no event and returns
    /// false.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
