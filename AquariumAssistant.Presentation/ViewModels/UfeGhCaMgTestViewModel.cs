/*
 * Turns the UFE test's two titrant remainders into GH, Ca and Mg values, then turns those values
 * into water test results. Calculate reads only its arguments, not the properties, so callers pass
 * in the text they hold; the water test window passes its UFE group's remainders with
 * isHighHardness false. ToTestResults then matches each value to a test type and stamps it with
 * the given session id.
 */
using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Presentation.ViewModels;

/// <summary>
/// The UFE GH/Ca/Mg titration test. Calculate and ToTestResults also serve the UFE group of the
/// water test window.
/// </summary>
public class UfeGhCaMgTestViewModel : ViewModelBase
{
    private Aquarium? _selectedAquarium;
    private string _ghTitrantRemainder = string.Empty;
    private string _caTitrantRemainder = string.Empty;
    private bool _isHighHardness;
    private string _calculatedGh = string.Empty;
    private string _calculatedCa = string.Empty;
    private string _calculatedMg = string.Empty;
    private string _note = string.Empty;

    public Aquarium? SelectedAquarium
    {
        get => _selectedAquarium;
        set => SetField(ref _selectedAquarium, value);
    }

    public string GhTitrantRemainder
    {
        get => _ghTitrantRemainder;
        set => SetField(ref _ghTitrantRemainder, value);
    }

    public string CaTitrantRemainder
    {
        get => _caTitrantRemainder;
        set => SetField(ref _caTitrantRemainder, value);
    }

    public bool IsHighHardness
    {
        get => _isHighHardness;
        set => SetField(ref _isHighHardness, value);
    }

    public string CalculatedGh
    {
        get => _calculatedGh;
        set => SetField(ref _calculatedGh, value);
    }

    public string CalculatedCa
    {
        get => _calculatedCa;
        set => SetField(ref _calculatedCa, value);
    }

    public string CalculatedMg
    {
        get => _calculatedMg;
        set => SetField(ref _calculatedMg, value);
    }

    public string Note
    {
        get => _note;
        set => SetField(ref _note, value);
    }

    public static CalculationResult Calculate(string? ghTitrantRemainder, string? caTitrantRemainder, bool isHighHardness)
    {
        var result = new CalculationResult();

        // If either remainder is not a whole number, the result is returned as constructed, with
        // nothing computed.
        if (!int.TryParse(ghTitrantRemainder, out var ghRemainder) ||
            !int.TryParse(caTitrantRemainder, out var caRemainder))
            return result;

        // Remainders are percentages. For example, 50 and 80 give shares of 0.5 and 0.2, so GH =
        // 0.5 × 20 = 10, Ca = 0.2 × 143 = 28.6, and Mg = 10 × 4.36 − 28.6 × 0.61 = 26.154, which
        // rounds to 26.15.
        double ghRemainderShare = ghRemainder / 100.0;
        double caRemainderShare = caRemainder / 100.0;
        double ghFactor = isHighHardness ? 40 : 20;

        result.Gh = Math.Round((1 - ghRemainderShare) * ghFactor, 2);
        result.Ca = Math.Round((1 - caRemainderShare) * 143, 2);
        // Mg is computed from GH and Ca after they have been rounded.
        result.Mg = Math.Round(result.Gh * 4.36 - result.Ca * 0.61, 2);

        return result;
    }

    /// <summary>
    /// The GH, Ca and Mg values as results of the stored test types they are saved under.
    /// </summary>
    public static List<WaterTestResult> ToTestResults(CalculationResult results, IEnumerable<TestType> testTypes, int testSessionId)
    {
        var domainModels = new List<WaterTestResult>();

        // Only GH and Ca are checked here, so a negative Mg still becomes a result.
        if (results.Gh <= 0 || results.Ca <= 0)
            return domainModels;

        // Contains is case-sensitive, and the first test type whose Parameter holds either name is
        // taken.
        var ghTestType = testTypes.FirstOrDefault(t => t.Parameter.Contains("GH") || t.Parameter.Contains("Общая"));
        var caTestType = testTypes.FirstOrDefault(t => t.Parameter.Contains("Ca") || t.Parameter.Contains("Кальций"));
        var mgTestType = testTypes.FirstOrDefault(t => t.Parameter.Contains("Mg") || t.Parameter.Contains("Магний"));

        foreach (var (testType, value) in new[] { (ghTestType, results.Gh), (caTestType, results.Ca), (mgTestType, results.Mg) })
        {
            // A value with no matching test type is left out, so the list holds at most three
            // results.
            if (testType != null)
            {
                domainModels.Add(new WaterTestResult
                {
                    TestSessionId = testSessionId,
                    TestTypeId = testType.Id,
                    Value = value,
                    TestType = testType
                });
            }
        }

        return domainModels;
    }
}
