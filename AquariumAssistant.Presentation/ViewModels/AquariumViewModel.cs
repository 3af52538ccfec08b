/*
 * Holds an aquarium's editable fields (id, name, volume, default water-change percentage,
 * description and optional profile id) for data binding. Every property setter goes through
 * SetField, which compares the old and new values with the type's default equality comparer and
 * raises PropertyChanged only when they differ.
 */
namespace AquariumAssistant.Presentation.ViewModels;

public class AquariumViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private int id;
    private string name = string.Empty;
    private double volume;
    /// <summary>
    /// New instances start with 30 as the water-change percentage rather than zero.
    /// </summary>
    private double defaultWaterChangePercent = 30;
    private string description = string.Empty;
    private int? profileId;

    public int Id
    {
        get => id;
        set => SetField(ref id, value);
    }

    public string Name
    {
        get => name;
        set => SetField(ref name, value);
    }

    public double Volume
    {
        get => volume;
        set => SetField(ref volume, value);
    }

    public double DefaultWaterChangePercent
    {
        get => defaultWaterChangePercent;
        set => SetField(ref defaultWaterChangePercent, value);
    }

    public string Description
    {
        get => description;
        set => SetField(ref description, value);
    }

    public int? ProfileId
    {
        get => profileId;
        set => SetField(ref profileId, value);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns true only when the value changed. The property name comes from CallerMemberName, so
    /// the Volume setter reports "Volume" without passing it.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
