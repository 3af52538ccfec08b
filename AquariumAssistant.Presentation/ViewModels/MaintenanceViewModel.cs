/*
 * Holds the fields of a maintenance entry for one aquarium. LogType chooses which group of fields
 * applies, and changing it also announces IsWaterChangeSelected and IsCO2Selected, which are
 * computed from it. After a stored note is loaded into Note, ParseNoteForWaterChange or
 * ParseNoteForCO2 splits it through TrySplitNote. On a match, that method overwrites Note with the
 * remainder, so a second call works on the remainder, not the original note.
 */
namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// A water change ("Подмена") or CO2 entry being logged or edited. The window stores the reason
/// and the acid concentration inside the note; the Parse methods take them back out.
/// </summary>
public class MaintenanceViewModel : ViewModelBase
{
    /// <summary>
    /// Each prefix and end pair must match the text the window writes. Matching is ordinal, so any
    /// difference in case or spacing leaves the note unparsed.
    /// </summary>
    private const string ReasonPrefix = "Цель: ";
    private const string ReasonEnd = ". ";
    private const string AcidPercentPrefix = "Концентрация кислоты: ";
    /// <summary>
    /// The end marker includes the percent sign, so the parsed value comes back as digits only, for
    /// example "50".
    /// </summary>
    private const string AcidPercentEnd = "%. ";

    private int _aquariumId;
    private string _aquariumName = string.Empty;
    private string _logType = string.Empty;
    private double? _waterChangePercent;
    private string _reason = string.Empty;
    private string _co2Action = string.Empty;
    private string _co2AcidPercent = string.Empty;
    private string _note = string.Empty;
    private int? _editRecordId;

    public int AquariumId
    {
        get => _aquariumId;
        set => SetField(ref _aquariumId, value);
    }

    public string AquariumName
    {
        get => _aquariumName;
        set => SetField(ref _aquariumName, value);
    }

    public string LogType
    {
        get => _logType;
        set
        {
            // Skips the two dependent notices when SetField reports that the value did not change.
            if (!SetField(ref _logType, value)) return;
            OnPropertyChanged(nameof(IsWaterChangeSelected));
            OnPropertyChanged(nameof(IsCO2Selected));
        }
    }

    /// <summary>
    /// Compares exactly with the label used by the window. Any other LogType, including an empty
    /// one, selects neither group.
    /// </summary>
    public bool IsWaterChangeSelected => LogType == "Подмена";

    public bool IsCO2Selected => LogType == "CO2";

    public double? WaterChangePercent
    {
        get => _waterChangePercent;
        set => SetField(ref _waterChangePercent, value);
    }

    public string Reason
    {
        get => _reason;
        set => SetField(ref _reason, value);
    }

    public string CO2Action
    {
        get => _co2Action;
        set => SetField(ref _co2Action, value);
    }

    public string CO2AcidPercent
    {
        get => _co2AcidPercent;
        set => SetField(ref _co2AcidPercent, value);
    }

    public string Note
    {
        get => _note;
        set => SetField(ref _note, value);
    }

    public int? EditRecordId
    {
        get => _editRecordId;
        set => SetField(ref _editRecordId, value);
    }

    /// <summary>
    /// "Цель: {Reason}. {rest}" gives back Reason and Note = rest; another note stays the note.
    /// </summary>
    public void ParseNoteForWaterChange()
    {
        if (TrySplitNote(ReasonPrefix, ReasonEnd, out var reason, out var rest))
        {
            Reason = reason;
            Note = rest;
        }
    }

    /// <summary>
    /// "Концентрация кислоты: {CO2AcidPercent}%. {rest}" gives back CO2AcidPercent and Note = rest.
    /// </summary>
    public void ParseNoteForCO2()
    {
        if (TrySplitNote(AcidPercentPrefix, AcidPercentEnd, out var percent, out var rest))
        {
            CO2AcidPercent = percent;
            Note = rest;
        }
    }

    private bool TrySplitNote(string prefix, string end, out string value, out string rest)
    {
        // Both outputs are empty on failure, and the callers then leave Reason, CO2AcidPercent and
        // Note untouched.
        value = rest = string.Empty;
        // Treats a null Note as empty, so the StartsWith check cannot throw.
        var note = Note ?? string.Empty;
        var endIndex = note.StartsWith(prefix, StringComparison.Ordinal)
            ? note.IndexOf(end, prefix.Length, StringComparison.Ordinal)
            : -1;
        // A note that does not begin with the prefix, or has no end marker after it, is plain
        // text.
        if (endIndex < 0) return false;

        // The end marker is searched only after the prefix. Example: "Цель: снизить нитраты. раз в
        // неделю" gives the value "снизить нитраты". A reason that itself contains ". " is cut at
        // its first occurrence, and the rest of it goes to rest.
        value = note[prefix.Length..endIndex];
        // A note that ends right after the marker yields an empty rest: "Концентрация кислоты:
        // 50%. " gives "50" and "".
        rest = note[(endIndex + end.Length)..];
        return true;
    }
}
