using System.Collections.ObjectModel;
using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// The water test window: the session's inputs and its result rows, one of which can be in edit
/// mode at a time.
/// </summary>
public class WaterTestViewModel : ViewModelBase
{
    private ObservableCollection<Aquarium> _aquariums = [];
    private Aquarium? _selectedAquarium;
    private DateTime? _testDate = DateTime.Now;
    private string _note = string.Empty;
    private ObservableCollection<TestType> _testTypes = [];
    private TestType? _selectedTestType;
    private string _value = string.Empty;
    private ObservableCollection<WaterTestResultViewModel> _testResults = [];
    private bool _isEditing;
    private WaterTestResultViewModel? _editingTestResult;
    private int? _editRecordId;
    private string _ufeGhTitrantRemainder = string.Empty;
    private string _ufeCaTitrantRemainder = string.Empty;

    public ObservableCollection<Aquarium> Aquariums
    {
        get => _aquariums;
        set => SetField(ref _aquariums, value);
    }

    public Aquarium? SelectedAquarium
    {
        get => _selectedAquarium;
        set => SetField(ref _selectedAquarium, value);
    }

    public DateTime? TestDate
    {
        get => _testDate;
        set => SetField(ref _testDate, value);
    }

    public string Note
    {
        get => _note;
        set => SetField(ref _note, value);
    }

    public ObservableCollection<TestType> TestTypes
    {
        get => _testTypes;
        set => SetField(ref _testTypes, value);
    }

    public TestType? SelectedTestType
    {
        get => _selectedTestType;
        set => SetField(ref _selectedTestType, value);
    }

    /// <summary>
    /// The text of the value box.
    /// </summary>
    public string Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    public ObservableCollection<WaterTestResultViewModel> TestResults
    {
        get => _testResults;
        set => SetField(ref _testResults, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetField(ref _isEditing, value);
    }

    public WaterTestResultViewModel? EditingTestResult
    {
        get => _editingTestResult;
        set => SetField(ref _editingTestResult, value);
    }

    /// <summary>
    /// The result row the edit was started from.
    /// </summary>
    public int? EditRecordId
    {
        get => _editRecordId;
        set => SetField(ref _editRecordId, value);
    }

    /// <summary>
    /// The GH titrant remainder of the UFE group.
    /// </summary>
    public string UfeGhTitrantRemainder
    {
        get => _ufeGhTitrantRemainder;
        set => SetField(ref _ufeGhTitrantRemainder, value);
    }

    /// <summary>
    /// The Ca titrant remainder of the UFE group.
    /// </summary>
    public string UfeCaTitrantRemainder
    {
        get => _ufeCaTitrantRemainder;
        set => SetField(ref _ufeCaTitrantRemainder, value);
    }

    /// <summary>
    /// Puts the row's test type and value into the inputs.
    /// </summary>
    public void StartEditing(WaterTestResultViewModel testResult)
    {
        EditingTestResult = testResult;
        SelectedTestType = TestTypes.FirstOrDefault(t => t.Id == testResult.TestTypeId) ?? testResult.TestType;
        Value = testResult.Value.ToString();
        IsEditing = true;
    }

    /// <summary>
    /// Writes the inputs into the row being edited and leaves edit mode.
    /// </summary>
    public void FinishEditing()
    {
        if (EditingTestResult == null) return;

        if (TryReadNumber(Value, out var value))
        {
            EditingTestResult.Value = value;
        }

        if (SelectedTestType != null)
        {
            EditingTestResult.TestType = SelectedTestType;
            EditingTestResult.TestTypeId = SelectedTestType.Id;
            EditingTestResult.RangeInfo = WaterTestResultViewModel.DescribeRange(SelectedTestType);
        }

        CancelEditing();
    }

    /// <summary>
    /// Leaves edit mode with the row unchanged.
    /// </summary>
    public void CancelEditing()
    {
        EditingTestResult = null;
        IsEditing = false;
    }

    public List<WaterTestResult> GetDomainModels() => TestResults.Select(r => r.ToDomainModel()).ToList();

    public void LoadFromDomainModels(IEnumerable<WaterTestResult> results)
    {
        TestResults = new ObservableCollection<WaterTestResultViewModel>(results.Select(r => new WaterTestResultViewModel(r)));
    }

    /// <summary>
    /// Computes GH, Ca and Mg from the UFE remainders and puts them in as rows of the stored GH, Ca
    /// and Mg test types, in place of rows of those types already there.
    /// </summary>
    public void AddUfeTestToResults()
    {
        var results = UfeGhCaMgTestViewModel.Calculate(UfeGhTitrantRemainder, UfeCaTitrantRemainder, isHighHardness: false);
        var storedTestTypes = TestTypes.Where(t => t.Id > 0);

        foreach (var result in UfeGhCaMgTestViewModel.ToTestResults(results, storedTestTypes, 0))
        {
            var existing = TestResults.FirstOrDefault(r => r.TestTypeId == result.TestTypeId);
            if (existing != null)
            {
                TestResults.Remove(existing);
            }

            TestResults.Add(new WaterTestResultViewModel(result));
        }
    }
}
