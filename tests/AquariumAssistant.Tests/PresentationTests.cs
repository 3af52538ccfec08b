/*
 * Tests of the start path and of view model rules, most of them without a database. The start case
 * builds its own service locator and runs the migration step before opening a database. The other
 * cases cover note parsing, dose text and recalculation requests, editing a water test row, the
 * UFE hardness group and its formula, and how the fertilization recommendation forwards option
 * changes.
 */
using System.ComponentModel;
using AquariumApp.ViewModels;
using AquariumAssistant.Application;
using AquariumAssistant.Application.Services;
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Presentation.ViewModels;

namespace AquariumAssistant.Tests;

/// <summary>
/// The start, and the rules of the view models that the windows rest on.
/// </summary>
public class PresentationTests
{
    [Fact]
    public async Task StartRunsTheMigrationStepOfTheLastDatabase()
    {
        using var db = await TestDatabase.CreateAsync();

        // The next start of the program builds a locator of its own.
        using var locator = new ApplicationServiceLocator();

        // The migration step runs before any database is opened, as at start.
        Assert.True(locator.GetService<AppUpdater>().PerformMigrations());
        // The locator's manager opens the file that TestDatabase created.
        Assert.True(await locator.GetService<Infrastructure.Interfaces.IDatabaseManager>().OpenDatabaseAsync(db.DatabasePath));
        // Use cases from the same locator read the database it just opened.
        Assert.Single(await locator.GetService<ProfileUseCases>().GetAllAsync());
    }

    [Fact]
    public void MaintenanceNoteGivesBackWhatTheWindowWroteIntoIt()
    {
        // Parsing needs only Note. LogType is set here just to check the two selection flags.
        var waterChange = new MaintenanceViewModel { LogType = "Подмена", Note = "Цель: снизить нитраты. раз в неделю" };
        Assert.True(waterChange.IsWaterChangeSelected);
        Assert.False(waterChange.IsCO2Selected);
        waterChange.ParseNoteForWaterChange();
        Assert.Equal(("снизить нитраты", "раз в неделю"), (waterChange.Reason, waterChange.Note));

        var co2 = new MaintenanceViewModel { LogType = "CO2", Note = "Концентрация кислоты: 50%. " };
        Assert.True(co2.IsCO2Selected);
        co2.ParseNoteForCO2();
        // The end marker is the last thing in this note, so the remaining Note is empty.
        Assert.Equal(("50", ""), (co2.CO2AcidPercent, co2.Note));

        var plain = new MaintenanceViewModel { LogType = "Подмена", Note = "без цели" };
        plain.ParseNoteForWaterChange();
        // A note without the prefix stays whole, and Reason stays empty.
        Assert.Equal(("", "без цели"), (plain.Reason, plain.Note));
    }

    [Fact]
    public void DoseAmountReadsEitherSeparatorAndAsksForARecalculation()
    {
        var dose = new FertilizationViewModel();
        var requests = 0;
        dose.RequestCalculationUpdate += () => requests++;

        // Both comma and dot are read as the decimal separator, giving 2.5 either way.
        dose.Amount = "2,5";
        Assert.Equal(2.5, dose.AmountValue);
        dose.Amount = "2.5";
        Assert.Equal(2.5, dose.AmountValue);
        dose.AquariumId = 1;
        dose.FertilizerId = 3;
        dose.Note = "не влияет";
        // The two Amount sets, AquariumId and FertilizerId each request a recalculation, but Note
        // does not: four requests in all.
        Assert.Equal(4, requests);

        dose.Amount = "мало";
        // Text that is not a number gives an AmountValue of 0.
        Assert.Equal(0, dose.AmountValue);
    }

    [Fact]
    public void EditedWaterTestRowTakesTheNewValueAndTypeOnlyWhenFinished()
    {
        // ph has no Unit while kh has one, so the range text after the type change ends in °dH.
        var ph = new TestType { Id = 2, Parameter = "Кислотность (pH)", RecommendedMin = 6.5, RecommendedMax = 7.5 };
        var kh = new TestType { Id = 4, Parameter = "Жёсткость временная (KH)", Unit = "°dH", RecommendedMin = 3, RecommendedMax = 6 };
        var viewModel = new WaterTestViewModel { TestTypes = [ph, kh] };
        viewModel.LoadFromDomainModels([new WaterTestResult { Id = 7, TestTypeId = ph.Id, TestType = ph, Value = 7.2 }]);
        var row = Assert.Single(viewModel.TestResults);

        // Loads the row's type and value into the editor fields; the row itself is not changed
        // until editing finishes.
        viewModel.StartEditing(row);
        Assert.Equal((true, ph, 7.2), (viewModel.IsEditing, viewModel.SelectedTestType, double.Parse(viewModel.Value)));
        viewModel.Value = "9";
        // Cancelling discards the typed 9, and the row keeps 7.2.
        viewModel.CancelEditing();
        Assert.Equal((false, 7.2), (viewModel.IsEditing, row.Value));

        viewModel.StartEditing(row);
        viewModel.SelectedTestType = kh;
        // A comma decimal is accepted here too, giving 4.5.
        viewModel.Value = "4,5";
        // Writes the type and value back into the same row, keeping its Id 7, and recomputes
        // RangeInfo from the new type.
        viewModel.FinishEditing();
        Assert.False(viewModel.IsEditing);
        Assert.Null(viewModel.EditingTestResult);
        var result = Assert.Single(viewModel.GetDomainModels());
        Assert.Equal((7, kh.Id, 4.5), (result.Id, result.TestTypeId, result.Value));
        Assert.Equal("3 - 6 °dH", row.RangeInfo);
    }

