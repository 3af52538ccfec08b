/*
 * Integration tests of the water test journal and the maintenance log, each on a fresh database.
 * The water test case takes one aquarium through save, list, lookup by result id, update, deleting
 * one result and deleting a session. A raw SQL step backdates the first session so the order of
 * the two sessions is known. The other cases check that a bad test type id aborts the whole save,
 * and cover fertilization, water change, CO2 and general entries plus the date filter.
 */
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;
using Microsoft.Data.Sqlite;

namespace AquariumAssistant.Tests;

public class JournalTests
{
    [Fact]
    public async Task WaterTestSessionsAreSavedListedFoundUpdatedAndDeleted()
    {
        using var db = await TestDatabase.CreateAsync();
        var aquariumId = await AddAquariumAsync(db);
        var waterTests = db.Get<WaterTestUseCases>();
        var types = (await waterTests.GetAllTestTypesAsync()).ToList();
        var ph = types.Single(t => t.Parameter == "Кислотность (pH)");
        var nitrate = types.Single(t => t.Parameter == "Нитрат (NO₃)");
        var potassium = types.Single(t => t.Parameter == "Калий (K)");

        await waterTests.SaveTestSessionAsync(aquariumId, [new WaterTestResult { TestTypeId = ph.Id, Value = 7.1 }], "первый");
        // Moves every existing session, which is only the first one, back by a day. Newest-first
        // ordering then cannot depend on equal timestamps.
        await db.QueryAsync<int>("UPDATE WaterTestSessions SET TestDate = datetime('now', '-1 day')");
        await waterTests.SaveTestSessionAsync(aquariumId,
            [new WaterTestResult { TestTypeId = ph.Id, Value = 6.8 }, new WaterTestResult { TestTypeId = nitrate.Id, Value = 15 }],
            "второй");

        var sessions = (await waterTests.GetTestSessionsAsync(aquariumId)).ToList();
        // Sessions come back newest first.
        Assert.Equal(["второй", "первый"], sessions.Select(s => s.Note));
        var latest = sessions[0];
        // Each result carries its loaded TestType, since Parameter is read through it.
        Assert.Equal(["Кислотность (pH)", "Нитрат (NO₃)"], latest.Results.Select(r => r.TestType.Parameter).Order());

        var nitrateResult = latest.Results.Single(r => r.TestTypeId == nitrate.Id);
        // A lookup by one result's id returns the whole session it belongs to, here with both
        // results.
        var found = await waterTests.GetTestSessionByTestIdAsync(nitrateResult.Id);
        Assert.Equal((latest.Id, 2), (found.Id, found.Results.Count));

        // The update replaces the result set: pH is dropped, potassium is added and nitrate
        // changes from 15 to 20.
        await waterTests.UpdateTestSessionAsync(latest.Id, aquariumId,
            [new WaterTestResult { TestTypeId = potassium.Id, Value = 12 }, new WaterTestResult { TestTypeId = nitrate.Id, Value = 20 }],
            "исправлен");
        var updated = await waterTests.GetTestSessionByIdAsync(latest.Id);
        Assert.Equal("исправлен", updated.Note);
        // Without Order, this assertion also fixes the order in which the results come back.
        Assert.Equal([("Калий (K)", 12.0), ("Нитрат (NO₃)", 20.0)], updated.Results.Select(r => (r.TestType.Parameter, r.Value)));

        var potassiumResult = updated.Results.Single(r => r.TestTypeId == potassium.Id);
        // Deleting one result leaves its session and the remaining result in place.
        await waterTests.DeleteTestAsync(potassiumResult.Id);
        Assert.Single((await waterTests.GetTestSessionByIdAsync(latest.Id)).Results);

        await waterTests.DeleteTestSessionAsync(latest.Id);
        // A deleted session reads back as null rather than throwing.
        Assert.Null(await waterTests.GetTestSessionByIdAsync(latest.Id));
        // The older session is untouched.
        Assert.Equal("первый", Assert.Single(await waterTests.GetTestSessionsAsync(aquariumId)).Note);
    }

