/*
 * Routes each entity to the first contained repository whose EntityType equals the entity's
 * runtime type, awaiting the calls one at a time in input order. GetAll instead asks every
 * repository and merges what each returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace melveVik.Services.Data.Core
{
    public class RepositoryContainer<TEntity> : EntityRepositoryBase<TEntity>
        where TEntity : class
    {

        private readonly IEnumerable<IRepository> _repositories;



        public RepositoryContainer(IEnumerable<IRepository> repositories)
        {
            // Kept as given and enumerated again for every entity, so a lazily built sequence is
            // re-evaluated each time.
            _repositories = repositories;
        }


        public override async Task Add(params TEntity[] entities)
        {
            foreach (var entity in entities)
            {
                // The match is exact: an entity of a type derived from a repository's type finds
                // no repository, and an entity with no match is skipped without error.
                var repository = _repositories.FirstOrDefault(iRepository => iRepository.EntityType == entity.GetType());
                if (repository != null)
                {
                    await repository.Add(entity);
                }
            }
        }

        public override async Task Remove(params TEntity[] entities)
        {
            foreach (var entity in entities)
            {
                var repository = _repositories.FirstOrDefault(iRepository => iRepository.EntityType == entity.GetType());
                if (repository != null)
                {
                    await repository.Remove(entity);
                }
            }
        }

        public override async Task<IEnumerable<TEntity>> GetAll()
        {
            var result = new List<TEntity>();
            foreach (var repository in _repositories)
            {
                // Each repository filters its own entities with OfType, so only those assignable
                // to TEntity are collected, in repository order.
                var entities = await repository.GetAll<TEntity>();
                result.AddRange(entities);
            }
            return result;
        }

        public override async Task AddOrUpdate(params TEntity[] entities)
        {
            foreach (var entity in entities)
            {
                var repository = _repositories.FirstOrDefault(iRepository => iRepository.EntityType == entity.GetType());
                if (repository != null)
                {
                    await repository.AddOrUpdate(entity);
                }
            }
        }
    }
}