    [Fact]
    public async Task UfeGroupOfTheWaterTestWindowAddsStoredGhCaAndMgRowsThatSaveStores()
    {
        using var db = await TestDatabase.CreateAsync();
        var aquarium = new Aquarium { Name = "UFE", Volume = 50, DefaultWaterChangePercent = 20 };
        await db.Get<AquariumUseCases>().AddAquarium(aquarium);
        var waterTests = db.Get<WaterTestUseCases>();
        var viewModel = new WaterTestViewModel { TestTypes = [.. await waterTests.GetAllTestTypesAsync()] };
        // The group is offered as an extra list entry with Id -1, added only to this view model's
        // list.
        viewModel.TestTypes.Add(new TestType { Id = -1, Parameter = "UFE GH/Ca/Mg (комплексный)" });

        viewModel.UfeGhTitrantRemainder = "60";
        // An unreadable Ca remainder makes the add do nothing.
        viewModel.UfeCaTitrantRemainder = "abc";
        viewModel.AddUfeTestToResults();
        Assert.Empty(viewModel.TestResults);

        viewModel.UfeCaTitrantRemainder = "80";
        // This add and the next both produce rows, yet the saved session ends up with one GH, one
        // Ca and one Mg result, so the second set replaces the first.
        viewModel.AddUfeTestToResults();
        viewModel.UfeCaTitrantRemainder = "70";
        viewModel.AddUfeTestToResults();
        await waterTests.SaveTestSessionAsync(aquarium.Id, viewModel.GetDomainModels(), "UFE");

        var session = Assert.Single(await waterTests.GetTestSessionsAsync(aquarium.Id));
        // With remainders 60 and 70 at normal hardness, the result is GH 8, Ca 42.9 and Mg 8.71.
        Assert.Equal(
            [("Жёсткость общая (GH)", 8.0), ("Кальций (Ca)", 42.9), ("Магний (Mg)", 8.71)],
            session.Results.Select(r => (r.TestType.Parameter, r.Value)).OrderBy(r => r.Parameter));
    }

    [Fact]
    public void UfeFormulaDoublesTheGhFactorForHighHardness()
    {
        // Same remainders as the group test above. With high hardness GH doubles from 8 to 16, Ca
        // stays 42.9 and Mg rises to 43.59.
        var high = UfeGhCaMgTestViewModel.Calculate("60", "70", isHighHardness: true);

        Assert.Equal((16.0, 42.9, 43.59), (high.Gh, high.Ca, high.Mg));
        // A GH remainder of 100 yields no rows, even when a GH test type is present.
        Assert.Empty(UfeGhCaMgTestViewModel.ToTestResults(UfeGhCaMgTestViewModel.Calculate("100", "70", false),
            [new TestType { Id = 3, Parameter = "Жёсткость общая (GH)" }], 0));
    }

    [Fact]
    public void RecommendationForwardsOptionChangesAndListsTheChosenFertilizers()
    {
        // Volume is read from the Aquarium, 80 here.
        var viewModel = new FertilizationRecommendationViewModel { Aquarium = new Aquarium { Volume = 80 } };
        var chosen = new FertilizerOption { Fertilizer = new Fertilizer { Name = "Калий" }, RequiredMl = 5 };
        var unchosen = new FertilizerOption { Fertilizer = new Fertilizer { Name = "Железо" }, RequiredMl = 2 };
        var recommendation = new ElementRecommendation { Deficit = 0.5, FertilizerOptions = { chosen, unchosen } };
        viewModel.ElementRecommendations.Add(recommendation);
        viewModel.UpdateDeficiencies();
        // The second call must not subscribe to the options again; the assertion below expects
        // each change to be reported once.
        viewModel.UpdateDeficiencies();
        var changes = new List<(object?, string?)>();
        viewModel.FertilizerOptionChanged += (sender, e) => changes.Add((sender, e.PropertyName));

        chosen.IsSelected = true;
        unchosen.RequiredMl = 3;
        // Each event carries the option itself as sender and the changed property name.
        Assert.Equal([(chosen, nameof(FertilizerOption.IsSelected)), (unchosen, nameof(FertilizerOption.RequiredMl))], changes);

        viewModel.UpdateSelectedFertilizers();
        // Only the option with IsSelected set is listed.
        Assert.Equal([chosen], viewModel.SelectedFertilizers);
        chosen.RequiredMl = 0;
        viewModel.UpdateSelectedFertilizers();
        // Setting RequiredMl to 0 drops the selected option from the list.
        Assert.Empty(viewModel.SelectedFertilizers);

        // A Deficit of 0.5 is a deficit not yet covered.
        Assert.Equal((80, true, false), (viewModel.Volume, recommendation.HasDeficit, recommendation.DeficitCovered));
        recommendation.Deficit = 0.01;
        // At 0.01 the deficit counts as covered.
        Assert.True(recommendation.DeficitCovered);

        viewModel.Clear();
        chosen.IsSelected = false;
        // Setting RequiredMl to 0 was the third event. After Clear, the IsSelected change is no
        // longer forwarded, so the count stays at 3.
        Assert.Equal(3, changes.Count);
        Assert.Empty(viewModel.ElementRecommendations);
    }
}
