/*
 * Untyped repository surface used for routing: RepositoryContainer matches EntityType against an
 * entity's runtime type and calls these generic members on the chosen repository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace melveVik.Services.Data.Core
{
    public interface IRepository
    {

        Type EntityType { get; }

        Task Add<T>(params T[] entities)
            where T : class;


        Task Remove<T>(params T[] entities)
            where T : class;


        Task<IEnumerable<T>> GetAll<T>()
            where T : class;


        Task AddOrUpdate<T>(params T[] entities)
            where T : class;

    }
}
