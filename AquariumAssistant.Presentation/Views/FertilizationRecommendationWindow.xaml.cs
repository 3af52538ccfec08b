/*
 * Works out, for one aquarium, how far each element in its profile is from its target after the
 * latest water test, and offers fertilizer doses that would close each gap. On load, the window
 * adds what fertilizations logged after the test contributed to each measured value. It then
 * checks the Ca:Mg ratio, which may change or add targets, and builds one recommendation per
 * element with dose options. Each later change to a dose or checkbox queues a recalculation on the
 * dispatcher, which rebuilds the added concentrations and remaining deficits and rescales the
 * unselected doses. Apply records one fertilization per chosen fertilizer through the maintenance
 * use cases and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using AquariumAssistant.Application.UseCases;
using AquariumApp.ViewModels;
using AquariumAssistant.Presentation.ViewModels;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;

namespace AquariumAssistant.Presentation.Views
{
    public partial class FertilizationRecommendationWindow : Window
    {
        /// <summary>
        /// Element lookup by symbol, used only for the Ca and Mg balance check.
        /// </summary>
        private readonly ElementUseCases _elementUseCases;
        /// <summary>
        /// Receives the fertilization records that Apply confirms.
        /// </summary>
        private readonly MaintenanceUseCases _maintenanceUseCases;
        private readonly Aquarium _aquarium;
        /// <summary>
        /// Never null after construction; a missing session is replaced by an empty one, so the
        /// test date then falls back to the current time.
        /// </summary>
        private readonly WaterTestSession _testSession;
        /// <summary>
        /// Fertilizations logged after the test; their doses count as already in the water on top
        /// of the measured values.
        /// </summary>
        private readonly List<Maintenance> _fertilizationsAfterTest;
        /// <summary>
        /// Catalogue searched both for the components of logged fertilizations and for candidate
        /// dose options.
        /// </summary>
        private readonly List<Fertilizer> _allFertilizers;
        /// <summary>
        /// Maps element id to the concentration that the currently selected options with a positive
        /// dose would add. It is cleared and rebuilt on every recalculation, so it only reflects
        /// the latest selections.
        /// </summary>
        private Dictionary<int, double> _selectedFertilizersConcentrations = new Dictionary<int, double>();
        /// <summary>
        /// Set while this window rescales the doses of options, so that only a dose the user
        /// enters selects its option.
        /// </summary>
        private bool _isRescalingOptions;

        /// <summary>
        /// Holds everything the window shows. Its FertilizerOptionChanged event drives
        /// recalculation.
        /// </summary>
        private readonly FertilizationRecommendationViewModel _viewModel;

        /// <summary>
        /// Snapshot of the session's results taken at construction; later changes to the session's
        /// collection are not seen.
        /// </summary>
        private readonly List<WaterTestResult> _testResults;

        public FertilizationRecommendationWindow(
            ElementUseCases elementUseCases,
            MaintenanceUseCases maintenanceUseCases,
            Aquarium aquarium,
            WaterTestSession testSession,
            List<Maintenance> fertilizationsAfterTest,
            List<Fertilizer> fertilizers)
        {
            // The two use-case services and the aquarium are required; the session and both lists
            // below fall back to empty values instead of throwing.
            _elementUseCases = elementUseCases ?? throw new ArgumentNullException(nameof(elementUseCases));
            _maintenanceUseCases = maintenanceUseCases ?? throw new ArgumentNullException(nameof(maintenanceUseCases));
            _aquarium = aquarium ?? throw new ArgumentNullException(nameof(aquarium));
            _testSession = testSession ?? new WaterTestSession();
            _fertilizationsAfterTest = fertilizationsAfterTest ?? new List<Maintenance>();
            _allFertilizers = fertilizers ?? new List<Fertilizer>();
            _testResults = _testSession.Results.ToList();

            // Only the aquarium and the logged count are set here; the recommendations themselves
            // are filled once the window has loaded.
            _viewModel = new FertilizationRecommendationViewModel
            {
                Aquarium = _aquarium,
                FertilizationsCount = _fertilizationsAfterTest.Count
            };

            // The view model must exist before InitializeComponent and DataContext so that
            // bindings find it. The subscription comes after, so option changes reach
            // OnFertilizerOptionChanged.
            InitializeComponent();
            DataContext = _viewModel;
            _viewModel.FertilizerOptionChanged += OnFertilizerOptionChanged;
            // Calculation waits for Loaded, so the element lookups run once the window is on
            // screen. Exceptions are caught inside the method, so none escape the async lambda.
            Loaded += async (s, e) => await CalculateInitialRecommendationsAsync();
        }


        /// <summary>
        /// Builds the first set of recommendations. The steps run in this order because the Ca:Mg
        /// check and each element's deficit both read the added concentrations. The balance check
        /// may also raise a target or append Ca or Mg before the per-element loop reads them.
        /// </summary>
        private async Task CalculateInitialRecommendationsAsync()
        {
            try
            {
                // Clears earlier output so a repeated run does not stack recommendations or
                // warnings.
                _viewModel.Clear();
                _selectedFertilizersConcentrations.Clear();

                // Without profile elements there are no targets, so only a warning is shown and
                // nothing else is calculated.
                if (_aquarium?.Profile?.ProfileElements == null ||
                    !_aquarium.Profile.ProfileElements.Any())
                {
                    _viewModel.Warnings.Add("Нет профиля или элементов профиля для расчета");
                    return;
                }

                var testDate = _testSession?.TestDate ?? DateTime.Now;
                _viewModel.TestDateInfo = $"{testDate:dd.MM.yyyy HH:mm}";

                if (_fertilizationsAfterTest.Any())
                {
                    _viewModel.FertilizationInfo = _fertilizationsAfterTest.Count;
                }

                var addedConcentrations = CalculateAddedConcentrations();

                // Profile elements with no Element are skipped, since every later step matches
                // tests and fertilizers by the element's id, symbol or name.
                var elementsToProcess = new List<ProfileElement>();
                foreach (var pe in _aquarium.Profile.ProfileElements)
                {
                    if (pe?.Element != null)
                    {
                        elementsToProcess.Add(pe);
                    }
                }

                // Receives the list itself, so elements it appends are processed in the loop
                // below.
                await CheckAndAdjustCaMgBalanceAsync(elementsToProcess, addedConcentrations);

                foreach (var profileElement in elementsToProcess)
                {
                    await ProcessElementAsync(profileElement, addedConcentrations);
                }
            }
            catch (Exception ex)
            {
                // Any failure ends up as a single warning line, and whatever was added before it
                // stays shown.
                _viewModel.Warnings.Add("Ошибка расчета: " + ex.Message);
            }
        }

        /// <summary>
        /// Sums, per element id, the concentration that each logged fertilization added: MgPerMl ×
        /// dose ÷ aquarium volume. For example, 5 ml of a product with 10 mg/ml in a 100-unit tank
        /// adds 0.5. Logs without a fertilizer id or amount, fertilizers missing from the
        /// catalogue, and components with no element id or no strength are skipped. Two logs of the
        /// same product simply add up.
        /// </summary>
        private Dictionary<int, double> CalculateAddedConcentrations()
        {
            var result = new Dictionary<int, double>();

            if (!_fertilizationsAfterTest.Any())
                return result;

            foreach (var fert in _fertilizationsAfterTest)
            {
                if (fert.FertilizerId.HasValue && fert.Amount.HasValue)
                {
                    var fertilizer = _allFertilizers.FirstOrDefault(f => f.Id == fert.FertilizerId.Value);
                    if (fertilizer?.Components != null)
                    {
                        foreach (var component in fertilizer.Components)
                        {
                            if (component.ElementId > 0 && component.MgPerMl > 0)
                            {
                                var concentrationAdded = component.MgPerMl * fert.Amount.Value / _aquarium.Volume;

                                if (!result.ContainsKey(component.ElementId))
                                {
                                    result[component.ElementId] = 0;
                                }

                                result[component.ElementId] += concentrationAdded;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Compares the Ca:Mg ratio, with logged additions included, against the 3 to 5 range and
        /// records the result in BalanceInfo. Outside the range it sets the lower element's target
        /// to the nearest boundary. That target is written onto the profile element object itself,
        /// the same object held by the aquarium's profile. Symbols are compared exactly as "Ca" and
        /// "Mg".
        /// </summary>
        private async Task CheckAndAdjustCaMgBalanceAsync(
            List<ProfileElement> elementsToProcess,
            Dictionary<int, double> addedConcentrations)
        {
            try
            {
                var caTest = FindTestForSymbol("Ca");
                var mgTest = FindTestForSymbol("Mg");

                // Both tests are needed for a ratio. Without them no target is changed and the
                // element loop runs on the profile as it is.
                if (caTest == null || mgTest == null)
                {
                    _viewModel.BalanceInfo = "Нет данных тестов для Ca и/или Mg";
                    return;
                }

                double currentCa = caTest.Value;
                double currentMg = mgTest.Value;

                // The element records are only needed for their ids, to pick up the logged
                // additions and to build any profile element appended below.
                var caElement = await _elementUseCases.GetBySymbolAsync("Ca");
                var mgElement = await _elementUseCases.GetBySymbolAsync("Mg");

                if (caElement != null && addedConcentrations.ContainsKey(caElement.Id))
                {
                    currentCa += addedConcentrations[caElement.Id];
                }

                if (mgElement != null && addedConcentrations.ContainsKey(mgElement.Id))
                {
                    currentMg += addedConcentrations[mgElement.Id];
                }

                // An exact zero guards the division; a very small but non-zero Mg still gives a
                // ratio.
                if (currentMg == 0)
                {
                    _viewModel.BalanceInfo = "Концентрация Mg равна нулю, невозможно вычислить соотношение";
                    return;
                }

                double ratio = currentCa / currentMg;

                // Within range, Ca and Mg are appended if the profile lacks them, with their
                // current value as the target. They then show up with no deficit.
                if (ratio >= 3 && ratio <= 5)
                {
                    _viewModel.BalanceInfo = $"Соотношение Ca:Mg = {ratio:F2}:1 - в пределах нормы (3-5:1).";

                    if (!elementsToProcess.Any(e => e.Element?.Symbol == "Ca"))
                    {
                        elementsToProcess.Add(new ProfileElement
                        {
                            ElementId = caElement?.Id ?? 0,
                            Element = caElement,
                            Amount = currentCa
                        });
                    }

                    if (!elementsToProcess.Any(e => e.Element?.Symbol == "Mg"))
                    {
                        elementsToProcess.Add(new ProfileElement
                        {
                            ElementId = mgElement?.Id ?? 0,
                            Element = mgElement,
                            Amount = currentMg
                        });
                    }
                }
                else
                {
                    // Below 3, Ca is raised to three times Mg. For example, Ca 300 and Mg 120 give
                    // a ratio of 2.5, so the target becomes 360 and the increase 60. The new
                    // target replaces any Ca target from the profile, even a higher one.
                    if (ratio < 3)
                    {
                        double requiredCa = currentMg * 3.0;
                        var caIncrease = Math.Round(requiredCa - currentCa, 2);

                        var caProfileElement = elementsToProcess.FirstOrDefault(e => e.Element?.Symbol == "Ca");
                        if (caProfileElement != null)
                        {
                            caProfileElement.Amount = requiredCa;
                        }
                        else
                        {
                            elementsToProcess.Add(new ProfileElement
                            {
                                ElementId = caElement?.Id ?? 0,
                                Element = caElement,
                                Amount = requiredCa
                            });
                        }

                        _viewModel.BalanceInfo = $"Соотношение Ca:Mg = {ratio:F2}:1 (должно быть 3-5:1). " +
                                                 $"Рекомендуется увеличить Ca на {caIncrease:F2} мг/л до {requiredCa:F2} мг/л.";
                    }
                    else
                    {
                        // Above 5, Mg is raised to a fifth of Ca. For example, Ca 450 and Mg 80
                        // give 5.625, so the target becomes 90 and the increase 10. As with Ca, it
                        // replaces any Mg target from the profile.
                        double requiredMg = currentCa / 5.0;
                        var mgIncrease = Math.Round(requiredMg - currentMg, 2);

                        var mgProfileElement = elementsToProcess.FirstOrDefault(e => e.Element?.Symbol == "Mg");
                        if (mgProfileElement != null)
                        {
                            mgProfileElement.Amount = requiredMg;
                        }
                        else
                        {
                            elementsToProcess.Add(new ProfileElement
                            {
                                ElementId = mgElement?.Id ?? 0,
                                Element = mgElement,
                                Amount = requiredMg
                            });
                        }

                        _viewModel.BalanceInfo = $"Соотношение Ca:Mg = {ratio:F2}:1 (должно быть 3-5:1). " +
                                                 $"Рекомендуется увеличить Mg на {mgIncrease:F2} мг/л до {requiredMg:F2} мг/л.";
                    }
                }
            }
            catch (Exception ex)
            {
                _viewModel.BalanceInfo = "Ошибка проверки баланса: " + ex.Message;
            }
        }
        /// <summary>
        /// Turns one profile element into a recommendation. The current value is the rounded test
        /// value plus the logged additions. For example, a test of 12.3, an addition of 0.5 and a
        /// target of 15 give a current value of 12.8 and a deficit of 2.2, so options are searched.
        /// A deficit below minus the tolerance only adds an excess warning. An element with no
        /// matching test gets a warning and no recommendation entry.
        /// </summary>
        private async Task ProcessElementAsync(ProfileElement profileElement, Dictionary<int, double> addedConcentrations)
        {
            var element = profileElement.Element;
            if (element == null)
                return;

            var testResult = FindTestForElement(element);

            if (testResult != null)
            {
                // The unrounded added value is kept in ValueAdded, so later recalculations start
                // from the same parts as this one.
                var valueFromTest = Math.Round(testResult.Value, 2);
                var valueAdded = addedConcentrations.GetValueOrDefault(element.Id, 0);
                var currentTotal = Math.Round(valueFromTest + valueAdded, 2);

                var targetValue = Math.Round(profileElement.Amount, 2);
                var deficit = Math.Round(targetValue - currentTotal, 2);

                var recommendation = new ElementRecommendation
                {
                    Element = element,
                    CurrentValue = currentTotal,
                    TargetValue = targetValue,
                    Deficit = deficit,
                    ValueFromTest = valueFromTest,
                    ValueAdded = valueAdded
                };

                // Within the tolerance on either side, the element is listed with neither options
                // nor warning.
                if (deficit > ElementRecommendation.DeficitTolerance) 
                {
                    await FindFertilizerOptionsAsync(recommendation, deficit);
                }
                else if (deficit < -ElementRecommendation.DeficitTolerance) 
                {
                    _viewModel.Warnings.Add(
                        $"⚠️ {element.Name} ({element.Symbol}): {currentTotal:F2} мг/л при норме {targetValue:F2} мг/л " +
                        $"(превышение на {Math.Abs(deficit):F2} мг/л). Рекомендуется подмена воды.");
                }

                // It is added whether it shows a shortage, an excess or neither, and the
                // deficiency summary is refreshed after each one.
                _viewModel.ElementRecommendations.Add(recommendation);

                _viewModel.UpdateDeficiencies();
            }
            else
            {
                _viewModel.Warnings.Add($"Нет данных теста для элемента {element.Name} ({element.Symbol})");
            }
        }
        /// <summary>
        /// Offers every catalogue fertilizer whose component matches the element by id or by
        /// symbol, with the dose that alone would cover the deficit: deficit × volume ÷ MgPerMl,
        /// rounded to 0.1 ml. For example, a deficit of 2.2 in 100 units with 20 mg/ml gives 11.0
        /// ml. Nothing is awaited here, so it completes synchronously.
        /// </summary>
        private async Task FindFertilizerOptionsAsync(ElementRecommendation recommendation, double deficit)
        {
            var element = recommendation.Element;
            var foundFertilizers = _allFertilizers.Where(f =>
                f.Components != null && f.Components.Any(c =>
                    (c.Element?.Id == element.Id) ||
                    (c.Element?.Symbol == element.Symbol))).ToList();

            foreach (var fertilizer in foundFertilizers)
            {
                // Only the first matching component of a fertilizer is used, so each fertilizer
                // gives at most one option per element.
                var component = fertilizer.Components
                    .FirstOrDefault(c => c.Element?.Id == element.Id || c.Element?.Symbol == element.Symbol);

                if (component != null && component.MgPerMl > 0)
                {
                    var requiredMl = Math.Round(deficit * _aquarium.Volume / component.MgPerMl, 1);

                    var otherElements = new List<string>();

                    foreach (var otherComponent in fertilizer.Components)
                    {
                        if (otherComponent.Element != null && otherComponent.Element.Id != element.Id)
                        {
                            // The side effect on the other elements uses the rounded dose. For
                            // example, 11.0 ml of a 5 mg/ml second component in 100 units gives
                            // +0.55.
                            var impactValue = Math.Round((otherComponent.MgPerMl * requiredMl) / _aquarium.Volume, 2);
                            otherElements.Add($"{otherComponent.Element.Symbol}: +{impactValue:F2} мг/л");
                        }
                    }

                    // Options start unselected. They enter the totals only once they are selected
                    // with a positive dose.
                    var option = new FertilizerOption
                    {
                        Fertilizer = fertilizer,
                        Component = component,
                        RequiredMl = requiredMl,
                        IsSelected = false,
                        IsVisible = true
                    };

                    foreach (var other in otherElements)
                    {
                        option.OtherElements.Add(other);
                    }

                    recommendation.FertilizerOptions.Add(option);
                }
            }

            if (!recommendation.FertilizerOptions.Any())
            {
                _viewModel.Warnings.Add($"Не найдено удобрений, содержащих {element.Name} ({element.Symbol}).");
            }
        }

        /// <summary>
        /// Tries three ways in turn, and the first result that matches wins: by element id, then by
        /// symbol, then by a case-insensitive substring of the element name within the test
        /// parameter. An earlier way always takes precedence, even if a later one would match a
        /// different result.
        /// </summary>
        private WaterTestResult FindTestForElement(Element element)
        {
            if (element == null)
                return null;

            var test = _testResults.FirstOrDefault(tr =>
                tr.TestType?.Element?.Id == element.Id);

            if (test != null)
                return test;

            test = _testResults.FirstOrDefault(tr =>
                tr.TestType?.Element?.Symbol == element.Symbol);

            if (test != null)
                return test;

            test = _testResults.FirstOrDefault(tr =>
                tr.TestType?.Parameter?.ToLower().Contains(element.Name.ToLower()) == true);

            return test;
        }

        private WaterTestResult FindTestForSymbol(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return null;

            // The parameter match is a case-insensitive whole-word test, so "Кальций (Ca)" counts
            // for Ca and a word that merely holds its letters does not; the first result is taken.
            return _testResults.FirstOrDefault(tr =>
                tr.TestType?.Element?.Symbol == symbol ||
                System.Text.RegularExpressions.Regex.IsMatch(tr.TestType?.Parameter ?? "", $@"\b{System.Text.RegularExpressions.Regex.Escape(symbol)}\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Keeps selection in line with a dose the user enters. A positive dose selects the option
        /// and zero or less deselects it. While this window is rescaling doses, that part is
        /// skipped. Every change to the selection or the dose, including a rescale, then queues a
        /// full recalculation at Background priority. Several changes in a row therefore queue
        /// several passes, each working from the state at its turn.
        /// </summary>
        private void OnFertilizerOptionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is FertilizerOption option))
                return;

            if (e.PropertyName == nameof(FertilizerOption.RequiredMl) && !_isRescalingOptions)
            {
                if (option.RequiredMl > 0 && !option.IsSelected)
                {
                    option.IsSelected = true;
                }
                else if (option.RequiredMl <= 0 && option.IsSelected)
                {
                    option.IsSelected = false;
                }
            }

            if (e.PropertyName == nameof(FertilizerOption.IsSelected) ||
                e.PropertyName == nameof(FertilizerOption.RequiredMl))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RecalculateWithSelectedFertilizers();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// One recalculation pass. The order matters: selected concentrations first, then each
        /// deficit, which reads them, then visibility, which depends on the new deficits, and last
        /// the view model's list of selections. An exception stops the pass where it is, with no
        /// message.
        /// </summary>
        private void RecalculateWithSelectedFertilizers()
        {
            try
            {
                UpdateSelectedFertilizersConcentrations();

                foreach (var recommendation in _viewModel.ElementRecommendations)
                {
                    RecalculateElementDeficit(recommendation);
                }

                UpdateFertilizersVisibility();

                _viewModel.UpdateSelectedFertilizers();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the element-id-to-concentration map from all selected options with a positive
        /// dose. Every component of a chosen product counts, not only the one it was picked for. So
        /// a product chosen for one element also lowers the deficit of the others it contains.
        /// </summary>
        private void UpdateSelectedFertilizersConcentrations()
        {
            _selectedFertilizersConcentrations.Clear();

            var selectedFertilizers = _viewModel.ElementRecommendations
                .SelectMany(er => er.FertilizerOptions)
                .Where(fo => fo.IsSelected && fo.RequiredMl > 0)
                .ToList();

            foreach (var option in selectedFertilizers)
            {
                if (option.Fertilizer?.Components != null)
                {
                    foreach (var component in option.Fertilizer.Components)
                    {
                        if (component.ElementId > 0 && component.MgPerMl > 0)
                        {
                            var concentrationAdded = (component.MgPerMl * option.RequiredMl) / _viewModel.Volume;

                            if (!_selectedFertilizersConcentrations.ContainsKey(component.ElementId))
                            {
                                _selectedFertilizersConcentrations[component.ElementId] = 0;
                            }

                            _selectedFertilizersConcentrations[component.ElementId] += concentrationAdded;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The current value becomes test plus logged plus selected additions. For example, a test
        /// of 7, nothing logged and 2 from selections against a target of 10 leave a deficit of 1.
        /// That deficit is then used to resize the unselected options.
        /// </summary>
        private void RecalculateElementDeficit(ElementRecommendation recommendation)
        {
            if (recommendation.Element?.Id == null)
                return;

            var addedFromSelected = _selectedFertilizersConcentrations.GetValueOrDefault(
                recommendation.Element.Id, 0);

            var newTotal = recommendation.ValueFromTest + recommendation.ValueAdded + addedFromSelected;

            recommendation.CurrentValue = Math.Round(newTotal, 2);
            recommendation.Deficit = Math.Round(recommendation.TargetValue - newTotal, 2);

            UpdateFertilizerDosagesForElement(recommendation);
        }

        /// <summary>
        /// Only unselected options are resized to the remaining deficit. A chosen dose keeps the
        /// amount the user set. With no remaining deficit, the old amounts stay as they are. For
        /// example, a deficit of 1 in 100 units with 5 mg/ml becomes 20.0 ml.
        /// </summary>
        private void UpdateFertilizerDosagesForElement(ElementRecommendation recommendation)
        {
            if (!recommendation.HasDeficit)
                return;


            foreach (var fertOption in recommendation.FertilizerOptions)
            {
                if (!fertOption.IsSelected && fertOption.Component?.MgPerMl > 0)
                {
                    var newRequiredMl = Math.Round(
                        (recommendation.Deficit * _viewModel.Volume) / fertOption.Component.MgPerMl,
                        1);

                    // The flag is set around the single assignment, so the property change it
                    // raises is not treated as a user entry that would select the option.
                    _isRescalingOptions = true;
                    fertOption.RequiredMl = newRequiredMl;
                    _isRescalingOptions = false;
                }
            }
        }

        /// <summary>
        /// Once an element's deficit counts as covered, only its selected options stay visible;
        /// otherwise all of them are shown.
        /// </summary>
        private void UpdateFertilizersVisibility()
        {
            foreach (var recommendation in _viewModel.ElementRecommendations)
            {
                var isDeficitCovered = recommendation.DeficitCovered;

                foreach (var fertOption in recommendation.FertilizerOptions)
                {
                    fertOption.IsVisible = fertOption.IsSelected || !isDeficitCovered;
                }
            }
        }

        /// <summary>
        /// Clears every selection and dose, shows all options again, and recomputes each element
        /// from the test and logged values alone. The doses are then refilled for the full
        /// deficits.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var recommendation in _viewModel.ElementRecommendations)
            {
                foreach (var fertOption in recommendation.FertilizerOptions)
                {
                    fertOption.IsSelected = false;
                    // This assignment runs without the rescaling flag, so it passes through the
                    // option-change handler the same way as a user's edit.
                    fertOption.RequiredMl = 0;
                    fertOption.IsVisible = true;
                }

                RecalculateElementDeficitWithoutSelections(recommendation);
            }

            _selectedFertilizersConcentrations.Clear();
            _viewModel.UpdateSelectedFertilizers();
        }
        /// <summary>
        /// Like RecalculateElementDeficit but with no selected additions. Every option, selected or
        /// not, gets the dose for the full deficit, or 0 when there is none. The whole loop runs
        /// under the rescaling flag, so none of these assignments selects an option.
        /// </summary>
        private void RecalculateElementDeficitWithoutSelections(ElementRecommendation recommendation)
        {
            if (recommendation.Element?.Id == null)
                return;

            var newTotal = recommendation.ValueFromTest + recommendation.ValueAdded;
            recommendation.CurrentValue = Math.Round(newTotal, 2);
            recommendation.Deficit = Math.Round(recommendation.TargetValue - newTotal, 2);

            _isRescalingOptions = true;
            foreach (var fertOption in recommendation.FertilizerOptions)
            {
                if (recommendation.HasDeficit && fertOption.Component?.MgPerMl > 0)
                {
                    var requiredMl = Math.Round(
                        (recommendation.Deficit * _viewModel.Volume) / fertOption.Component.MgPerMl,
                        1);
                    fertOption.RequiredMl = requiredMl;
                }
                else
                {
                    fertOption.RequiredMl = 0;
                }
            }
            _isRescalingOptions = false;
        }
        /// <summary>
        /// Asks for confirmation and then records one fertilization per fertilizer. Options are
        /// grouped by their Fertilizer key and their doses added. For example, one product chosen
        /// at 5 ml for one element and at 3 ml for another is recorded once, as 8 ml. The records
        /// are added one after another, so a failure part-way shows an error after the earlier
        /// calls have already completed.
        /// </summary>
        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The view model's list is filtered again, so a selected option whose dose has
                // dropped to zero is not recorded.
                var selectedFertilizers = _viewModel.SelectedFertilizers
                    .Where(fo => fo.IsSelected && fo.RequiredMl > 0)
                    .ToList();

                if (!selectedFertilizers.Any())
                {
                    MessageBox.Show(
                        "Не выбрано ни одного удобрения для внесения.",
                        "Внимание",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var groupedFertilizers = selectedFertilizers
                    .GroupBy(fo => fo.Fertilizer)
                    .Select(g => new
                    {
                        Fertilizer = g.Key,
                        TotalMl = g.Sum(fo => fo.RequiredMl),
                        Elements = g.Select(fo => fo.Component.Element?.Name).Distinct().ToList()
                    })
                    .ToList();

                var message = $"Подтвердите внесение следующих удобрений:\n\n";

                foreach (var group in groupedFertilizers)
                {
                    var elementList = string.Join(", ", group.Elements);
                    message += $"{group.Fertilizer.Name}: {group.TotalMl:F1} мл\n";
                    message += $"  (элементы: {elementList})\n\n";
                }

                message += $"В аквариум: {_aquarium.Name} ({_aquarium.Volume} л)";

                var result = MessageBox.Show(
                    message,
                    "Подтверждение внесения",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Anything other than Yes returns without recording, and the window stays open
                // with its selections.
                if (result != MessageBoxResult.Yes)
                    return;

                foreach (var group in groupedFertilizers)
                {
                    var fertilization = new Fertilization
                    {
                        AquariumId = _aquarium.Id,
                        FertilizerId = group.Fertilizer.Id,
                        Amount = group.TotalMl,
                        Note = $"Внесено по рекомендациям калькулятора. " +
                               $"Элементы: {string.Join(", ", group.Elements)}. " +
                               $"Дата: {DateTime.Now:dd.MM.yyyy HH:mm}"
                    };

                    await _maintenanceUseCases.AddFertilizationAsync(fertilization);
                }

                MessageBox.Show(
                    $"Успешно внесено {groupedFertilizers.Count} удобрений в аквариум.",
                    "Готово",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Setting DialogResult to true tells the caller that fertilizations were recorded.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка при внесении удобрений: " + ex.Message,
                    "Ошибка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Ticking the box selects the option. If its dose is zero or less, the dose is first
        /// filled from the element's current deficit. The recalculation is queued at normal
        /// priority, behind the property-change handling this raises.
        /// </summary>
        private void FertilizerCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            var option = checkBox?.DataContext as FertilizerOption;
            if (option != null)
            {
                option.IsSelected = true;

                if (option.RequiredMl <= 0)
                {
                    var recommendation = FindElementRecommendationForOption(option);
                    if (recommendation != null && recommendation.HasDeficit &&
                        option.Component?.MgPerMl > 0)
                    {
                        var calculatedMl = Math.Round(
                            (recommendation.Deficit * _viewModel.Volume) / option.Component.MgPerMl,
                            1);
                        option.RequiredMl = calculatedMl;
                    }
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RecalculateWithSelectedFertilizers();
                }));
            }
        }
        /// <summary>
        /// Unticking only clears the selection; the dose stays and is resized by the next
        /// recalculation, since the option is now unselected.
        /// </summary>
        private void FertilizerCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            var option = checkBox?.DataContext as FertilizerOption;
            if (option != null)
            {
                option.IsSelected = false;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RecalculateWithSelectedFertilizers();
                }));
            }
        }

        /// <summary>
        /// Reads the typed amount into the option's dose and selects or deselects the option to
        /// match, as the option-change handler does. It then queues a recalculation.
        /// </summary>
        private void FertilizerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            var option = textBox?.DataContext as FertilizerOption;

            // Either ',' or '.' is read as the decimal separator, whatever the culture. Text that
            // does not parse is ignored, and the option keeps its previous amount. Text that the
            // binding shows for a rescaled dose is not the user's and is passed over.
            if (option != null && !_isRescalingOptions && ViewModelBase.TryReadNumber(textBox.Text, out double newMl))
            {
                option.RequiredMl = newMl;

                if (newMl > 0 && !option.IsSelected)
                {
                    option.IsSelected = true;
                }
                else if (newMl <= 0 && option.IsSelected)
                {
                    option.IsSelected = false;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RecalculateWithSelectedFertilizers();
                }));
            }
        }

        /// <summary>
        /// Finds the recommendation whose option list holds this option, by the list's Contains;
        /// returns null if none does.
        /// </summary>
        private ElementRecommendation FindElementRecommendationForOption(FertilizerOption option)
        {
            foreach (var recommendation in _viewModel.ElementRecommendations)
            {
                if (recommendation.FertilizerOptions.Contains(option))
                {
                    return recommendation;
                }
            }
            return null;
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the caller that nothing was recorded.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Unsubscribing drops the view model's reference to this window through the handler, so a
        /// view model that outlives the window keeps no route back to it.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.FertilizerOptionChanged -= OnFertilizerOptionChanged;
            }
        }
    }
}
