/*
 * Declares the asynchronous data contract for an aquarium's maintenance records: fertilization,
 * water change and CO2 generation entries are written through their own typed methods, while every
 * read returns the shared Maintenance type, and a fertilizer catalog sits alongside without being
 * keyed by aquarium.
 */
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    public interface IMaintenanceRepository
    {
        Task AddFertilizationAsync(Fertilization fertilization);
        Task UpdateFertilizationAsync(Fertilization fertilization);
        /// <summary>
        /// Returns a List rather than the IEnumerable used by the other maintenance reads, so
        /// callers can index or count it directly.
        /// </summary>
        Task<List<Maintenance>> GetFertilizationsAfterDateAsync(int aquariumId, DateTime date);
        Task<IEnumerable<Maintenance>> GetFertilizerLogsAsync(int aquariumId);
        Task AddWaterChangeAsync(WaterChange waterChange);
        Task UpdateWaterChangeAsync(WaterChange waterChange);
        Task<IEnumerable<Maintenance>> GetWaterChangesAsync(int aquariumId);
        Task AddCo2GenerationAsync(Co2Generation co2Generation);
        Task UpdateCo2GenerationAsync(Co2Generation co2Generation);
        Task<IEnumerable<Maintenance>> GetCO2MaintenanceAsync(int aquariumId);
        Task<Maintenance> GetMaintenanceByIdAsync(int maintenanceId);
        /// <summary>
        /// Unlike the other add methods, the caller passes no entity here, only the aquarium id and
        /// the note text.
        /// </summary>
        Task AddGeneralMaintenanceAsync(int aquariumId, string note);
        Task<IEnumerable<Maintenance>> GetGeneralMaintenanceAsync(int aquariumId);
        Task AddMaintenanceAsync(Maintenance maintenance);
        Task DeleteMaintenanceAsync(int maintenanceId);
        Task<IEnumerable<Maintenance>> GetAllMaintenancesAsync(int aquariumId);
        Task<IEnumerable<Maintenance>> GetMaintenancesByDateRangeAsync(int aquariumId, DateTime startDate, DateTime endDate);
        Task<IEnumerable<Fertilizer>> GetAllFertilizersAsync();
        Task<Fertilizer> GetFertilizerByIdAsync(int id);
        Task AddFertilizerAsync(Fertilizer fertilizer);
        Task UpdateFertilizerAsync(Fertilizer fertilizer);
    }

}
