/*
 * Gives callers element operations, each of which awaits the repository method of the same name
 * and returns its result unchanged. No input is checked here, so null elements, null symbols and
 * unknown ids are left to the repository.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;

namespace AquariumAssistant.Application.UseCases
{
    public class ElementUseCases
    {
        private readonly IElementRepository _elementRepository;

        public ElementUseCases(IElementRepository elementRepository)
        {
            _elementRepository = elementRepository;
        }

        public async Task<List<Element>> GetAllAsync()
        {
            return await _elementRepository.GetAllAsync();
        }

        public async Task<Element> GetByIdAsync(int id)
        {
            return await _elementRepository.GetByIdAsync(id);
        }

        /// <summary>
        /// The symbol string is passed through as given, with no trimming or case change.
        /// </summary>
        public async Task<Element> GetBySymbolAsync(string symbol)
        {
            return await _elementRepository.GetBySymbolAsync(symbol);
        }

        /// <summary>
        /// Returns the int that the repository's AddAsync produces.
        /// </summary>
        public async Task<int> AddAsync(Element element)
        {
            return await _elementRepository.AddAsync(element);
        }

        public async Task UpdateAsync(Element element)
        {
            await _elementRepository.UpdateAsync(element);
        }

        public async Task DeleteAsync(int id)
        {
            await _elementRepository.DeleteAsync(id);
        }
    }
}
