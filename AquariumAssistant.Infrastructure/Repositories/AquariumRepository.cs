/*
 * Reads and writes aquarium rows in SQLite through Dapper. Every method takes a fresh open
 * connection from the database manager and disposes it on return, so no connection is shared
 * between calls. The two read methods build an object graph of aquarium, its profile, the
 * profile's element links and the element behind each link. GetByIdAsync loads this graph one
 * query at a time for a single aquarium, while GetAllAsync loads it in batches keyed by sets of
 * ids. AddAsync writes the generated key back onto the passed object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AquariumAssistant.Domain.Entities;
using AquariumAssistant.Infrastructure.Interfaces;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace AquariumAssistant.Infrastructure.Repositories
{
    /// <summary>
    /// Репозиторий для работы с аквариумами
    /// </summary>
    public class AquariumRepository : IAquariumRepository
    {
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Source of the per-call connections that every method below uses.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;

        public AquariumRepository(SqliteConnection connection, IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
            _connection = connection;
        }

        /// <summary>
        /// Получает аквариум по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор аквариума</param>
        /// <returns>Аквариум с указанным идентификатором или null, если не найден</returns>
        public async Task<Aquarium?> GetByIdAsync(int id)
        {
            // Disposed by await using when the method returns, including on an exception.
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            // Yields null when no row matches and throws if more than one row has this Id.
            var aquarium = await connection.QuerySingleOrDefaultAsync<Aquarium>(
                "SELECT * FROM Aquariums WHERE Id = @Id",
                new { Id = id });

            if (aquarium == null)
                return null;

            // Если указан профиль, подгружаем его
            if (aquarium.ProfileId.HasValue)
            {
                // If the referenced profile row is gone, the aquarium is still returned, with
                // Profile left unset.
                var profile = await connection.QuerySingleOrDefaultAsync<Profile>(
                    "SELECT * FROM Profiles WHERE Id = @ProfileId",
                    new { ProfileId = aquarium.ProfileId.Value });

                if (profile != null)
                {
                    // Загружаем элементы профиля
                    aquarium.Profile = profile;

                    // Link rows between the profile and elements; each carries an ElementId that
                    // is resolved below.
                    var profileElements = await connection.QueryAsync<ProfileElement>(
                        "SELECT * FROM ProfileElements WHERE ProfileId = @ProfileId",
                        new { ProfileId = profile.Id });

                    // With no links, ProfileElements keeps whatever value the Profile entity
                    // starts with.
                    if (profileElements.Any())
                    {
                        // Загружаем информацию об элементах
                        var elementIds = profileElements.Select(pe => pe.ElementId).Distinct();
                        // Dapper expands the IN parameter into one placeholder per id. Distinct
                        // above keeps repeated element ids from being sent twice.
                        var elements = await connection.QueryAsync<Element>(
                            "SELECT * FROM Elements WHERE Id IN @ElementIds",
                            new { ElementIds = elementIds });

                        // Keyed by element Id so each link resolves in constant time; ToDictionary
                        // throws if two rows share an Id.
                        var elementDict = elements.ToDictionary(e => e.Id);

                        // Связываем информацию об элементах
                        var profileElementsList = profileElements.ToList();
                        foreach (var profileElement in profileElementsList)
                        {
                            // A link whose element row is missing keeps Element unset rather than
                            // failing the read.
                            if (elementDict.TryGetValue(profileElement.ElementId, out var element))
                            {
                                profileElement.Element = element;
                            }
                        }

                        // Assigned after the loop so the profile gets the same objects that just
                        // had Element filled in.
                        profile.ProfileElements = profileElementsList;
                    }
                }
            }

            return aquarium;
        }

        /// <summary>
        /// Получает все аквариумы
        /// </summary>
        /// <returns>Коллекция всех аквариумов</returns>
        public async Task<IEnumerable<Aquarium>> GetAllAsync()
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            // Ordered by Name, so the returned list follows that order.
            var aquariums = await connection.QueryAsync<Aquarium>("SELECT * FROM Aquariums ORDER BY Name");
            var aquariumsList = aquariums.ToList();

            // Загружаем связанные профили (ОДИН раз) и элементы (ОДИН раз)
            var profileIds = aquariumsList.Where(a => a.ProfileId.HasValue).Select(a => a.ProfileId!.Value).Distinct().ToList();
            // Batching keeps the number of queries fixed at most at four, whatever the aquarium
            // count. For example, three aquariums where two use profile 5 and one has none give
            // profileIds [5] and a single profile query.
            if (profileIds.Any())
            {
                var profiles = await connection.QueryAsync<Profile>(
                    "SELECT * FROM Profiles WHERE Id IN @Ids", new { Ids = profileIds });
                // One Profile instance per id, so aquariums sharing a profile share the same
                // object.
                var profilesDict = profiles.ToDictionary(p => p.Id);

                // Подключаем профили к аквариумам
                foreach (var a in aquariumsList)
                {
                    // An aquarium whose profile row is missing is left with Profile unset and is
                    // skipped by the loop below.
                    if (a.ProfileId.HasValue && profilesDict.TryGetValue(a.ProfileId.Value, out var p))
                        a.Profile = p;
                }

                // Загружаем все ProfileElements для этих профилей, затем — элементы
                var profileElements = await connection.QueryAsync<ProfileElement>(
                    "SELECT * FROM ProfileElements WHERE ProfileId IN @ProfileIds", new { ProfileIds = profileIds });

                // Element ids are collected across all profiles at once, so each element is
                // fetched only once.
                var elementIds = profileElements.Select(pe => pe.ElementId).Distinct();
                var elements = await connection.QueryAsync<Element>(
                    "SELECT * FROM Elements WHERE Id IN @ElementIds", new { ElementIds = elementIds });
                var elementsDict = elements.ToDictionary(e => e.Id);

                // Groups the links by owning profile. For example, links (5,1), (5,2), (7,1) give
                // 5→[1,2] and 7→[1].
                var peGrouped = profileElements.GroupBy(pe => pe.ProfileId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var a in aquariumsList.Where(a => a.Profile != null))
                {
                    // A profile with no links is absent from peGrouped and keeps its default
                    // ProfileElements.
                    if (peGrouped.TryGetValue(a.Profile!.Id, out var list))
                    {
                        foreach (var pe in list)
                        {
                            if (elementsDict.TryGetValue(pe.ElementId, out var el))
                                pe.Element = el;
                        }
                        // When several aquariums share a profile, this repeats the same assignment
                        // on the one shared Profile object.
                        a.Profile!.ProfileElements = list;
                    }
                }
            }

            // Замеры можно не подгружать здесь
            return aquariumsList;
        }

        /// <summary>
        /// Добавляет новый аквариум
        /// </summary>
        /// <param name="aquarium">Аквариум для добавления</param>
        public async Task AddAsync(Aquarium aquarium)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            // The INSERT and last_insert_rowid() run on one connection in one command, so the
            // scalar is the rowid of this insert.
            var id = await connection.ExecuteScalarAsync<int>(@"
            INSERT INTO Aquariums (Name, Volume, DefaultWaterChangePercent, Description, ProfileId)
            VALUES (@Name, @Volume, @DefaultWaterChangePercent, @Description, @ProfileId);
            SELECT last_insert_rowid();",
                new
                {
                    aquarium.Name,
                    aquarium.Volume,
                    aquarium.DefaultWaterChangePercent,
                    aquarium.Description,
                    ProfileId = aquarium.ProfileId.HasValue ? (object)aquarium.ProfileId.Value : DBNull.Value
                });

            // Lets the caller use the generated key straight away.
            aquarium.Id = id;
        }

        /// <summary>
        /// Обновляет существующий аквариум
        /// </summary>
        /// <param name="aquarium">Аквариум для обновления</param>
        public async Task UpdateAsync(Aquarium aquarium)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();

            // Overwrites every column. If no row has this Id, nothing changes and no error is
            // raised, because the affected-row count is discarded.
            await connection.ExecuteAsync(@"
            UPDATE Aquariums 
            SET Name = @Name, 
                Volume = @Volume, 
                DefaultWaterChangePercent = @DefaultWaterChangePercent, 
                Description = @Description,
                ProfileId = @ProfileId
            WHERE Id = @Id",
                new
                {
                    aquarium.Id,
                    aquarium.Name,
                    aquarium.Volume,
                    aquarium.DefaultWaterChangePercent,
                    aquarium.Description,
                    ProfileId = aquarium.ProfileId.HasValue ? (object)aquarium.ProfileId.Value : DBNull.Value
                });
        }

        /// <summary>
        /// Удаляет аквариум по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор аквариума для удаления</param>
        public async Task DeleteAsync(int id)
        {
            await using var connection = await _databaseManager.GetOpenConnectionAsync();
            // Deleting an Id that does not exist is silently a no-op.
            await connection.ExecuteAsync("DELETE FROM Aquariums WHERE Id = @Id", new { Id = id });
        }
    }
}
