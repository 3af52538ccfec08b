using AquariumAssistant.Domain.Entities;

namespace AquariumAssistant.Infrastructure.Interfaces
{
    /// <summary>
    /// Symbol lookups compare the stored string exactly, the same way the migration seeding does.
    /// </summary>
    public interface IElementRepository
    {
        /// <summary>
        /// Получить элемент по ID
        /// </summary>
        Task<Element?> GetByIdAsync(int id);
        
        /// <summary>
        /// Получить элемент по символу (например, "N")
        /// </summary>
        Task<Element?> GetBySymbolAsync(string symbol);
        
        /// <summary>
        /// Получить все элементы
        /// </summary>
        Task<List<Element>> GetAllAsync();
        
        /// <summary>
        /// Добавить новый элемент
        /// </summary>
        Task<int> AddAsync(Element element);
        
        /// <summary>
        /// Обновить существующий элемент
        /// </summary>
        Task UpdateAsync(Element element);
        
        /// <summary>
        /// Удалить элемент по ID
        /// </summary>
        Task DeleteAsync(int id);
    }
}
