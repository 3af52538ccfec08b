using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AquariumAssistant.Infrastructure.Repositories
{
    /// <summary>
    /// Репозиторий для работы с элементами
    /// </summary>
    public class ElementRepository : IElementRepository
    {
        private readonly IDatabaseManager _databaseManager;

        public ElementRepository(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
        }

        /// <summary>
        /// Получает все элементы
        /// </summary>
        /// <returns>Список всех элементов</returns>
        public async Task<List<Element>> GetAllAsync()
        {
            // Each call opens its own connection and disposes it on return, so no connection state
            // carries over between calls.
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            const string sql = "SELECT * FROM Elements ORDER BY Name";
            var elements = await connection.QueryAsync<Element>(sql);

            return elements.ToList();
        }

        /// <summary>
        /// Получает элемент по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор элемента</param>
        /// <returns>Элемент или null, если не найден</returns>
        public async Task<Element?> GetByIdAsync(int id)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            const string sql = "SELECT * FROM Elements WHERE Id = @Id";
            // With no matching row, null is returned; with duplicates, only the first row is
            // taken.
            return await connection.QueryFirstOrDefaultAsync<Element>(sql, new { Id = id });
        }

        /// <summary>
        /// Получает элемент по символу
        /// </summary>
        /// <param name="symbol">Символ химического элемента</param>
        /// <returns>Элемент или null, если не найден</returns>
        public async Task<Element?> GetBySymbolAsync(string symbol)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            const string sql = "SELECT * FROM Elements WHERE Symbol = @Symbol";
            // Symbol is matched exactly as stored, so a lookup with different letter case may
            // miss; only the first match is returned.
            return await connection.QueryFirstOrDefaultAsync<Element>(sql, new { Symbol = symbol });
        }

        /// <summary>
        /// Добавляет новый элемент в базу данных
        /// </summary>
        /// <param name="element">Элемент для добавления</param>
        /// <returns>Идентификатор созданного элемента</returns>
        public async Task<int> AddAsync(Element element)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            const string sql = @"
            INSERT INTO Elements (Symbol, Name) 
            VALUES (@Symbol, @Name);
            SELECT last_insert_rowid();";

            // The Element object is passed whole; only Symbol and Name are bound, and the new id
            // is returned without being set on the object.
            return await connection.ExecuteScalarAsync<int>(sql, element);
        }

        /// <summary>
        /// Обновляет существующий элемент в базе данных
        /// </summary>
        /// <param name="element">Элемент с обновленными данными</param>
        public async Task UpdateAsync(Element element)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            const string sql = @"
            UPDATE Elements 
            SET Symbol = @Symbol, Name = @Name 
            WHERE Id = @Id";

            // Symbol and Name are overwritten together, so both must be filled in even when only
            // one of them changes.
            await connection.ExecuteAsync(sql, element);
        }

        /// <summary>
        /// Удаляет элемент по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор элемента для удаления</param>
        public async Task DeleteAsync(int id)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            const string sql = "DELETE FROM Elements WHERE Id = @Id";
            await connection.ExecuteAsync(sql, new { Id = id });
        }
    }
}
