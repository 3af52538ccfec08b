/*
 * Reads and writes profiles and their linked element amounts in a SQLite database through Dapper,
 * taking a fresh open connection from the database manager in each method and disposing it when
 * that method ends. Reads load the profile rows first and then attach their ProfileElements rows,
 * each joined to its Elements row, so callers get populated object graphs. Every write runs in one
 * transaction that commits only after all its statements succeed and is rolled back and rethrown
 * on any exception. UpdateAsync reconciles the submitted element list against the stored rows by
 * deleting, updating and inserting to match.
 */
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;
using Dapper;

namespace AquariumAssistant.Infrastructure.Repositories;

public class ProfileRepository : IProfileRepository
{
    /// <summary>
    /// Supplies a connection per call; the repository holds no connection of its own between calls.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public ProfileRepository(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    public async Task<List<Profile>> GetAllAsync()
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        
        // First get all profiles
        var profiles = (await connection.QueryAsync<Profile>("SELECT * FROM Profiles ORDER BY Name")).ToList();
        
        // Returning early skips the second query, so it never runs with an empty IN list.
        if (!profiles.Any())
            return profiles;
            
        // Then get all profile elements for all profiles
        var elementsDict = new Dictionary<int, List<ProfileElement>>();
        
        // Dapper expands @ProfileIds into one parameter per id, so this single query fetches the
        // links of every loaded profile instead of running one query per profile.
        var sql = @"
                SELECT 
                    pe.*,
                    e.*
                FROM ProfileElements pe
                LEFT JOIN Elements e ON pe.ElementId = e.Id
                WHERE pe.ProfileId IN @ProfileIds";

        var profileIds = profiles.Select(p => p.Id).ToList();
        
        // The mapper attaches each joined Element to its link; splitOn Id marks where the Elements
        // columns begin, and because of the LEFT JOIN a link with no matching Elements row comes
        // back with null element columns.
        var profileElements = await connection.QueryAsync<ProfileElement, Element, ProfileElement>(
            sql,
            (profileElement, element) =>
            {
                profileElement.Element = element;
                return profileElement;
            },
            new { ProfileIds = profileIds },
            splitOn: "Id"
        );

        // Group elements by profile ID
        foreach (var profileElement in profileElements)
        {
            // For link rows with ProfileId 1, 1, 2 this builds {1: [a, b], 2: [c]}, keeping rows
            // in the order the query returned them, which has no ORDER BY.
            if (!elementsDict.TryGetValue(profileElement.ProfileId, out var profileElementsList))
            {
                profileElementsList = new List<ProfileElement>();
                elementsDict[profileElement.ProfileId] = profileElementsList;
            }
            profileElementsList.Add(profileElement);
        }

        // Assign elements to their respective profiles
        foreach (var profile in profiles)
        {
            if (elementsDict.TryGetValue(profile.Id, out var elements))
            {
                profile.ProfileElements = elements;
            }
            else
            {
                // Profiles without links get an empty list, so callers can iterate ProfileElements
                // without a null check.
                profile.ProfileElements = new List<ProfileElement>();
            }
        }

