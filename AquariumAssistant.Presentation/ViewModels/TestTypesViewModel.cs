/*
 * Bindable form of a test type: the parameter name, its unit, an optional recommended range and an
 * optional linked element. The two bounds are separate nullables.
 * WaterTestResultViewModel.DescribeRange shows a range only when the domain TestType has both
 * bounds.
 */
namespace AquariumAssistant.Presentation.ViewModels;

public class TestTypesViewModel : ViewModelBase
{
    private int _id;
    private string _parameter = string.Empty;
    private string _unit = string.Empty;
    /// <summary>
    /// Null leaves that side of the range unset. Nothing here checks the minimum against the
    /// maximum.
    /// </summary>
    private double? _recommendedMin;
    private double? _recommendedMax;
    private int? _elementId;
    private ElementDisplayViewModel? _element;

    public int Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public string Parameter
    {
        get => _parameter;
        set => SetField(ref _parameter, value);
    }

    public string Unit
    {
        get => _unit;
        set => SetField(ref _unit, value);
    }

    public double? RecommendedMin
    {
        get => _recommendedMin;
        set => SetField(ref _recommendedMin, value);
    }

    public double? RecommendedMax
    {
        get => _recommendedMax;
        set => SetField(ref _recommendedMax, value);
    }

    /// <summary>
    /// 0 stands for the "not selected" entry of the element list.
    /// </summary>
    public int? ElementId
    {
        get => _elementId;
        set => SetField(ref _elementId, value);
    }

    /// <summary>
    /// Set independently of ElementId; nothing here derives one from the other.
    /// </summary>
    public ElementDisplayViewModel? Element
    {
        get => _element;
        set => SetField(ref _element, value);
    }
}
