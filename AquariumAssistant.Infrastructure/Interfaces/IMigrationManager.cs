/*
 * Single asynchronous contract call that checks and applies migrations, returning a bool.
 */
using System.Threading.Tasks;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    public interface IMigrationManager
    {
        Task<bool> CheckAndApplyMigrationsAsync();
    }
}