        return profiles;
    }

    public async Task<Profile?> GetByIdAsync(int id)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var profileSql = "SELECT * FROM Profiles WHERE Id = @Id";
        // No row with this id yields null, and the element query is then skipped.
        var profile = await connection.QueryFirstOrDefaultAsync<Profile>(profileSql, new { Id = id });
        
        if (profile == null)
            return null;

        // Then, get the profile elements for this profile with their associated elements
        var sql = @"
                SELECT 
                    pe.*,
                    e.*
                FROM ProfileElements pe
                LEFT JOIN Elements e ON pe.ElementId = e.Id
                WHERE pe.ProfileId = @ProfileId";
        
        var profileElements = await connection.QueryAsync<ProfileElement, Element, ProfileElement>(
            sql,
            (profileElement, element) =>
            {
                profileElement.Element = element;
                return profileElement;
            },
            new { ProfileId = id },
            splitOn: "Id"
        );

        // Empty when the profile has no links, never null.
        profile.ProfileElements = profileElements.ToList();
        
        return profile;
    }

    public async Task<int> AddAsync(Profile profile)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        
        try
        {
            // Both statements run as one command; ExecuteScalarAsync returns the final SELECT, the
            // SQLite rowid of the row just inserted on this connection.
            var insertProfileSql = @"
                    INSERT INTO Profiles (Name, Description)
                    VALUES (@Name, @Description);
                    SELECT last_insert_rowid();";
            
            var id = await connection.ExecuteScalarAsync<int>(insertProfileSql, profile, transaction);
            // The new id is written back into the caller's object, as are the element ids below.
            profile.Id = id;
            
            // Insert profile elements if any exist
            if (profile.ProfileElements != null && profile.ProfileElements.Any())
            {
                var insertElementSql = @"
                        INSERT INTO ProfileElements (ProfileId, ElementId, Amount)
                        VALUES (@ProfileId, @ElementId, @Amount);
                        SELECT last_insert_rowid();";
                
                foreach (var element in profile.ProfileElements)
                {
                    // ProfileId comes from the new profile id, so any ProfileId set on the element
                    // is not used.
                    var elementId = await connection.ExecuteScalarAsync<int>(insertElementSql, 
                        new { 
                            ProfileId = id, 
                            ElementId = element.ElementId,
                            Amount = element.Amount
                        }, transaction);
                    element.Id = elementId;
                }
            }
            
            await transaction.CommitAsync();
            return id;
        }
        catch
        {
            // A failure in any element insert also undoes the profile insert, and the exception
            // reaches the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task UpdateAsync(Profile profile)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        
        try
        {
            var sql = @"
            UPDATE Profiles 
            SET Name = @Name, Description = @Description
            WHERE Id = @Id";
            
            // The affected row count is not checked, so an unknown Id updates nothing and the
            // element reconciliation below still runs for that Id.
            await connection.ExecuteAsync(sql, profile, transaction);
            
            // Load the existing profile elements
            var existingElements = await connection.QueryAsync<ProfileElement>(
                "SELECT * FROM ProfileElements WHERE ProfileId = @ProfileId",
                new { ProfileId = profile.Id }, transaction);
            
            // Keyed by row Id so submitted ids can be looked up when deciding what to insert.
            var existingElementsDict = existingElements.ToDictionary(e => e.Id, e => e);
            
            // Find elements to add, update, or remove
            var newElements = profile.ProfileElements?.Where(e => e.Id == 0).ToList() ?? new List<ProfileElement>();
            // Ids above zero identify stored rows; ToDictionary throws on a repeated Id, which
            // rolls the transaction back. Elements with negative ids fall into neither group and
            // are left out.
            var submittedElements = profile.ProfileElements?.Where(e => e.Id > 0).ToDictionary(e => e.Id, e => e) ?? new Dictionary<int, ProfileElement>();
            var elementsToUpdate = new List<ProfileElement>();
            var elementsToAdd = new List<ProfileElement>();
            var elementsToRemove = new List<int>();
            
            // Find elements that are in the database but not in the updated profile
            foreach (var existingElement in existingElements)
            {
                // For stored rows 5 and 6 and submitted rows 5 (Amount 2.0 changed to 2.5) and 9,
                // row 5 is updated, row 6 is deleted, and row 9, absent from this profile's stored
                // rows, is inserted.
                if (submittedElements.TryGetValue(existingElement.Id, out var updatedElement))
                {
                    // Element exists in both - check if it needs updating
                    if (existingElement.ElementId != updatedElement.ElementId || 
                        Math.Abs(existingElement.Amount - updatedElement.Amount) > 0.0001)
                    {
                        // Amounts within 0.0001 count as equal, so 1.0 against 1.00005 is not
                        // rewritten unless ElementId changed.
                        elementsToUpdate.Add(updatedElement);
                    }
                }
                else
                {
                    // Element exists in DB but not in updated profile - remove it
                    elementsToRemove.Add(existingElement.Id);
                }
            }
            
            // All new elements (Id == 0) should be added
            elementsToAdd.AddRange(newElements);
            
            // For elements with IDs that don't exist in DB, they're also new
            foreach (var newElement in submittedElements.Values)
            {
                // Only this profile's rows were loaded, so an id from another profile's row also
                // lands here and is inserted as a new row for this profile.
                if (!existingElementsDict.ContainsKey(newElement.Id))
                {
                    elementsToAdd.Add(newElement);
                }
            }
            
            // Remove obsolete elements
            if (elementsToRemove.Any())
            {
                // Deletes run before updates and inserts, all inside the same transaction, so a
                // failure in any step leaves the stored rows unchanged.
                var deleteSql = "DELETE FROM ProfileElements WHERE Id IN @Ids";
                await connection.ExecuteAsync(deleteSql, new { Ids = elementsToRemove }, transaction);
            }
            
            // Update existing elements
            if (elementsToUpdate.Any())
            {
                var updateElementSql = @"
                UPDATE ProfileElements 
                SET ElementId = @ElementId, Amount = @Amount
                WHERE Id = @Id";
                
                foreach (var element in elementsToUpdate)
                {
                    // The element object supplies both the new values and the Id of the row to
                    // change.
                    await connection.ExecuteAsync(updateElementSql, element, transaction);
                }
            }
            
            // Add new elements
            if (elementsToAdd.Any())
            {
                // Returns each new row id from the same connection.
                var insertElementSql = @"
                INSERT INTO ProfileElements (ProfileId, ElementId, Amount)
                VALUES (@ProfileId, @ElementId, @Amount);
                SELECT last_insert_rowid();";
                
                foreach (var element in elementsToAdd)
                {
                    var elementId = await connection.ExecuteScalarAsync<int>(insertElementSql, 
                        new { 
                            ProfileId = profile.Id, 
                            ElementId = element.ElementId,
                            Amount = element.Amount
                        }, transaction);
                    // Inserted elements, including those that arrived with a positive id not found
                    // in the stored rows, get their new database id written back.
                    element.Id = elementId;
                }
            }
            
            await transaction.CommitAsync();
        }
        catch
        {
            // Rolling back discards the profile update together with any element changes already
            // made.
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task DeleteAsync(int id)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        
        try
        {
            // Delete profile elements first (foreign key constraint)
            var deleteElementsSql = "DELETE FROM ProfileElements WHERE ProfileId = @ProfileId";
            // A profile id with no rows makes both deletes affect nothing, and the method
            // completes without error.
            await connection.ExecuteAsync(deleteElementsSql, new { ProfileId = id }, transaction);
            
            // Then delete the profile
            var deleteSql = "DELETE FROM Profiles WHERE Id = @Id";
            await connection.ExecuteAsync(deleteSql, new { Id = id }, transaction);
            
            await transaction.CommitAsync();
        }
        catch
        {
            // Rollback keeps the links if the profile delete fails after they were removed.
            await transaction.RollbackAsync();
            throw;
        }
    }
}
