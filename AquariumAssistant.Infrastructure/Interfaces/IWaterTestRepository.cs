/*
 * Asynchronous contract for water test data: test types form a catalog with their own add, update
 * and delete, while results are saved and updated together as a session for one aquarium with a
 * note.
 */
using AquariumAssistant.Domain.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    public interface IWaterTestRepository
    {
        Task<IEnumerable<TestType>> GetTestTypesAsync();
        Task<WaterTestSession> GetTestSessionByIdAsync(int sessionId);
        /// <summary>
        /// Looks a session up by a test id rather than by its session id.
        /// </summary>
        Task<WaterTestSession> GetTestSessionByTestIdAsync(int testId);
        Task UpdateTestSessionAsync(int sessionId, int aquariumId, List<WaterTestResult> results, string note);
        Task DeleteTestSessionAsync(int sessionId);
        Task DeleteTestAsync(int testId);
        Task SaveTestSessionAsync(int aquariumId, List<WaterTestResult> results, string note);
        Task<IEnumerable<WaterTestSession>> GetTestSessionsAsync(int aquariumId);
        Task<IEnumerable<WaterTestResult>> GetTestResultsAsync(int aquariumId, int testTypeId);
        Task AddTestTypeAsync(TestType testType);
        Task UpdateTestTypeAsync(TestType testType);
        Task DeleteTestTypeAsync(int id);
    }
}
