/*
 * Supplies the untyped IRepository members by converting to and from TEntity, so each repository
 * only implements the typed Add, Remove, GetAll and AddOrUpdate; EntityType reports TEntity for
 * routing.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace melveVik.Services.Data.Core
{
    public abstract class EntityRepositoryBase<TEntity> : IEntityRepository<TEntity>
        where TEntity : class
    {

        public Type EntityType => typeof(TEntity);



        public abstract Task Add(params TEntity[] entities);

        public virtual Task Add<T>(params T[] entities)
            where T: class
        {
            // The as cast turns any item that is not a TEntity into a null element, which is
            // passed on unchanged; the ! only silences the nullable warning.
            return Add(entities.Select(iEntity => iEntity as TEntity)
                .ToArray()!);
        }

        public abstract Task Remove(params TEntity[] entities);

        public virtual Task Remove<T>(params T[] entities)
            where T : class
        {
            return Remove(entities.Select(iEntity => iEntity as TEntity).ToArray()!);
        }

        public abstract Task<IEnumerable<TEntity>> GetAll();

        public virtual async Task<IEnumerable<T>> GetAll<T>()
            where T : class
        {
            var entities = await GetAll();
            // OfType drops entities that are not a T, so asking for an unrelated type yields an
            // empty sequence.
            return entities.OfType<T>();
        }

        public abstract Task AddOrUpdate(params TEntity[] entities);

        public virtual Task AddOrUpdate<T>(params T[] entities)
            where T: class
        {
            return AddOrUpdate(entities.Select(iEntity => iEntity as TEntity)
                .ToArray()!);
        }

    }
}
