/*
 * Records and reads an aquarium's maintenance history through one repository. Fertilizations,
 * water changes and CO2 generation each have their own add and update methods that take a typed
 * object. General maintenance is added from an aquarium id and a note. All reads return
 * Maintenance records. Every method awaits a single repository call and returns its result
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Infrastructure.Interfaces;

namespace AquariumAssistant.Application.UseCases
{
    public class MaintenanceUseCases
    {
        private readonly IMaintenanceRepository _maintenanceRepository;

        public MaintenanceUseCases(IMaintenanceRepository maintenanceRepository)
        {
            _maintenanceRepository = maintenanceRepository;
        }

        public async Task AddFertilizationAsync(Fertilization fertilization)
        {
            await _maintenanceRepository.AddFertilizationAsync(fertilization);
        }

        public async Task UpdateFertilizationAsync(Fertilization fertilization)
        {
            await _maintenanceRepository.UpdateFertilizationAsync(fertilization);
        }

        /// <summary>
        /// Returns a List, unlike the other per-aquarium reads here, which return IEnumerable. The
        /// date is passed as given, so whether a record on exactly that date is included depends on
        /// the repository.
        /// </summary>
        public async Task<List<Maintenance>> GetFertilizationsAfterDateAsync(int aquariumId, DateTime date)
        {
            return await _maintenanceRepository.GetFertilizationsAfterDateAsync(aquariumId, date);
        }

        /// <summary>
        /// Reads only fertilizer entries for one aquarium. GetAllMaintenancesAsync reads every
        /// kind.
        /// </summary>
        public async Task<IEnumerable<Maintenance>> GetFertilizerLogsAsync(int aquariumId)
        {
            return await _maintenanceRepository.GetFertilizerLogsAsync(aquariumId);
        }

        public async Task AddWaterChangeAsync(WaterChange waterChange)
        {
            await _maintenanceRepository.AddWaterChangeAsync(waterChange);
        }

        public async Task UpdateWaterChangeAsync(WaterChange waterChange)
        {
            await _maintenanceRepository.UpdateWaterChangeAsync(waterChange);
        }

        public async Task<IEnumerable<Maintenance>> GetWaterChangesAsync(int aquariumId)
        {
            return await _maintenanceRepository.GetWaterChangesAsync(aquariumId);
        }

        public async Task AddCo2GenerationAsync(Co2Generation co2Generation)
        {
            await _maintenanceRepository.AddCo2GenerationAsync(co2Generation);
        }

        public async Task UpdateCo2GenerationAsync(Co2Generation co2Generation)
        {
            await _maintenanceRepository.UpdateCo2GenerationAsync(co2Generation);
        }

        public async Task<IEnumerable<Maintenance>> GetCO2MaintenanceAsync(int aquariumId)
        {
            return await _maintenanceRepository.GetCO2MaintenanceAsync(aquariumId);
        }

        /// <summary>
        /// Builds no entity here: the aquarium id and note go to the repository as they are, and
        /// nothing is returned to the caller.
        /// </summary>
        public async Task AddGeneralMaintenanceAsync(int aquariumId, string note)
        {
            await _maintenanceRepository.AddGeneralMaintenanceAsync(aquariumId, note);
        }

        /// <summary>
        /// This class has one delete method for every kind of maintenance record, and it works by
        /// the record's id alone.
        /// </summary>
        public async Task DeleteMaintenanceAsync(int id)
        {
            await _maintenanceRepository.DeleteMaintenanceAsync(id);
        }

        public async Task<IEnumerable<Maintenance>> GetGeneralMaintenanceAsync(int aquariumId)
        {
            return await _maintenanceRepository.GetGeneralMaintenanceAsync(aquariumId);
        }

        /// <summary>
        /// Returns all maintenance records of every kind for one aquarium, in contrast to the
        /// per-kind reads above.
        /// </summary>
        public async Task<IEnumerable<Maintenance>> GetAllMaintenancesAsync(int aquariumId)
        {
            return await _maintenanceRepository.GetAllMaintenancesAsync(aquariumId);
        }

        /// <summary>
        /// Looks a record up by its own id, without an aquarium id.
        /// </summary>
        public async Task<Maintenance> GetMaintenanceByIdAsync(int maintenanceId)
        {
            return await _maintenanceRepository.GetMaintenanceByIdAsync(maintenanceId);
        }

        /// <summary>
        /// The start and end dates are passed unchanged, and nothing checks that the start comes
        /// before the end.
        /// </summary>
        public async Task<IEnumerable<Maintenance>> GetMaintenancesByDateRangeAsync(int aquariumId, DateTime startDate, DateTime endDate)
        {
            return await _maintenanceRepository.GetMaintenancesByDateRangeAsync(aquariumId, startDate, endDate);
        }
    }
}
