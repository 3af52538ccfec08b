using System.Collections.ObjectModel;

namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// A dose being logged or edited. RequestCalculationUpdate is raised when the aquarium, the
/// fertilizer or the amount changes, so the window recomputes the concentrations.
/// </summary>
public class FertilizationViewModel : ViewModelBase
{
    private int _aquariumId;
    private string _aquariumName = string.Empty;
    private int _fertilizerId;
    private string _fertilizerName = string.Empty;
    private string _amount = string.Empty;
    private string _note = string.Empty;
    private int? _editRecordId;
    private string _calculationInfo = string.Empty;
    private ObservableCollection<string> _concentrations = [];

    public event Action? RequestCalculationUpdate;

    public int AquariumId
    {
        get => _aquariumId;
        set
        {
            if (SetField(ref _aquariumId, value)) RequestCalculationUpdate?.Invoke();
        }
    }

    public string AquariumName
    {
        get => _aquariumName;
        set => SetField(ref _aquariumName, value);
    }

    public int FertilizerId
    {
        get => _fertilizerId;
        set
        {
            if (SetField(ref _fertilizerId, value)) RequestCalculationUpdate?.Invoke();
        }
    }

    public string FertilizerName
    {
        get => _fertilizerName;
        set => SetField(ref _fertilizerName, value);
    }

    /// <summary>
    /// The text of the amount box, in millilitres.
    /// </summary>
    public string Amount
    {
        get => _amount;
        set
        {
            if (!SetField(ref _amount, value)) return;
            OnPropertyChanged(nameof(AmountValue));
            RequestCalculationUpdate?.Invoke();
        }
    }

    /// <summary>
    /// Amount as a number, with ',' or '.' as the separator; 0 when the text does not read.
    /// </summary>
    public double AmountValue => TryReadNumber(Amount, out var value) ? value : 0;

    public string Note
    {
        get => _note;
        set => SetField(ref _note, value);
    }

    /// <summary>
    /// The journal record being edited; null for a new dose.
    /// </summary>
    public int? EditRecordId
    {
        get => _editRecordId;
        set => SetField(ref _editRecordId, value);
    }

    public string CalculationInfo
    {
        get => _calculationInfo;
        set => SetField(ref _calculationInfo, value);
    }

    public ObservableCollection<string> Concentrations
    {
        get => _concentrations;
        set => SetField(ref _concentrations, value);
    }
}
