/*
 * Integration tests of the database manager: seeding, opening, migrating an older schema, creating
 * from a template, backing up, clearing journals and closing. Each test gets its own file from
 * TestDatabase.CreateAsync and disposes it at the end. Use cases come through db.Get, and raw SQL
 * runs through db.QueryAsync, whose path argument can target another file.
 * AddAquariumWithJournalsAsync gives a database one aquarium with one test session and one water
 * change, so the journal checks have rows to lose.
 */
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;

namespace AquariumAssistant.Tests;

public class DatabaseManagerTests
{
    [Fact]
    public async Task NewDatabaseHoldsTheDefaultReferenceDataAndBothMigrations()
    {
        using var db = await TestDatabase.CreateAsync();

        // A freshly created database becomes the current one.
        Assert.Equal(db.DatabasePath, db.Manager.CurrentDatabasePath);
        // Other tests also rely on these seed counts: 14 test types, 14 elements and 8
        // fertilizers. For example, the deletion tests expect 14 to return.
        Assert.Equal(14, (await db.Get<WaterTestUseCases>().GetAllTestTypesAsync()).Count());
        Assert.Equal(14, (await db.Get<ElementUseCases>().GetAllAsync()).Count);

        var fertilizers = await db.Get<FertilizerUseCases>().GetAllFertilizers();
        Assert.Equal(8, fertilizers.Count);
        var saltpeter = fertilizers.Single(f => f.Name == "Калиевая селитра (KNO₃)");
        // Order sorts the symbols, so the check does not depend on the order in which the use case
        // returns rows.
        Assert.Equal(["K", "NO₃"], saltpeter.Components.Select(c => c.Element.Symbol).Order());

        var profile = Assert.Single(await db.Get<ProfileUseCases>().GetAllAsync());
        Assert.Equal("Пробный", profile.Name);
        Assert.Equal(["Fe", "K", "NO₃", "PO₄"], profile.ProfileElements.Select(e => e.Element.Symbol).Order());

        // A new file records both migration names. The migration test deletes one of these rows to
        // make the next open apply that migration again.
        var migrations = await db.QueryAsync<string>("SELECT Name FROM MigrationHistory ORDER BY Name");
        Assert.Equal(["Migration_001_AddElementsTable", "Migration_002_AddProfilesTable"], migrations);
    }

    [Fact]
    public async Task OpenReopensACreatedFileAndRefusesAFileThatIsNoDatabase()
    {
        using var db = await TestDatabase.CreateAsync();
        // Closing first means the reopen starts with no database open.
        db.Manager.CloseDatabase();

        Assert.True(await db.Manager.OpenDatabaseAsync(db.DatabasePath));
        Assert.True(db.Manager.IsDatabaseAvailable);

        // PathOf gives the path for an extra file used only by this test.
        var textFile = db.PathOf("notes.db");
        await File.WriteAllTextAsync(textFile, "это не база данных");
        // A file holding plain text is refused.
        Assert.False(await db.Manager.OpenDatabaseAsync(textFile));
        Assert.False(db.Manager.IsDatabaseAvailable);
        // After the failed open no database is available, yet the last path still names the file
        // that opened successfully, not the text file.
        Assert.Equal(db.DatabasePath, db.Manager.GetLastDatabasePath());
    }

    [Fact]
    public async Task OpenMigratesEveryComponentOfAnOlderFile()
    {
        using var db = await TestDatabase.CreateAsync();
        var fertilizers = await db.Get<FertilizerUseCases>().GetAllFertilizers();
        // The ids are read from the seed, so the raw SQL below attaches components to real
        // fertilizers.
        var sulfate = fertilizers.Single(f => f.Name == "Сульфат калия (K₂SO₄)").Id;
        var iron = fertilizers.Single(f => f.Name == "Хелат железа (Fe DTPA)").Id;
        // The file as it was before the first migration: components name their element in text.
        await db.QueryAsync<int>("""
            DELETE FROM MigrationHistory WHERE Name = 'Migration_001_AddElementsTable';
            DROP TABLE FertilizerComponents;
            CREATE TABLE FertilizerComponents (Id INTEGER PRIMARY KEY AUTOINCREMENT, FertilizerId INTEGER NOT NULL,
                ElementName TEXT NOT NULL, MgPerMl REAL NOT NULL, CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP);
            INSERT INTO FertilizerComponents (FertilizerId, ElementName, MgPerMl)
            VALUES (@sulfate, 'K', 44.9), (@sulfate, 'Сера', 18.4), (@iron, 'Железо (хелат)', 5);
            """, new { sulfate, iron });
        // Closing and then reopening is the step that has to run the removed migration.
        db.Manager.CloseDatabase();

        Assert.True(await db.Manager.OpenDatabaseAsync(db.DatabasePath));

        var migrated = await db.Get<FertilizerUseCases>().GetAllFertilizers();
        // Each text name maps to an element: 'K' stays K, 'Сера' becomes S, and the MgPerMl values
        // are kept, here 44.9 and 18.4.
        Assert.Equal([("K", 44.9), ("S", 18.4)],
            migrated.Single(f => f.Id == sulfate).Components.Select(c => (c.Element.Symbol, c.MgPerMl)).Order());
        // 'Железо (хелат)' becomes Fe with 5. Single also asserts that no extra component appears
        // for the iron fertilizer.
        Assert.Equal(("Fe", 5.0), migrated.Single(f => f.Id == iron).Components.Select(c => (c.Element.Symbol, c.MgPerMl)).Single());
    }

