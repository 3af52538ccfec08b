/*
 * Manages water test types and water test sessions for an aquarium through one repository. A
 * session is saved or updated from an aquarium id, a list of results and a note rather than from a
 * session object. Lookups work either by session id or by the id of a single test inside a
 * session. Every method awaits one repository call and returns its result unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;

namespace AquariumAssistant.Application.UseCases
{
    public class WaterTestUseCases
    {
        private IWaterTestRepository _waterTestRepository;

        public WaterTestUseCases(IWaterTestRepository waterTestRepository)
        {
            _waterTestRepository = waterTestRepository;
        }

        /// <summary>
        /// Calls the repository's GetTestTypesAsync; the name differs, but the result is passed
        /// through as it is.
        /// </summary>
        public async Task<IEnumerable<TestType>> GetAllTestTypesAsync()
        {
            return await _waterTestRepository.GetTestTypesAsync();
        }       

        public async Task<WaterTestSession> GetTestSessionByIdAsync(int sessionId)
        {
            return await _waterTestRepository.GetTestSessionByIdAsync(sessionId);
        }

        /// <summary>
        /// Finds the session that contains the given test, which lets a caller holding only a test
        /// id reach the whole session.
        /// </summary>
        public async Task<WaterTestSession> GetTestSessionByTestIdAsync(int testId)
        {
            return await _waterTestRepository.GetTestSessionByTestIdAsync(testId);
        }

        /// <summary>
        /// Returns nothing, so a caller does not learn the id of the session that was saved.
        /// </summary>
        public async Task SaveTestSessionAsync(int aquariumId, List<WaterTestResult> results, string note)
        {
            await _waterTestRepository.SaveTestSessionAsync(aquariumId, results, note);
        }

        /// <summary>
        /// The aquarium id is sent along with the session id, so an update also receives the
        /// aquarium id the session belongs to.
        /// </summary>
        public async Task UpdateTestSessionAsync(int sessionId, int aquariumId, List<WaterTestResult> results, string note)
        {
            await _waterTestRepository.UpdateTestSessionAsync(sessionId, aquariumId, results, note);
        }

        /// <summary>
        /// Deletes a whole session by its id. DeleteTestAsync below deletes a single test.
        /// </summary>
        public async Task DeleteTestSessionAsync(int sessionId)
        {
            await _waterTestRepository.DeleteTestSessionAsync(sessionId);
        }

        /// <summary>
        /// Deletes one test by its id and leaves the session lookup methods above working on the
        /// session id.
        /// </summary>
        public async Task DeleteTestAsync(int testId)
        {
            await _waterTestRepository.DeleteTestAsync(testId);
        }

        public async Task<IEnumerable<WaterTestSession>> GetTestSessionsAsync(int aquariumId)
        {
            return await _waterTestRepository.GetTestSessionsAsync(aquariumId);
        }

        /// <summary>
        /// Unlike the element and fertilizer adds, this add returns no id to the caller.
        /// </summary>
        public async Task AddTestTypeAsync(TestType testType)
        {
            await _waterTestRepository.AddTestTypeAsync(testType);
        }

        public async Task UpdateTestTypeAsync(TestType testType)
        {
            await _waterTestRepository.UpdateTestTypeAsync(testType);
        }

        public async Task DeleteTestTypeAsync(int id)
        {
            await _waterTestRepository.DeleteTestTypeAsync(id);
        }
    }
}