    [Fact]
    public async Task ResultOfAMissingTestTypeIsRefusedAndLeavesNoSession()
    {
        using var db = await TestDatabase.CreateAsync();
        var aquariumId = await AddAquariumAsync(db);
        var waterTests = db.Get<WaterTestUseCases>();

        // A result whose TestTypeId matches no test type is refused, and the error surfaces as
        // SqliteException.
        await Assert.ThrowsAsync<SqliteException>(() =>
            waterTests.SaveTestSessionAsync(aquariumId, [new WaterTestResult { TestTypeId = 999, Value = 1 }], "ошибка"));

        // No session row is left behind, so the session and its results are saved together or not
        // at all.
        Assert.Empty(await waterTests.GetTestSessionsAsync(aquariumId));
    }

    [Fact]
    public async Task MaintenanceEntriesOfEveryKindAreLoggedEditedAndDeleted()
    {
        using var db = await TestDatabase.CreateAsync();
        var aquariumId = await AddAquariumAsync(db);
        var maintenance = db.Get<MaintenanceUseCases>();
        var fertilizers = await db.Get<FertilizerUseCases>().GetAllFertilizers();
        var iron = fertilizers.Single(f => f.Name == "Хелат железа (Fe DTPA)");
        var saltpeter = fertilizers.Single(f => f.Name == "Калиевая селитра (KNO₃)");
        // Set a minute in the past, so the dose logged just afterwards counts as after it.
        var before = DateTime.UtcNow.AddMinutes(-1);

        await maintenance.AddFertilizationAsync(new Fertilization { AquariumId = aquariumId, FertilizerId = iron.Id, Amount = 2, Note = "доза" });
        var dose = Assert.Single(await maintenance.GetFertilizerLogsAsync(aquariumId));
        // The update can change the fertilizer itself, not only the amount and note.
        await maintenance.UpdateFertilizationAsync(new Fertilization
        {
            Id = dose.Id, AquariumId = aquariumId, FertilizerId = saltpeter.Id, Amount = 3.5, Note = "исправлена"
        });
        // The lookup by id also serves fertilization entries, and it fills FertilizerName from the
        // fertilizer now linked.
        var edited = await maintenance.GetMaintenanceByIdAsync(dose.Id);
        Assert.Equal(("Калиевая селитра (KNO₃)", 3.5, "исправлена"), (edited.FertilizerName, edited.Amount, edited.Note));

        // The note uses the window's reason format, though only the percent is checked here.
        await maintenance.AddWaterChangeAsync(new WaterChange { AquariumId = aquariumId, WaterChangePercent = 40, Note = "Цель: чистка." });
        await maintenance.AddCo2GenerationAsync(new Co2Generation { AquariumId = aquariumId, CO2Action = "Запуск", Note = "баллон" });
        await maintenance.AddGeneralMaintenanceAsync(aquariumId, "чистка фильтра");

        Assert.Equal(40, Assert.Single(await maintenance.GetWaterChangesAsync(aquariumId)).WaterChangePercent);
        Assert.Equal("Запуск", Assert.Single(await maintenance.GetCO2MaintenanceAsync(aquariumId)).CO2Action);
        Assert.Equal("чистка фильтра", Assert.Single(await maintenance.GetGeneralMaintenanceAsync(aquariumId)).Note);
        // GetAllMaintenancesAsync lists every kind together, here one entry of each kind.
        Assert.Equal(4, (await maintenance.GetAllMaintenancesAsync(aquariumId)).Count());

        // Only the dose is found after the earlier date, and a date a minute ahead finds nothing.
        Assert.Equal(dose.Id, Assert.Single(await maintenance.GetFertilizationsAfterDateAsync(aquariumId, before)).Id);
        Assert.Empty(await maintenance.GetFertilizationsAfterDateAsync(aquariumId, DateTime.UtcNow.AddMinutes(1)));

        // The shared delete removes a fertilization by its id and leaves the other three entries.
        await maintenance.DeleteMaintenanceAsync(dose.Id);
        Assert.Null(await maintenance.GetMaintenanceByIdAsync(dose.Id));
        Assert.Equal(3, (await maintenance.GetAllMaintenancesAsync(aquariumId)).Count());
    }

    /// <summary>
    /// Adds a plain aquarium and returns the Id that AddAquarium sets on it.
    /// </summary>
    private static async Task<int> AddAquariumAsync(TestDatabase db)
    {
        var aquarium = new Aquarium { Name = "Журнальный", Volume = 60, DefaultWaterChangePercent = 20 };
        await db.Get<AquariumUseCases>().AddAquarium(aquarium);
        return aquarium.Id;
    }
}
