/*
 * Exposes an element's id, symbol and name for binding, plus a read-only DisplayText that combines
 * the name and symbol. DisplayText has no field of its own, so the Symbol and Name setters raise a
 * second notification for it, and only when their own value actually changed.
 */
namespace AquariumAssistant.Presentation.ViewModels;

public class ElementDisplayViewModel : System.ComponentModel.INotifyPropertyChanged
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
        set
        {
            // SetField's true result gates the extra DisplayText notice, so assigning the same
            // symbol again raises nothing at all.
            if (SetField(ref _symbol, value))
            {
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            if (SetField(ref _name, value))
            {
                // For example, Name "Calcium" with Symbol "Ca" displays "Calcium (Ca)", and with a
                // null or empty Symbol it displays just "Calcium".
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    /// <summary>
    /// Свойство для отображения в ComboBox
    /// </summary>
    public string DisplayText => string.IsNullOrEmpty(Symbol) ? Name : $"{Name} ({Symbol})";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so strings compare by content and an equal string
    /// counts as no change.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
