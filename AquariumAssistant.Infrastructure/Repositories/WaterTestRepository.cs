/*
 * Reads and writes aquarium water-test data in SQLite through Dapper: test types (optionally
 * linked to an element), test sessions per aquarium, and the individual results inside each
 * session. Every method gets its own open connection from the injected database manager and
 * disposes it before returning, so calls share no state beyond that manager. Dapper multi-mapping
 * turns joined reads into object graphs, and a dictionary folds repeated session rows into one
 * session that collects its results. Writes that change a session together with its results run in
 * one transaction, which is rolled back and rethrown on any failure.
 */
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;
using Dapper;
using Microsoft.Data.Sqlite;

namespace AquariumAssistant.Infrastructure.Repositories;

public class WaterTestRepository : IWaterTestRepository
{
    /// <summary>
    /// Source of connections; each method opens one and disposes it with await using, so the
    /// repository holds no connection between calls.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public WaterTestRepository(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Returns every test type sorted by Parameter, each with its Element attached, and relies on
    /// Dapper's default split column Id to separate the test-type columns from the element columns.
    /// </summary>
    public async Task<IEnumerable<TestType>> GetTestTypesAsync()
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        const string sql = @"
        SELECT 
            t.*, 
            e.*
        FROM TestTypes t
        LEFT JOIN Elements e ON t.ElementId = e.Id
        ORDER BY t.Parameter";

        var testTypes = new List<TestType>();

        // The map callback collects objects into its own list, and the sequence Dapper returns is
        // discarded, so each joined row adds exactly one entry.
        await connection.QueryAsync<TestType, Element, TestType>(
            sql,
            (testType, element) =>
            {
                testType.Element = element;
                testTypes.Add(testType);
                return testType;
            }
        );