    [Fact]
    public async Task NewDatabaseFromTemplateKeepsReferenceListsAndEmptiesJournals()
    {
        using var db = await TestDatabase.CreateAsync();
        var aquariumId = await AddAquariumWithJournalsAsync(db);
        var newPath = db.PathOf("from-template.db");

        // True means the copy succeeded and the new file became current, which the next assertion
        // checks.
        Assert.True(await db.Manager.CreateDatabaseFromTemplateAsync(newPath, db.DatabasePath));

        Assert.Equal(newPath, db.Manager.CurrentDatabasePath);
        // Aquariums, fertilizers and test types survive the copy.
        Assert.Equal("Тестовый", Assert.Single(await db.Get<AquariumUseCases>().GetAllAquariums()).Name);
        Assert.Equal(8, (await db.Get<FertilizerUseCases>().GetAllFertilizers()).Count);
        Assert.Equal(14, (await db.Get<WaterTestUseCases>().GetAllTestTypesAsync()).Count());
        // Journal reads through the new current database find nothing.
        Assert.Empty(await db.Get<WaterTestUseCases>().GetTestSessionsAsync(aquariumId));
        Assert.Empty(await db.Get<MaintenanceUseCases>().GetAllMaintenancesAsync(aquariumId));
        // The template itself keeps its journals.
        Assert.Single(await db.QueryAsync<int>("SELECT Id FROM Maintenances", path: db.DatabasePath));
    }

    [Fact]
    public async Task TemplateThatIsMissingOrTheNewFileItselfCreatesNothing()
    {
        using var db = await TestDatabase.CreateAsync();
        var newPath = db.PathOf("from-template.db");

        // A missing template fails without leaving even a partial new file.
        Assert.False(await db.Manager.CreateDatabaseFromTemplateAsync(newPath, db.PathOf("missing.db")));
        Assert.False(File.Exists(newPath));

        // The file chosen for the new database is the template: the failed copy leaves it as it was.
        Assert.False(await db.Manager.CreateDatabaseFromTemplateAsync(db.DatabasePath, db.DatabasePath));
        Assert.True(await db.Manager.OpenDatabaseAsync(db.DatabasePath));
    }

    [Fact]
    public async Task BackupOpensAndHoldsTheSameAquariums()
    {
        using var db = await TestDatabase.CreateAsync();
        await AddAquariumWithJournalsAsync(db);
        var backupPath = db.PathOf("aquarium.db.backup");

        Assert.True(await db.Manager.BackupDatabaseAsync(backupPath));

        // Opening the backup makes it current, so the aquarium query below reads the copy.
        Assert.True(await db.Manager.OpenDatabaseAsync(backupPath));
        Assert.Equal("Тестовый", Assert.Single(await db.Get<AquariumUseCases>().GetAllAquariums()).Name);
    }

    [Fact]
    public async Task ClearJournalsEmptiesTestsAndMaintenanceButKeepsAquariums()
    {
        using var db = await TestDatabase.CreateAsync();
        var aquariumId = await AddAquariumWithJournalsAsync(db);

        // Reports true while a database is open. The close test shows false when none is open.
        Assert.True(await db.Manager.ClearJournalTablesAsync());

        Assert.Empty(await db.Get<WaterTestUseCases>().GetTestSessionsAsync(aquariumId));
        Assert.Empty(await db.Get<MaintenanceUseCases>().GetAllMaintenancesAsync(aquariumId));
        // Aquariums are not journal rows, so they stay.
        Assert.Single(await db.Get<AquariumUseCases>().GetAllAquariums());
    }

    [Fact]
    public async Task CloseLeavesNoDatabaseButRemembersTheLastPath()
    {
        using var db = await TestDatabase.CreateAsync();

        db.Manager.CloseDatabase();

        Assert.False(db.Manager.IsDatabaseAvailable);
        Assert.Equal(db.DatabasePath, db.Manager.GetLastDatabasePath());
        // With nothing open, the clear reports false instead of throwing.
        Assert.False(await db.Manager.ClearJournalTablesAsync());
        // Use cases, by contrast, throw InvalidOperationException when no database is open.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Get<AquariumUseCases>().GetAllAquariums());
    }

    /// <summary>
    /// Adds one aquarium, one test session using the first seeded test type, and one water change,
    /// then returns the aquarium id. AddAquarium must fill aquarium.Id, because the later calls use
    /// it.
    /// </summary>
    private static async Task<int> AddAquariumWithJournalsAsync(TestDatabase db)
    {
        var aquarium = new Aquarium { Name = "Тестовый", Volume = 100, DefaultWaterChangePercent = 30 };
        await db.Get<AquariumUseCases>().AddAquarium(aquarium);
        var testType = (await db.Get<WaterTestUseCases>().GetAllTestTypesAsync()).First();
        await db.Get<WaterTestUseCases>().SaveTestSessionAsync(aquarium.Id,
            [new WaterTestResult { TestTypeId = testType.Id, Value = 7 }], "замер");
        await db.Get<MaintenanceUseCases>().AddWaterChangeAsync(
            new WaterChange { AquariumId = aquarium.Id, WaterChangePercent = 30, Note = "подмена" });
        return aquarium.Id;
    }
}
