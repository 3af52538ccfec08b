using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    /// <summary>
    /// The namespace is Infrastructure.Interfaces even though the file sits under Domain, so
    /// consumers import it from there.
    /// </summary>
    public interface IAquariumRepository
    {
        Task<Aquarium?> GetByIdAsync(int id);
        Task<IEnumerable<Aquarium>> GetAllAsync();
        Task AddAsync(Aquarium aquarium);
        Task UpdateAsync(Aquarium aquarium);
        Task DeleteAsync(int id);
    }
}
