/*
 * Gives callers aquarium create, read, update and delete operations, each of which awaits the
 * matching repository call. Add and update change the entity before they pass it on: a ProfileId
 * of 0 is replaced with null.
 */
using System;
using System.Collections.Generic;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;
using System.Threading.Tasks;
using AquariumAssistant.Infrastructure.Interfaces;

namespace AquariumAssistant.Application.UseCases
{
    public class AquariumUseCases
    {
        private IAquariumRepository _aquariumRepository;

        public AquariumUseCases(IAquariumRepository aquariumRepository)
        {
            _aquariumRepository = aquariumRepository;
        }
        public async Task<IEnumerable<Aquarium>> GetAllAquariums()
        {
            return await _aquariumRepository.GetAllAsync();
        }

        public async Task AddAquarium(Aquarium aquarium)
        {
            // A ProfileId of 0 means "no profile", so it is cleared to null before the save. The
            // caller's object is changed as well.
            if (aquarium.ProfileId == 0) aquarium.ProfileId = null;
            await _aquariumRepository.AddAsync(aquarium);
        }

        public async Task UpdateAquarium(Aquarium aquarium)
        {
            // Keeps the same zero-to-null rule as AddAquarium so that both paths store "no
            // profile" the same way.
            if (aquarium.ProfileId == 0) aquarium.ProfileId = null;
            await _aquariumRepository.UpdateAsync(aquarium);
        }

        public async Task DeleteAquarium(int id)
        {
            await _aquariumRepository.DeleteAsync(id);
        }

        public async Task<Aquarium> GetAquariumById(int id)
        {
            // Returns whatever the repository returns for an unknown id.
            return await _aquariumRepository.GetByIdAsync(id); 
        }
    }
}
