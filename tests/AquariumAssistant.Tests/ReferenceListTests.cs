/*
 * Integration tests of the reference lists: aquariums, elements, fertilizers with their
 * components, test types, and profiles with their element rows. Each case adds, reads back,
 * updates and deletes on a fresh seeded database. The tests check that child rows follow their
 * parent and that the seed counts return once the added row is deleted.
 */
using AquariumAssistant.Application.UseCases;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;

namespace AquariumAssistant.Tests;

public class ReferenceListTests
{
    [Fact]
    public async Task AquariumsAreAddedUpdatedWithAProfileAndDeleted()
    {
        using var db = await TestDatabase.CreateAsync();
        var aquariums = db.Get<AquariumUseCases>();
        var profile = Assert.Single(await db.Get<ProfileUseCases>().GetAllAsync());

        // A ProfileId of 0 is the no-profile choice. It is stored as null, and no Profile is
        // loaded.
        var aquarium = new Aquarium { Name = "Травник", Volume = 120, DefaultWaterChangePercent = 25, ProfileId = 0 };
        await aquariums.AddAquarium(aquarium);
        var stored = await aquariums.GetAquariumById(aquarium.Id);
        Assert.Null(stored.ProfileId);
        Assert.Null(stored.Profile);

        aquarium.Volume = 150;
        aquarium.ProfileId = profile.Id;
        await aquariums.UpdateAquarium(aquarium);
        var listed = Assert.Single(await aquariums.GetAllAquariums());
        Assert.Equal(150, listed.Volume);
        // The listed aquarium carries its Profile, loaded with its ProfileElements.
        Assert.Equal("Пробный", listed.Profile!.Name);
        // All four seeded profile rows (Fe, K, NO₃ and PO₄) come with their Element.
        Assert.Equal(4, listed.Profile.ProfileElements.Count(e => e.Element != null));

        await aquariums.DeleteAquarium(aquarium.Id);
        Assert.Empty(await aquariums.GetAllAquariums());
    }

    [Fact]
    public async Task ElementsAreAddedFoundBySymbolUpdatedAndDeleted()
    {
        using var db = await TestDatabase.CreateAsync();
        var elements = db.Get<ElementUseCases>();

        // AddAsync returns the id of the new element.
        var id = await elements.AddAsync(new Element { Symbol = "Se", Name = "Селен" });
        var found = await elements.GetBySymbolAsync("Se");
        Assert.Equal(id, found.Id);

        found.Name = "Селен (следы)";
        await elements.UpdateAsync(found);
        Assert.Equal("Селен (следы)", (await elements.GetByIdAsync(id)).Name);

        await elements.DeleteAsync(id);
        // A symbol that matches nothing gives null rather than an exception.
        Assert.Null(await elements.GetBySymbolAsync("Se"));
        // The count is back to the 14 seeded elements.
        Assert.Equal(14, (await elements.GetAllAsync()).Count);
    }

    [Fact]
    public async Task FertilizersKeepTheirComponents()
    {
        using var db = await TestDatabase.CreateAsync();
        var fertilizers = db.Get<FertilizerUseCases>();
        var elements = db.Get<ElementUseCases>();
        var iron = await elements.GetBySymbolAsync("Fe");
        var potassium = await elements.GetBySymbolAsync("K");
        var boron = await elements.GetBySymbolAsync("B");

        var fertilizer = new Fertilizer
        {
            Name = "Самомес",
            Components = [new FertilizerComponent { ElementId = iron.Id, MgPerMl = 1.5 }]
        };
        // The same object is passed to UpdateFertilizer below, so its Id must equal the returned
        // id for the read-back check to pass.
        var id = await fertilizers.AddFertilizer(fertilizer);

        // Replacing the Components list and updating removes the iron row and stores potassium in
        // its place.
        fertilizer.Components = [new FertilizerComponent { ElementId = potassium.Id, MgPerMl = 10 }];
        await fertilizers.UpdateFertilizer(fertilizer);
        var component = Assert.Single((await fertilizers.GetFertilizerById(id)).Components);
        Assert.Equal(("K", 10.0), (component.Element.Symbol, component.MgPerMl));
        // The search by element follows the stored components, so the fertilizer moves from the
        // iron list to the potassium list.
        Assert.Contains(await fertilizers.GetFertilizerByElement(potassium.Id), f => f.Id == id);
        Assert.DoesNotContain(await fertilizers.GetFertilizerByElement(iron.Id), f => f.Id == id);

        // Adds a single component by fertilizer id, without going through the update path.
        await fertilizers.AddComponentToFertilizer(id, new FertilizerComponent { ElementId = boron.Id, MgPerMl = 0.2 });
        var components = await fertilizers.GetFertilizerComponents(id);
        Assert.Equal(["B", "K"], components.Select(c => c.Element.Symbol).Order());
        // The window's combo boxes find each stored element among those read by GetAllAsync.
        var availableElements = new System.Collections.ObjectModel.ObservableCollection<Element>(await elements.GetAllAsync());
        // Contains compares Element records by value, so it finds matching elements in a
        // separately read list.
        Assert.All((await fertilizers.GetAllFertilizers()).SelectMany(f => f.Components), c => Assert.Contains(c.Element, availableElements));
        // Components are removed by their own row id, not by element.
        await fertilizers.RemoveComponentFromFertilizer(components.Single(c => c.Element.Symbol == "B").Id);
        Assert.Single(await fertilizers.GetFertilizerComponents(id));

        await fertilizers.DeleteFertilizer(id);
        Assert.Null(await fertilizers.GetFertilizerById(id));
        // Deleting the fertilizer also removes its component rows.
        Assert.Empty(await db.QueryAsync<int>("SELECT Id FROM FertilizerComponents WHERE FertilizerId = @id", new { id }));
    }