        return testTypes;
    }

    /// <summary>
    /// Builds one session with its results and their test types from a single joined query; returns
    /// null when no session has the id, because then no row reaches the map callback and the
    /// dictionary stays empty.
    /// </summary>
    public async Task<WaterTestSession?> GetTestSessionByIdAsync(int sessionId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        const string sql = @"
            SELECT s.*, 
       r.Id, r.TestTypeId, r.Value, 
       t.*,
       e.Id AS ElementId, e.Symbol, e.Name, e.CreatedAt
FROM WaterTestSessions s
LEFT JOIN WaterTestResults r ON s.Id = r.TestSessionId
LEFT JOIN TestTypes t ON r.TestTypeId = t.Id
LEFT JOIN Elements e ON t.ElementId = e.Id
WHERE s.Id = @SessionId
ORDER BY t.Parameter";

            // The joined query returns one row per result, each repeating the session columns, and
            // keying by session id makes all rows add to the same session instance. Example: a
            // session with three results yields three rows; the first row creates the entry and
            // its empty Results list, and all three rows append a result.
            var sessionDictionary = new Dictionary<int, WaterTestSession>();

            await connection.QueryAsync<WaterTestSession, WaterTestResult, TestType, WaterTestSession>(
                sql,
                (session, result, testType) =>
                {
                    if (!sessionDictionary.TryGetValue(session.Id, out var existingSession))
                    {
                        existingSession = session;
                        existingSession.Results = new List<WaterTestResult>();
                        sessionDictionary.Add(existingSession.Id, existingSession);
                    }

                    // A row that carries no result or no test type is skipped, so a session
                    // reached only through the LEFT JOINs keeps an empty Results list.
                    if (result != null && testType != null)
                    {
                        result.TestType = testType;
                        // TestTypeId is taken from the mapped test type, so on a returned result
                        // the two always agree.
                        result.TestTypeId = testType.Id;
                        existingSession.Results.Add(result);
                    }

                    return existingSession;
                },
                new { SessionId = sessionId },
                splitOn: "Id,Id"
            );

            return sessionDictionary.Values.FirstOrDefault();
    }
    /// <summary>
    /// Finds the session that owns a given result, then loads that session and all its results in
    /// separate queries on the same connection; returns null if either the result id or its session
    /// is not found.
    /// </summary>
    public async Task<WaterTestSession?> GetTestSessionByTestIdAsync(int testId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        
        // int? lets a missing row come back as null instead of 0, and the next check depends on
        // that.
        var sessionId = await connection.QuerySingleOrDefaultAsync<int?>(
            "SELECT TestSessionId FROM WaterTestResults WHERE Id = @TestId",
            new { TestId = testId });
        
        if (sessionId == null) return null;
              
        var session = await connection.QuerySingleOrDefaultAsync<WaterTestSession>(
            "SELECT * FROM WaterTestSessions WHERE Id = @SessionId",
            new { SessionId = sessionId });
        
        if (session == null) return null;

        // INNER JOIN drops results whose TestTypeId matches no test type, so Results can hold
        // fewer entries than the session has result rows.
        const string resultsSql = @"
            SELECT r.*, t.* 
            FROM WaterTestResults r
            INNER JOIN TestTypes t ON r.TestTypeId = t.Id
            WHERE r.TestSessionId = @SessionId
            ORDER BY t.Parameter";

        var results = await connection.QueryAsync<WaterTestResult, TestType, WaterTestResult>(
            resultsSql,
            (result, testType) =>
            {
                result.TestType = testType;
                return result;
            },
            new { SessionId = sessionId },
            splitOn: "Id"
        );

        session.Results = results.ToList();
        return session;
    }
    /// <summary>
    /// Creates a session for the aquarium stamped with SQLite's current time and inserts one result
    /// row per item; only TestTypeId and Value of each result are written, and an empty list saves
    /// a session with no results.
    /// </summary>
    public async Task SaveTestSessionAsync(int aquariumId, List<WaterTestResult> results, string note)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // Microsoft.Data.Sqlite requires every command on a connection with a pending transaction
        // to name that transaction, which is why each call below passes it.
        await using var transaction = connection.BeginTransaction();

        try
        {
            const string sessionSql = @"
                INSERT INTO WaterTestSessions (AquariumId, TestDate, Note)
                VALUES (@AquariumId, datetime('now'), @Note);
                SELECT last_insert_rowid();";

            // Both statements run as one command, and last_insert_rowid() returns the rowid of the
            // session just inserted on this connection, which becomes the TestSessionId of every
            // result row.
            var sessionId = await connection.ExecuteScalarAsync<int>(
                sessionSql,
                new { AquariumId = aquariumId, Note = note },
                transaction: transaction);

            foreach (var result in results)
            {
                const string resultSql = @"
                    INSERT INTO WaterTestResults (TestSessionId, TestTypeId, Value)
                    VALUES (@SessionId, @TestTypeId, @Value)";

                await connection.ExecuteAsync(
                    resultSql,
                    new { SessionId = sessionId, TestTypeId = result.TestTypeId, Value = result.Value },
                    transaction: transaction);
            }

            transaction.Commit();
        }
        catch
        {
            // Rolling back means a failure on any result leaves neither the session nor earlier
            // results behind; throw; keeps the original exception and stack trace.
            transaction.Rollback();
            throw;
        }
    }
    /// <summary>
    /// Replaces a session's contents rather than merging them: the session row gets the new
    /// aquarium, note and a fresh TestDate, all its results are deleted, and the given results are
    /// inserted as new rows, so the Ids they carried are not used and any result missing from the
    /// list is gone.
    /// </summary>
    public async Task UpdateTestSessionAsync(int sessionId, int aquariumId, List<WaterTestResult> results, string note)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        await using var transaction = connection.BeginTransaction();

        try
        {
            const string updateSessionSql = @"
                UPDATE WaterTestSessions 
                SET AquariumId = @AquariumId, 
                    Note = @Note,
                    TestDate = datetime('now')
                WHERE Id = @SessionId";
            
            await connection.ExecuteAsync(
                updateSessionSql,
                new { AquariumId = aquariumId, Note = note, SessionId = sessionId },
                transaction: transaction);

            // Deleting before inserting makes the passed list the whole new set of results, and
            // the transaction restores the old results if any insert fails.
            const string deleteResultsSql = "DELETE FROM WaterTestResults WHERE TestSessionId = @SessionId";
            
            await connection.ExecuteAsync(
                deleteResultsSql,
                new { SessionId = sessionId },
                transaction: transaction);

            foreach (var result in results)
            {
                const string resultSql = @"
                    INSERT INTO WaterTestResults (TestSessionId, TestTypeId, Value)
                    VALUES (@SessionId, @TestTypeId, @Value)";

                await connection.ExecuteAsync(
                    resultSql,
                    new { SessionId = sessionId, TestTypeId = result.TestTypeId, Value = result.Value },
                    transaction: transaction);
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }
    
    /// <summary>
    /// Removes a session and its results as one unit.
    /// </summary>
    public async Task DeleteTestSessionAsync(int sessionId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        await using var transaction = connection.BeginTransaction();

        try
        {      
            // Result rows go first, so no result is left pointing at a session that no longer
            // exists.
            const string deleteResultsSql = "DELETE FROM WaterTestResults WHERE TestSessionId = @SessionId";
            await connection.ExecuteAsync(deleteResultsSql, new { SessionId = sessionId }, transaction: transaction);
           
            const string deleteSessionSql = "DELETE FROM WaterTestSessions WHERE Id = @SessionId";
            await connection.ExecuteAsync(deleteSessionSql, new { SessionId = sessionId }, transaction: transaction);

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deletes a single result by id outside any transaction; the owning session stays even if it
    /// ends up with no results.
    /// </summary>
    public async Task DeleteTestAsync(int testId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        const string sql = "DELETE FROM WaterTestResults WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new { Id = testId });
    }

    /// <summary>
    /// Loads all sessions of an aquarium newest first, each with its results, using the same
    /// dictionary folding as GetTestSessionByIdAsync. Unlike that method, a result is kept even
    /// when no test type joined to it, and in that case its TestType is null.
    /// </summary>
    public async Task<IEnumerable<WaterTestSession>> GetTestSessionsAsync(int aquariumId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        const string sql = @"
            SELECT s.*, r.*, t.*
            FROM WaterTestSessions s
            LEFT JOIN WaterTestResults r ON s.Id = r.TestSessionId
            LEFT JOIN TestTypes t ON r.TestTypeId = t.Id
            WHERE s.AquariumId = @AquariumId
            ORDER BY s.TestDate DESC";
            
        var sessionDictionary = new Dictionary<int, WaterTestSession>();

        await connection.QueryAsync<WaterTestSession, WaterTestResult, TestType, WaterTestSession>(
            sql,
            (session, result, testType) =>
            {
                if (!sessionDictionary.TryGetValue(session.Id, out var existingSession))
                {
                    existingSession = session;
                    existingSession.Results = new List<WaterTestResult>();
                    sessionDictionary.Add(existingSession.Id, existingSession);
                }

                if (result != null)
                {
                    result.TestType = testType;
                    existingSession.Results.Add(result);
                }

                return existingSession;
            },
            new { AquariumId = aquariumId },
            splitOn: "Id,Id"
        );

        return sessionDictionary.Values;
    }

    /// <summary>
    /// Returns the history of one test type for one aquarium, oldest session first; the inner joins
    /// skip results that lack a matching session or test type.
    /// </summary>
    public async Task<IEnumerable<WaterTestResult>> GetTestResultsAsync(int aquariumId, int testTypeId)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            const string sql = @"
            SELECT r.*, t.*
            FROM WaterTestResults r
            JOIN WaterTestSessions s ON r.TestSessionId = s.Id
            JOIN TestTypes t ON r.TestTypeId = t.Id
            WHERE s.AquariumId = @AquariumId AND r.TestTypeId = @TestTypeId
            ORDER BY s.TestDate";

            return await connection.QueryAsync<WaterTestResult, TestType, WaterTestResult>(
                sql,
                (result, testType) =>
                {
                    result.TestType = testType;
                    return result;
                },
                new { AquariumId = aquariumId, TestTypeId = testTypeId },
                splitOn: "Id"
            );
        }
    /// <summary>
    /// Inserts a new test type after rejecting a duplicate Parameter, then writes the generated id
    /// back into the passed object so callers can use it immediately.
    /// </summary>
    public async Task AddTestTypeAsync(TestType testType)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();

        // Any existing row with the same Parameter text makes the count non-zero; for example,
        // adding a type whose parameter is already stored throws InvalidOperationException before
        // the insert runs.
        const string checkSql = "SELECT COUNT(*) FROM TestTypes WHERE Parameter = @Parameter";
        var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { testType.Parameter });
        
        if (exists > 0)
        {
            throw new InvalidOperationException($"Тест с параметром '{testType.Parameter}' уже существует");
        }
        const string sql = @"
    INSERT INTO TestTypes (Parameter, Unit, RecommendedMin, RecommendedMax, ElementId)
    VALUES (@Parameter, @Unit, @RecommendedMin, @RecommendedMax, @ElementId);
    SELECT last_insert_rowid();";

        var id = await connection.ExecuteScalarAsync<int>(sql, new
        {
            testType.Parameter,
            testType.Unit,
            testType.RecommendedMin,
            testType.RecommendedMax,
            testType.ElementId
        });
            testType.Id = id;
    }

    /// <summary>
    /// Overwrites all editable columns of the test type whose Id matches; when no row matches,
    /// nothing changes and no error is raised.
    /// </summary>
    public async Task UpdateTestTypeAsync(TestType testType)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        const string sql = @"
    UPDATE TestTypes 
    SET Parameter = @Parameter, Unit = @Unit, 
        RecommendedMin = @RecommendedMin, RecommendedMax = @RecommendedMax,
        ElementId = @ElementId
    WHERE Id = @Id";

        await connection.ExecuteAsync(sql, new
        {
            testType.Parameter,
            testType.Unit,
            testType.RecommendedMin,
            testType.RecommendedMax,
            testType.ElementId,
            testType.Id
        });
    }
    /// <summary>
    /// Deletes a test type by id; results that refer to it are not deleted by this method.
    /// </summary>
    public async Task DeleteTestTypeAsync(int id)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        const string sql = "DELETE FROM TestTypes WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new { Id = id });
    }
}
