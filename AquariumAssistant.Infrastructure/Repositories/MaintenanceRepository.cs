/*
 * Stores and reads aquarium maintenance logs and the fertilizer catalogue with Dapper over SQLite
 * (it uses datetime('now') and last_insert_rowid()). All log kinds share one Maintenances table,
 * and each row's LogType tag ('Удобрение', 'Подмена', 'CO2' or 'Общее') says which optional
 * columns it fills. The typed add methods each write one fixed tag and stamp LogDate with the
 * database clock, while AddMaintenanceAsync and UpdateMaintenanceAsync take the tag and all fields
 * from a Maintenance entity. Every method opens its own connection from the database manager and
 * disposes it when the call ends, so calls share no connection or transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;
using AquariumAssistant.Domain.Models;
namespace AquariumAssistant.Infrastructure.Repositories;

/// <summary>
/// Reads return Maintenance rows whatever their tag, so callers tell the kinds apart by LogType and
/// by which nullable columns are set.
/// </summary>
public class MaintenanceRepository : IMaintenanceRepository

{
    /// <summary>
    /// Only a source of connections: no connection is held here, each method asks for a fresh open
    /// one.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    public MaintenanceRepository(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    public async Task AddFertilizationAsync(Fertilization fertilization)
    {
        // The entity's LogDate is not sent; the row gets the database's current time instead.
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        string sql = @"
            INSERT INTO Maintenances (AquariumId, LogDate, LogType, FertilizerId, Amount, Note)
            VALUES (@AquariumId, datetime('now'), 'Удобрение', @FertilizerId, @Amount, @Note)";
        await connection.ExecuteAsync(sql, new
        {
            AquariumId = fertilization.AquariumId,
            FertilizerId = fertilization.FertilizerId,
            Amount = fertilization.Amount,
            Note = fertilization.Note
        });
    }

    public async Task UpdateFertilizationAsync(Fertilization fertilization)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // LogType and LogDate are left as stored, so this only rewrites the fertilizer fields of
        // an existing row; an Id that matches nothing updates zero rows without error.
        string sql = @"UPDATE Maintenances 
                    SET Id = @Id, AquariumId = @AquariumId, FertilizerId = @FertilizerId, Amount = @Amount, Note = @Note
                    WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new
        {
            Id = fertilization.Id,
            AquariumId = fertilization.AquariumId,
            FertilizerId = fertilization.FertilizerId,
            Amount = fertilization.Amount,
            Note = fertilization.Note,
        });
    }



    /// <summary>
    /// Results run oldest first, unlike the other list readers. The date test is strictly greater,
    /// so a log stamped exactly at date is left out.
    /// </summary>
    public async Task<List<Maintenance>> GetFertilizationsAfterDateAsync(int aquariumId, DateTime date)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // LEFT JOIN keeps logs whose FertilizerId is null or points at no catalogue entry;
        // FertilizerName then comes back null.
        string sql = @"SELECT m.*, f.Name as FertilizerName 
          FROM Maintenances m
          LEFT JOIN Fertilizers f ON m.FertilizerId = f.Id
          WHERE m.AquariumId = @AquariumId 
            AND m.LogType = 'Удобрение' 
            AND m.LogDate > @Date
          ORDER BY m.LogDate";

        var results = await connection.QueryAsync<Maintenance>(sql, new
        {
            AquariumId = aquariumId,
            Date = date
        });

        // Materialised here because the method returns a List rather than the lazy sequence the
        // other readers return.
        return results.ToList();
    }



    public async Task<IEnumerable<Maintenance>> GetFertilizerLogsAsync(int aquariumId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // Same tag filter and join as GetFertilizationsAfterDateAsync, but for all dates and
        // newest first.
        var sql = @"
            SELECT ml.*, f.Name as FertilizerName
            FROM Maintenances ml
            LEFT JOIN Fertilizers f ON ml.FertilizerId = f.Id
            WHERE ml.AquariumId = @AquariumId AND ml.LogType = 'Удобрение'
            ORDER BY ml.LogDate DESC";
        return await connection.QueryAsync<Maintenance>(sql, new { AquariumId = aquariumId });
    }


    // Подмена воды
    public async Task AddWaterChangeAsync(WaterChange waterChange)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // FertilizerId, Amount and CO2Action are not written, so they keep their column defaults
        // for this tag.
        string sql = @"
            INSERT INTO Maintenances (AquariumId, LogDate, LogType, WaterChangePercent, Note)
            VALUES (@AquariumId, datetime('now'), 'Подмена', @Percent, @Note)";
        await connection.ExecuteAsync(sql, new
        {
            AquariumId = waterChange.AquariumId,
            Percent = waterChange.WaterChangePercent,
            Note = waterChange.Note
        });
    }

    public async Task UpdateWaterChangeAsync(WaterChange waterChange)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // LogType is forced to 'Подмена', so an Id whose row had another tag becomes a water
        // change, while its fertilizer or CO2 columns stay as they were.
        string sql = @"UPDATE Maintenances 
                    SET Id = @Id, AquariumId = @AquariumId, LogType = 'Подмена', WaterChangePercent = @Percent, Note = @Note
                    WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new
        {
            Id = waterChange.Id,
            AquariumId = waterChange.AquariumId,
            Percent = waterChange.WaterChangePercent,
            Note = waterChange.Note,
        });
    }

    public async Task<IEnumerable<Maintenance>> GetWaterChangesAsync(int aquariumId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // No join with Fertilizers here, so FertilizerName stays unset on the returned rows.
        var sql = @"
            SELECT * FROM Maintenances 
            WHERE AquariumId = @AquariumId AND LogType = 'Подмена'
            ORDER BY LogDate DESC";
        return await connection.QueryAsync<Maintenance>(sql, new { AquariumId = aquariumId });
    }
    // CO2 Действия
    public async Task AddCo2GenerationAsync(Co2Generation co2Generation)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        string sql = @"
            INSERT INTO Maintenances (AquariumId, LogDate, LogType, CO2Action, Note)
            VALUES (@AquariumId, datetime('now'), 'CO2', @Action, @Note)";
        await connection.ExecuteAsync(sql, new
        {
            AquariumId = co2Generation.AquariumId,
            Action = co2Generation.CO2Action,
            Note = co2Generation.Note
        });
    }

    public async Task UpdateCo2GenerationAsync(Co2Generation co2Generation)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // LogType is forced to 'CO2'; columns of other kinds on the same row are left untouched.
        string sql = @"UPDATE Maintenances 
                    SET Id = @Id, AquariumId = @AquariumId, LogType = 'CO2', CO2Action = @Action, Note = @Note
                    WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new
        {
            Id = co2Generation.Id,
            AquariumId = co2Generation.AquariumId,
            Action = co2Generation.CO2Action,
            Note = co2Generation.Note,
        });
    }

    public async Task<IEnumerable<Maintenance>> GetCO2MaintenanceAsync(int aquariumId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // Like the water-change reader, this reads the table alone, so no fertilizer name is
        // filled in.
        var sql = @"
            SELECT * FROM Maintenances 
            WHERE AquariumId = @AquariumId AND LogType = 'CO2'
            ORDER BY LogDate DESC";
        return await connection.QueryAsync<Maintenance>(sql, new { AquariumId = aquariumId });
    }
    // Общее обслуживание
    public async Task AddGeneralMaintenanceAsync(int aquariumId, string note)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        string sql = @"
            INSERT INTO Maintenances (AquariumId, LogDate, LogType, Note)
            VALUES (@AquariumId, datetime('now'), 'Общее', @Note)";
        await connection.ExecuteAsync(sql, new
        {
            AquariumId = aquariumId,
            Note = note
        });
    }
    public async Task<IEnumerable<Maintenance>> GetGeneralMaintenanceAsync(int aquariumId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = @"
            SELECT * FROM Maintenances 
            WHERE AquariumId = @AquariumId AND LogType = 'Общее'
            ORDER BY LogDate DESC";
        return await connection.QueryAsync<Maintenance>(sql, new { AquariumId = aquariumId });
    }
    /// <summary>
    /// Returns every tag for the aquarium, newest first; the join fills FertilizerName only on rows
    /// with a matching fertilizer.
    /// </summary>
    public async Task<IEnumerable<Maintenance>> GetAllMaintenancesAsync(int aquariumId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = @"
            SELECT ml.*, f.Name as FertilizerName
            FROM Maintenances ml
            LEFT JOIN Fertilizers f ON ml.FertilizerId = f.Id
            WHERE ml.AquariumId = @AquariumId
            ORDER BY ml.LogDate DESC";
        return await connection.QueryAsync<Maintenance>(sql, new { AquariumId = aquariumId });
    }

    /// <summary>
    /// Gives the default value, null for this class, when no row has the Id.
    /// </summary>
    public async Task<Maintenance> GetMaintenanceByIdAsync(int maintenanceId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = @"
            SELECT ml.*, f.Name as FertilizerName
            FROM Maintenances ml
            LEFT JOIN Fertilizers f ON ml.FertilizerId = f.Id
            WHERE ml.Id = @Id";
        return await connection.QueryFirstOrDefaultAsync<Maintenance>(sql, new { Id = maintenanceId });
    }

    public async Task<IEnumerable<Maintenance>> GetMaintenancesByDateRangeAsync(int aquariumId, DateTime startDate, DateTime endDate)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // BETWEEN includes both ends, so logs stamped exactly at startDate or endDate are
        // returned.
        var sql = @"
            SELECT ml.*, f.Name as FertilizerName
            FROM Maintenances ml
            LEFT JOIN Fertilizers f ON ml.FertilizerId = f.Id
            WHERE ml.AquariumId = @AquariumId 
            AND ml.LogDate BETWEEN @StartDate AND @EndDate
            ORDER BY ml.LogDate DESC";
        return await connection.QueryAsync<Maintenance>(sql, new
        {
            AquariumId = aquariumId,
            StartDate = startDate,
            EndDate = endDate
        });
    }

    /// <summary>
    /// Lets the caller choose LogType, but LogDate is still taken from the database clock, not from
    /// the entity.
    /// </summary>
    public async Task AddMaintenanceAsync(Maintenance maintenance)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = @"
            INSERT INTO Maintenances (AquariumId, LogDate, LogType, FertilizerId, Amount, WaterChangePercent, CO2Action, Note)
            VALUES (@AquariumId, datetime('now'), @LogType, @FertilizerId, @Amount, @WaterChangePercent, @CO2Action, @Note)";
        await connection.ExecuteAsync(sql, new
        {
            AquariumId = maintenance.AquariumId,
            LogType = maintenance.LogType,
            FertilizerId = maintenance.FertilizerId ?? (object)DBNull.Value,
            Amount = maintenance.Amount ?? (object)DBNull.Value,
            WaterChangePercent = maintenance.WaterChangePercent ?? (object)DBNull.Value,
            CO2Action = maintenance.CO2Action ?? (object)DBNull.Value,
            Note = maintenance.Note ?? (object)DBNull.Value
        });
    }

    /// <summary>
    /// Unlike the typed updates, this rewrites every column, LogDate included, so the entity must
    /// carry all the values the row should keep.
    /// </summary>
    public async Task UpdateMaintenanceAsync(Maintenance maintenance)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = @"
        UPDATE Maintenances 
        SET AquariumId = @AquariumId,
            LogDate = @LogDate,
            LogType = @LogType,
            FertilizerId = @FertilizerId,
            Amount = @Amount,
            WaterChangePercent = @WaterChangePercent,
            CO2Action = @CO2Action,
            Note = @Note
        WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new
        {
            Id = maintenance.Id,
            AquariumId = maintenance.AquariumId,
            LogDate = maintenance.LogDate,
            LogType = maintenance.LogType,
            FertilizerId = maintenance.FertilizerId,
            Amount = maintenance.Amount,
            WaterChangePercent = maintenance.WaterChangePercent,
            CO2Action = maintenance.CO2Action,
            Note = maintenance.Note
        });
    }

    /// <summary>
    /// A missing Id deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteMaintenanceAsync(int maintenanceId)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = "DELETE FROM Maintenances WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new { Id = maintenanceId });
    }
    // Управление удобрениями (справочник)
    public async Task<IEnumerable<Fertilizer>> GetAllFertilizersAsync()
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // Sorted by Name so lists of fertilizers come back in alphabetical order.
        var sql = "SELECT * FROM Fertilizers ORDER BY Name";
        return await connection.QueryAsync<Fertilizer>(sql);
    }

    public async Task<Fertilizer> GetFertilizerByIdAsync(int id)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = "SELECT * FROM Fertilizers WHERE Id = @Id";
        return await connection.QueryFirstOrDefaultAsync<Fertilizer>(sql, new { Id = id });
    }

    public async Task AddFertilizerAsync(Fertilizer fertilizer)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // Both statements run on the same connection, so last_insert_rowid() returns the row just
        // inserted here.
        var sql = @"
            INSERT INTO Fertilizers (Name, Description)
            VALUES (@Name, @Description);
            SELECT last_insert_rowid();";
        // The entity itself is the parameter object, so Dapper binds @Name and @Description from
        // its properties.
        var id = await connection.ExecuteScalarAsync<int>(sql, fertilizer);
        // Writes the new key back into the caller's object; after this call fertilizer.Id holds
        // the stored row's Id.
        fertilizer.Id = id;
    }

    public async Task UpdateFertilizerAsync(Fertilizer fertilizer)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        var sql = @"
            UPDATE Fertilizers 
            SET Name = @Name, Description = @Description
            WHERE Id = @Id";
        // Binds @Id, @Name and @Description from the entity, so Id must already be set, for
        // example by AddFertilizerAsync.
        await connection.ExecuteAsync(sql, fertilizer);
    }

    public async Task DeleteFertilizerAsync(int id)
    {
        await using var connection = await _databaseManager.GetOpenConnectionAsync();
        // Only the catalogue row is removed here; any Maintenances rows still holding this
        // FertilizerId come back from the joined readers with a null FertilizerName.
        var sql = "DELETE FROM Fertilizers WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new { Id = id });
    }


}
