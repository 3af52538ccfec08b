using System.Collections.ObjectModel;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumApp.ViewModels;

/// <summary>
/// A fertilizer that can cover an element's deficit, with the dose it takes.
/// </summary>
public class FertilizerOption : ViewModelBase
{
    private Fertilizer _fertilizer = null!;
    private FertilizerComponent _component = null!;
    private double _requiredMl;
    private bool _isSelected;
    private bool _isVisible;

    public Fertilizer Fertilizer
    {
        get => _fertilizer;
        set => SetField(ref _fertilizer, value);
    }

    /// <summary>
    /// The component of the fertilizer that holds the element.
    /// </summary>
    public FertilizerComponent Component
    {
        get => _component;
        set => SetField(ref _component, value);
    }

    public double RequiredMl
    {
        get => _requiredMl;
        set => SetField(ref _requiredMl, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    /// <summary>
    /// What the dose also adds of the fertilizer's other elements, one text each.
    /// </summary>
    public ObservableCollection<string> OtherElements { get; } = [];
}
