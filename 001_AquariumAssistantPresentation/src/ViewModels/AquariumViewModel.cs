namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// A new instance starts with a 30 percent default water change, and Name and Description start
/// empty rather than null.
/// </summary>
public class AquariumViewModel : ViewModelBase
{
    private int id;
    private string name = string.Empty;
    private double volume;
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
}