    [Fact]
    public async Task TestTypesAreAddedOnlyOnceByParameterUpdatedAndDeleted()
    {
        using var db = await TestDatabase.CreateAsync();
        var waterTests = db.Get<WaterTestUseCases>();
        var boron = await db.Get<ElementUseCases>().GetBySymbolAsync("B");

        var testType = new TestType { Parameter = "Бор (B)", Unit = "мг/л", RecommendedMin = 0.01, ElementId = boron.Id };
        await waterTests.AddTestTypeAsync(testType);
        // A second test type with the same Parameter is refused with InvalidOperationException,
        // whatever its other fields are.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            waterTests.AddTestTypeAsync(new TestType { Parameter = "Бор (B)", Unit = "мг/л" }));

        testType.RecommendedMax = 0.05;
        // The update keeps the id and stores the upper bound 0.05 set after the first save.
        await waterTests.UpdateTestTypeAsync(testType);
        var stored = (await waterTests.GetAllTestTypesAsync()).Single(t => t.Id == testType.Id);
        // The stored test type comes back with its Element loaded.
        Assert.Equal((0.01, 0.05, "B"), (stored.RecommendedMin, stored.RecommendedMax, stored.Element!.Symbol));

        await waterTests.DeleteTestTypeAsync(testType.Id);
        // Only the 14 seeded test types remain.
        Assert.Equal(14, (await waterTests.GetAllTestTypesAsync()).Count());
    }

    [Fact]
    public async Task ProfileUpdateRemovesChangesAndAddsElementRows()
    {
        using var db = await TestDatabase.CreateAsync();
        var profiles = db.Get<ProfileUseCases>();
        var elements = db.Get<ElementUseCases>();
        var iron = await elements.GetBySymbolAsync("Fe");
        var potassium = await elements.GetBySymbolAsync("K");
        var magnesium = await elements.GetBySymbolAsync("Mg");

        var profile = new Profile
        {
            Name = "Травник",
            ProfileElements =
            [
                new ProfileElement { ElementId = iron.Id, Amount = 0.1 },
                new ProfileElement { ElementId = potassium.Id, Amount = 5 }
            ]
        };
        var id = await profiles.AddAsync(profile);

        var loaded = await profiles.GetByIdAsync(id);
        // One UpdateAsync call must delete the iron row, change potassium from 5 to 10 and insert
        // magnesium.
        loaded.ProfileElements.RemoveAll(e => e.ElementId == iron.Id);
        loaded.ProfileElements.Single().Amount = 10;
        loaded.ProfileElements.Add(new ProfileElement { ElementId = magnesium.Id, Amount = 3 });
        await profiles.UpdateAsync(loaded);

        var updated = await profiles.GetByIdAsync(id);
        Assert.Equal([("K", 10.0), ("Mg", 3.0)],
            updated.ProfileElements.Select(e => (e.Element.Symbol, e.Amount)).OrderBy(e => e.Symbol));

        await profiles.DeleteAsync(id);
        Assert.Null(await profiles.GetByIdAsync(id));
        // Deleting the profile also removes its element rows.
        Assert.Empty(await db.QueryAsync<int>("SELECT Id FROM ProfileElements WHERE ProfileId = @id", new { id }));
    }
}
