/*
 * Gives callers profile operations, each of which awaits the repository method of the same name
 * and returns its result unchanged.
 */
using AquariumAssistant.Infrastructure.Interfaces;
using AquariumAssistant.Domain.Entities;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace AquariumAssistant.Application.UseCases
{
    public class ProfileUseCases
    {
        private readonly IProfileRepository _profileRepository;

        public ProfileUseCases(IProfileRepository profileRepository)
        {
            _profileRepository = profileRepository;
        }

        public async Task<List<Profile>> GetAllAsync()
        {
            return await _profileRepository.GetAllAsync();
        }

        public async Task<Profile> GetByIdAsync(int id)
        {
            return await _profileRepository.GetByIdAsync(id);
        }

        /// <summary>
        /// Returns the int that the repository's AddAsync produces.
        /// </summary>
        public async Task<int> AddAsync(Profile profile)
        {
            return await _profileRepository.AddAsync(profile);
        }

        public async Task UpdateAsync(Profile profile)
        {
            await _profileRepository.UpdateAsync(profile);
        }

        /// <summary>
        /// Deletes by id only. Aquariums that refer to the profile are not handled here.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            await _profileRepository.DeleteAsync(id);
        }
    }
}
