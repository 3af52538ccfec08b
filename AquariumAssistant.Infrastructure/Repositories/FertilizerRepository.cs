/*
 * Reads and writes fertilizers and their element components in a SQLite database through Dapper,
 * using the Fertilizers, FertilizerComponents and Elements tables. Each public method gets a
 * connection from the injected database manager, uses it for a single operation and disposes it
 * when the method ends. The read methods fill each fertilizer's Components list and each
 * component's Element, either with one joined query or with a separate query per table. AddAsync
 * and UpdateAsync write the fertilizer row and its component rows inside one transaction. The
 * component methods at the end work on single component rows without a transaction.
 */
using Dapper;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Domain.Models;
using AquariumAssistant.Infrastructure.Interfaces;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AquariumAssistant.Infrastructure.Repositories
{
    /// <summary>
    /// Implements IFertilizerRepository and keeps no state between calls apart from the database
    /// manager, so any data a caller holds is only as current as its last read.
    /// </summary>
    public class FertilizerRepository : IFertilizerRepository
    {
        /// <summary>
        /// Source of open connections; every method disposes the connection it receives, so each
        /// call needs a fresh one.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;

        public FertilizerRepository(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
        }

        public async Task<List<Fertilizer>> GetAllAsync()
        {
            // Loads every fertilizer with two queries in total, one for the fertilizers and one
            // for all components, instead of one component query per fertilizer.
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            
            var fertilizers = (await connection.QueryAsync<Fertilizer>(
                "SELECT * FROM Fertilizers ORDER BY Name")).ToList();

            // Загружаем компоненты для всех удобрений
            var componentsDict = new Dictionary<int, List<FertilizerComponent>>();
            // The multi-map splits each row at the second Id column, so fc.* columns fill the
            // component and e.* columns fill the Element that the lambda attaches to it.
            var allComponents = await connection.QueryAsync<FertilizerComponent, Element, FertilizerComponent>(
                @"
        SELECT 
            fc.*,
            e.*
        FROM FertilizerComponents fc
        LEFT JOIN Elements e ON fc.ElementId = e.Id",
                (component, element) =>
                {
                    component.Element = element;
                    return component;
                });

            // Groups components by FertilizerId; for example rows for fertilizer 7 with elements 1
            // and 4 end up as one list under key 7, in the order the query returned them.
            foreach (var component in allComponents)
            {
                if (!componentsDict.TryGetValue(component.FertilizerId, out var componentsList))
                {
                    componentsList = new List<FertilizerComponent>();
                    componentsDict[component.FertilizerId] = componentsList;
                }
                componentsList.Add(component);
            }

            // Components whose FertilizerId matches no loaded fertilizer stay in the dictionary
            // and are not returned.
            foreach (var fertilizer in fertilizers)
            {
                if (componentsDict.TryGetValue(fertilizer.Id, out var components))
                {
                    fertilizer.Components = components;
                }
                else
                {
                    // A fertilizer with no component rows gets an empty list, so callers of this
                    // method never see a null Components.
                    fertilizer.Components = new List<FertilizerComponent>();
                }
            }

            return fertilizers;
        }

        /// <summary>
        /// Returns null when no fertilizer has this id; otherwise it runs at most two more queries,
        /// one for the components and one for their elements.
        /// </summary>
        public async Task<Fertilizer?> GetByIdAsync(int id)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            
            var fertilizer = await connection.QueryFirstOrDefaultAsync<Fertilizer>(
                "SELECT * FROM Fertilizers WHERE Id = @Id", new { Id = id });

            if (fertilizer == null)
                return null;

            // Используем простую загрузку компонентов и связанных элементов
            var components = (await connection.QueryAsync<FertilizerComponent>(
                "SELECT * FROM FertilizerComponents WHERE FertilizerId = @FertilizerId", 
                new { FertilizerId = id })).ToList();

            fertilizer.Components = components;

            // Skips the element query when there are no components, which leaves Components as an
            // empty list.
            if (components.Any())
            {
                // Загружаем все Elements одним запросом
                var elementIds = components.Select(c => c.ElementId).Distinct().ToList();
                // Dapper expands the list into an IN clause; components with ElementIds 3, 5, 3
                // give the distinct list [3, 5], fetched in one query.
                var elements = await connection.QueryAsync<Element>(
                    "SELECT * FROM Elements WHERE Id IN @ElementIds", 
                    new { ElementIds = elementIds });

                var elementsDict = elements.ToDictionary(e => e.Id, e => e);

                // Назначаем Elements компонентам
                foreach (var component in fertilizer.Components)
                {
                    // A component whose element row is not found keeps whatever Element it had
                    // after mapping.
                    if (elementsDict.TryGetValue(component.ElementId, out var element))
                    {
                        component.Element = element;
                    }
                }
            }

            return fertilizer;
        }


        /// <summary>
        /// Returns every fertilizer that has at least one component with the given element, sorted
        /// by name, each with its full component list and not only the matching component.
        /// </summary>
        public async Task<List<Fertilizer>> GetByElementAsync(int elementId)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            // Сначала получаем ID удобрений
            string fertilizerIdsSql = @"
        SELECT DISTINCT FertilizerId 
        FROM FertilizerComponents 
        WHERE ElementId = @ElementId";

            var fertilizerIds = (await connection.QueryAsync<int>(
                fertilizerIdsSql, new { ElementId = elementId })).ToList();

            // Returns early when no component uses the element, so the second query never runs
            // with an empty id list.
            if (!fertilizerIds.Any())
            {
                return new List<Fertilizer>();
            }

            // Затем получаем полные данные об удобрениях
            var fertilizers = (await connection.QueryAsync<Fertilizer>(@"SELECT * FROM Fertilizers 
          WHERE Id IN @FertilizerIds 
          ORDER BY Name",
                new { FertilizerIds = fertilizerIds })).ToList();

            // Загружаем компоненты для каждого удобрения
            foreach (var fertilizer in fertilizers)
            {
                // Adds up to two queries per fertilizer; three matching fertilizers mean two
                // queries here plus as many as six more.
                await LoadFertilizerComponents(fertilizer, connection);
            }

            return fertilizers;
        }

        // Метод для загрузки компонентов без MultiMap
        private async Task LoadFertilizerComponents(Fertilizer fertilizer, SqliteConnection connection)
        {
            // Loads the components and their elements the same way GetByIdAsync does, replacing
            // any list already on the fertilizer.
            var components = (await connection.QueryAsync<FertilizerComponent>(
                "SELECT * FROM FertilizerComponents WHERE FertilizerId = @FertilizerId",
                new { FertilizerId = fertilizer.Id })).ToList();

            fertilizer.Components = components;

            if (!components.Any())
            {
                return;
            }

            // Загружаем все Elements одним запросом
            var elementIds = components.Select(c => c.ElementId).Distinct().ToList();
            var elements = await connection.QueryAsync<Element>(
                "SELECT * FROM Elements WHERE Id IN @ElementIds",
                new { ElementIds = elementIds });

            var elementsDict = elements.ToDictionary(e => e.Id, e => e);

            // Назначаем Elements компонентам
            foreach (var component in fertilizer.Components)
            {
                if (elementsDict.TryGetValue(component.ElementId, out var element))
                {
                    component.Element = element;
                }
            }
        }

        /// <summary>
        /// Inserts the fertilizer and its components so that either all the rows are saved or none
        /// are, and returns the new id.
        /// </summary>
        public async Task<int> AddAsync(Fertilizer fertilizer)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                string sqlFertilizer = @"
                INSERT INTO Fertilizers (Name, Description)
                VALUES (@Name, @Description);
                SELECT last_insert_rowid();";

                // The INSERT produces no result set, so the scalar value comes from SELECT
                // last_insert_rowid(), the rowid of the row just inserted on this connection.
                var id = await connection.ExecuteScalarAsync<int>(sqlFertilizer, fertilizer, transaction);
                // Sets the id on the caller's object so it can be used without reading the
                // fertilizer back.
                fertilizer.Id = id;

                // Добавляем компоненты
                if (fertilizer.Components != null && fertilizer.Components.Any())
                {
                    string insertComponentSql = @"
                    INSERT INTO FertilizerComponents (FertilizerId, ElementId, MgPerMl)
                    VALUES (@FertilizerId, @ElementId, @MgPerMl)";

                    foreach (var component in fertilizer.Components)
                    {
                        // Uses the new id for FertilizerId, whatever FertilizerId the component
                        // objects carry.
                        await connection.ExecuteAsync(insertComponentSql, 
                            new { FertilizerId = id, component.ElementId, component.MgPerMl }, 
                            transaction);
                    }
                }

                await transaction.CommitAsync();
                return id;
            }
            catch
            {
                // Undoes the fertilizer insert and any component inserts, then rethrows the
                // original exception to the caller.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Replaces the fertilizer's name, description and full component set in one transaction.
        /// </summary>
        public async Task UpdateAsync(Fertilizer fertilizer)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // Обновляем удобрение
                string sqlFertilizer = @"
                UPDATE Fertilizers 
                SET Name = @Name, Description = @Description
                WHERE Id = @Id";
                
                await connection.ExecuteAsync(sqlFertilizer, fertilizer, transaction);

                // Удаляем старые компоненты
                string deleteComponentsSql = "DELETE FROM FertilizerComponents WHERE FertilizerId = @FertilizerId";
                // Deletes every existing component row before the new ones are inserted, so a null
                // or empty Components list leaves the fertilizer with no components, and the old
                // component row ids no longer exist.
                await connection.ExecuteAsync(deleteComponentsSql, new { FertilizerId = fertilizer.Id }, transaction);

                // Добавляем новые компоненты
                if (fertilizer.Components != null && fertilizer.Components.Any())
                {
                    string insertComponentSql = @"
                    INSERT INTO FertilizerComponents (FertilizerId, ElementId, MgPerMl)
                    VALUES (@FertilizerId, @ElementId, @MgPerMl)";

                    foreach (var component in fertilizer.Components)
                    {
                        await connection.ExecuteAsync(insertComponentSql, 
                            new { 
                                FertilizerId = fertilizer.Id, 
                                component.ElementId, 
                                component.MgPerMl 
                            }, 
                            transaction);
                    }
                }

                await transaction.CommitAsync();
            }
            catch
            {
                // A failure at any step restores both the old fertilizer values and the old
                // component rows.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Deletes only the Fertilizers row with this id; an id that matches nothing deletes
        /// nothing and raises no error.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            
            string sql = "DELETE FROM Fertilizers WHERE Id = @Id";
            await connection.ExecuteAsync(sql, new { Id = id });
        }

        public async Task<List<FertilizerComponent>> GetComponentsAsync(int fertilizerId)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            // Same join as GetAllAsync, limited to one fertilizer; returns an empty list when it
            // has no components.
            var results = await connection.QueryAsync<FertilizerComponent, Element, FertilizerComponent>(
                @"
            SELECT fc.*, e.*
            FROM FertilizerComponents fc
            LEFT JOIN Elements e ON fc.ElementId = e.Id
            WHERE fc.FertilizerId = @FertilizerId",
                (component, element) =>
                {
                    component.Element = element;
                    return component;
                },
                new { FertilizerId = fertilizerId });

            return results.ToList();
        }

        /// <summary>
        /// Inserts a single component row without a transaction and does not set an Id on the
        /// passed component.
        /// </summary>
        public async Task AddComponentAsync(int fertilizerId, FertilizerComponent component)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            
            string sql = @"
            INSERT INTO FertilizerComponents (FertilizerId, ElementId, MgPerMl)
            VALUES (@FertilizerId, @ElementId, @MgPerMl)";

            await connection.ExecuteAsync(sql, new { 
                FertilizerId = fertilizerId, 
                component.ElementId, 
                component.MgPerMl 
            });
        }

        /// <summary>
        /// Takes the id of the component row itself, not an element id or a fertilizer id.
        /// </summary>
        public async Task RemoveComponentAsync(int componentId)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            
            string sql = "DELETE FROM FertilizerComponents WHERE Id = @Id";
            await connection.ExecuteAsync(sql, new { Id = componentId });
        }
    }
}
