/*
 * Gives callers fertilizer operations and manages the components that belong to each fertilizer,
 * all through one repository. Every method awaits one repository call and returns its result
 * unchanged, without validation or transformation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Infrastructure.Interfaces;

namespace AquariumAssistant.Application.UseCases
{
    public class FertilizerUseCases
    {
        private IFertilizerRepository _fertilizerRepository;

        public FertilizerUseCases(IFertilizerRepository fertilizerRepository) 
        {
            _fertilizerRepository = fertilizerRepository;
        }

        public async Task<List<Fertilizer>> GetAllFertilizers()
        {
            return await _fertilizerRepository.GetAllAsync();
        }

        public async Task<Fertilizer> GetFertilizerById(int id)
        {
            return await _fertilizerRepository.GetByIdAsync(id);
        }
    
        /// <summary>
        /// Returns a list of fertilizers for one element id, not a single fertilizer.
        /// </summary>
        public async Task<List<Fertilizer>> GetFertilizerByElement(int elementId)
        {
            return await _fertilizerRepository.GetByElementAsync(elementId);
        }

        /// <summary>
        /// Passes back the int that the repository's AddAsync returns.
        /// </summary>
        public async Task<int> AddFertilizer(Fertilizer fertilizer)
        {
            return await _fertilizerRepository.AddAsync(fertilizer);
        }

        public async Task UpdateFertilizer(Fertilizer fertilizer)
        {
            await _fertilizerRepository.UpdateAsync(fertilizer);
        }

        public async Task DeleteFertilizer(int id)
        {
            await _fertilizerRepository.DeleteAsync(id);
        }

        // Fertilizer components
        public async Task<List<FertilizerComponent>> GetFertilizerComponents(int fertilizerId)
        {
            return await _fertilizerRepository.GetComponentsAsync(fertilizerId);
        }

        /// <summary>
        /// The owning fertilizer is given as a separate id next to the component object, and the
        /// repository decides how the two are linked.
        /// </summary>
        public async Task AddComponentToFertilizer(int fertilizerId, FertilizerComponent component)
        {
            await _fertilizerRepository.AddComponentAsync(fertilizerId, component);
        }

        /// <summary>
        /// Needs only the component's own id; no fertilizer id is passed for the removal.
        /// </summary>
        public async Task RemoveComponentFromFertilizer(int componentId)
        {
            await _fertilizerRepository.RemoveComponentAsync(componentId);
        }
    }
}
