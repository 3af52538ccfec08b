/*
 * Wraps a stored WaterTestResult as an editable grid row and converts it back into the domain
 * model. The constructor writes straight into the backing fields, so building a row raises no
 * change notices. It also computes RangeInfo once from the result's TestType. RangeInfo is a plain
 * stored string, so setting TestType later does not refresh it. Whoever changes the type must set
 * RangeInfo again, as the editing test expects after switching a row to KH.
 */
using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// One row of the water test window's grid.
/// </summary>
public class WaterTestResultViewModel : ViewModelBase
{
    private int _id;
    private int _testTypeId;
    /// <summary>
    /// The parameterless row starts without a TestType, so one must be assigned before anything
    /// reads its range or unit.
    /// </summary>
    private TestType _testType = null!;
    private double _value;
    private string _rangeInfo = string.Empty;

    public WaterTestResultViewModel()
    {
    }

    /// <summary>
    /// The result must carry its TestType, because DescribeRange reads that type's bounds and unit.
    /// </summary>
    public WaterTestResultViewModel(WaterTestResult result)
    {
        _id = result.Id;
        _testTypeId = result.TestTypeId;
        _testType = result.TestType;
        _value = result.Value;
        _rangeInfo = DescribeRange(result.TestType);
    }

    public int Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public int TestTypeId
    {
        get => _testTypeId;
        set => SetField(ref _testTypeId, value);
    }

    public TestType TestType
    {
        get => _testType;
        set => SetField(ref _testType, value);
    }

    public double Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    public string RangeInfo
    {
        get => _rangeInfo;
        set => SetField(ref _rangeInfo, value);
    }

    /// <summary>
    /// RangeInfo needs both bounds; e.g. min 6 and max 8 give "6 - 8 " followed by the unit, and a
    /// missing bound gives "Нет диапазона".
    /// </summary>
    public static string DescribeRange(TestType testType) =>
        testType.RecommendedMin.HasValue && testType.RecommendedMax.HasValue
            ? $"{testType.RecommendedMin} - {testType.RecommendedMax} {testType.Unit}"
            : "Нет диапазона";

    /// <summary>
    /// Copies every field into a new domain object, including the display string RangeInfo. The row
    /// keeps no link to the result it was built from.
    /// </summary>
    public WaterTestResult ToDomainModel() => new()
    {
        Id = Id,
        TestTypeId = TestTypeId,
        TestType = TestType,
        Value = Value,
        RangeInfo = RangeInfo
    };
}
