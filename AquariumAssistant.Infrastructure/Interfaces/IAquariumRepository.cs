/*
 * Declares asynchronous create, read, update and delete operations for Aquarium entities, keyed by
 * integer id.
 */
using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    public interface IAquariumRepository
    {
        /// <summary>
        /// The nullable result type lets implementations return null for an id.
        /// </summary>
        Task<Aquarium?> GetByIdAsync(int id);
        Task<IEnumerable<Aquarium>> GetAllAsync();
        Task AddAsync(Aquarium aquarium);
        Task UpdateAsync(Aquarium aquarium);
        Task DeleteAsync(int id);
    }
}
