using System.Collections.ObjectModel;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumApp.ViewModels;

/// <summary>
/// One element of the profile: its value now, its target and the fertilizers that can close the
/// gap. Values are in mg/l.
/// </summary>
public class ElementRecommendation : ViewModelBase
{
    /// <summary>
    /// Deficits up to this much are taken as rounding, here and in the window's calculation.
    /// </summary>
    public const double DeficitTolerance = 0.01;

    private Element _element = null!;
    private double _currentValue;
    private double _targetValue;
    private double _deficit;
    private double _valueFromTest;
    private double _valueAdded;

    public Element Element
    {
        get => _element;
        set => SetField(ref _element, value);
    }

    public double CurrentValue
    {
        get => _currentValue;
        set => SetField(ref _currentValue, value);
    }

    public double TargetValue
    {
        get => _targetValue;
        set => SetField(ref _targetValue, value);
    }

    public double Deficit
    {
        get => _deficit;
        set
        {
            if (!SetField(ref _deficit, value)) return;
            OnPropertyChanged(nameof(HasDeficit));
            OnPropertyChanged(nameof(DeficitCovered));
        }
    }

    /// <summary>
    /// The value of the latest test.
    /// </summary>
    public double ValueFromTest
    {
        get => _valueFromTest;
        set => SetField(ref _valueFromTest, value);
    }

    /// <summary>
    /// What the doses logged after the test added.
    /// </summary>
    public double ValueAdded
    {
        get => _valueAdded;
        set => SetField(ref _valueAdded, value);
    }

    public ObservableCollection<FertilizerOption> FertilizerOptions { get; } = [];

    public bool HasDeficit => Deficit > DeficitTolerance;

    public bool DeficitCovered => !HasDeficit;
}
