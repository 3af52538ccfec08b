/*
 * Asynchronous create, read, update and delete contract for profiles, all addressed by integer id,
 * where AddAsync alone returns a value, an int.
 */
using AquariumAssistant.Domain.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    public interface IProfileRepository
    {
        Task<List<Profile>> GetAllAsync();
        Task<Profile> GetByIdAsync(int id);
        Task<int> AddAsync(Profile profile);
        Task UpdateAsync(Profile profile);
        Task DeleteAsync(int id);
    }
}
