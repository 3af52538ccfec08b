using AquariumAssistant.Application;
using AquariumAssistant.Infrastructure.Interfaces;
using Dapper;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AquariumAssistant.Tests;

/// <summary>
/// A temp folder and one ApplicationServiceLocator, joined as the program joins them; CreateAsync
/// also creates a new database in the folder.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("aquarium-tests-").FullName;
    public ApplicationServiceLocator Locator { get; } = new();
    public IDatabaseManager Manager => Locator.GetService<IDatabaseManager>();
    public string DatabasePath => PathOf("aquarium.db");

    public string PathOf(string fileName) => Path.Combine(Folder, fileName);

    public T Get<T>() where T : class => Locator.GetService<T>();

    public static async Task<TestDatabase> CreateAsync()
    {
        var database = new TestDatabase();
        Assert.True(await database.Manager.CreateNewDatabaseAsync(database.DatabasePath));
        return database;
    }

    /// <summary>
    /// Runs SQL on a connection of its own to the given file (the current database by default).
    /// </summary>
    public async Task<List<T>> QueryAsync<T>(string sql, object? parameters = null, string? path = null)
    {
        await using var connection = await Manager.CreateConnectionAsync(path ?? DatabasePath);
        return (await connection!.QueryAsync<T>(sql, parameters)).ToList();
    }

    public void Dispose()
    {
        Locator.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
