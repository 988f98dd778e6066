/*
 * Adds the typed Add, Remove and GetAll members to IRepository for repositories of one entity
 * class.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace melveVik.Services.Data.Core
{
    public interface IEntityRepository<TEntity> : IRepository
        where TEntity : class
    {

        Task Add(params TEntity[] entities);

        Task Remove(params TEntity[] entities);

        Task<IEnumerable<TEntity>> GetAll();

    }
}
