using System.Collections.ObjectModel;
using System.ComponentModel;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumApp.ViewModels;

/// <summary>
/// The recommendation window: what the latest test and the later doses give against the
/// aquarium's profile, and the fertilizers chosen to close the gaps.
/// </summary>
public class FertilizationRecommendationViewModel : ViewModelBase
{
    private Aquarium? _aquarium;
    private int _fertilizationsCount;
    private int _fertilizationInfo;
    private string _testDateInfo = string.Empty;
    private string _balanceInfo = string.Empty;

    /// <summary>
    /// Raised, with the option as sender, when a property of an option in ElementRecommendations
    /// changes.
    /// </summary>
    public event PropertyChangedEventHandler? FertilizerOptionChanged;

    public Aquarium? Aquarium
    {
        get => _aquarium;
        set
        {
            if (SetField(ref _aquarium, value)) OnPropertyChanged(nameof(Volume));
        }
    }

    /// <summary>
    /// The aquarium's volume in litres.
    /// </summary>
    public double Volume => Aquarium?.Volume ?? 0;

    /// <summary>
    /// How many doses were logged after the test.
    /// </summary>
    public int FertilizationsCount
    {
        get => _fertilizationsCount;
        set => SetField(ref _fertilizationsCount, value);
    }

    public int FertilizationInfo
    {
        get => _fertilizationInfo;
        set => SetField(ref _fertilizationInfo, value);
    }

    public string TestDateInfo
    {
        get => _testDateInfo;
        set => SetField(ref _testDateInfo, value);
    }

    public string BalanceInfo
    {
        get => _balanceInfo;
        set => SetField(ref _balanceInfo, value);
    }

    public ObservableCollection<string> Warnings { get; } = [];

    public ObservableCollection<ElementRecommendation> ElementRecommendations { get; } = [];

    /// <summary>
    /// The options chosen with a dose above zero, as of the last UpdateSelectedFertilizers.
    /// </summary>
    public ObservableCollection<FertilizerOption> SelectedFertilizers { get; } = [];

    public void Clear()
    {
        foreach (var option in AllOptions())
        {
            option.PropertyChanged -= OnFertilizerOptionPropertyChanged;
        }

        Warnings.Clear();
        ElementRecommendations.Clear();
        SelectedFertilizers.Clear();
        FertilizationInfo = 0;
        TestDateInfo = string.Empty;
        BalanceInfo = string.Empty;
    }

    /// <summary>
    /// Follows the options of every recommendation in the list, so their changes are raised as
    /// FertilizerOptionChanged.
    /// </summary>
    public void UpdateDeficiencies()
    {
        foreach (var option in AllOptions())
        {
            option.PropertyChanged -= OnFertilizerOptionPropertyChanged;
            option.PropertyChanged += OnFertilizerOptionPropertyChanged;
        }
    }

    public void UpdateSelectedFertilizers()
    {
        SelectedFertilizers.Clear();
        foreach (var option in AllOptions().Where(o => o.IsSelected && o.RequiredMl > 0))
        {
            SelectedFertilizers.Add(option);
        }
    }

    private IEnumerable<FertilizerOption> AllOptions() =>
        ElementRecommendations.SelectMany(r => r.FertilizerOptions);

    private void OnFertilizerOptionPropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        FertilizerOptionChanged?.Invoke(sender, e);
}
