/*
 * Declares the data operations on fertilizers: listing, fetching by id or by element id, adding
 * (returning an int), updating and deleting, plus reading, adding and removing the components of a
 * fertilizer.
 */
using AquariumAssistant.Domain.Models;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    public interface IFertilizerRepository
    {
        Task<List<Fertilizer>> GetAllAsync();
        Task<Fertilizer?> GetByIdAsync(int id);
        Task<List<Fertilizer>> GetByElementAsync(int elementId);
        Task<int> AddAsync(Fertilizer fertilizer);
        Task UpdateAsync(Fertilizer fertilizer);
        Task DeleteAsync(int id);
        Task<List<FertilizerComponent>> GetComponentsAsync(int fertilizerId);
        Task AddComponentAsync(int fertilizerId, FertilizerComponent component);
        Task RemoveComponentAsync(int componentId);
    }
}
