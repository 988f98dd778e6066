/*
 * Abstracts a storage backend: typed insert, query, delete and schema calls keyed by an object id,
 * plus transaction control. EntityRepository registers its configuration through RegisterEntity
 * and then uses only InsertAll, InsertOrUpdate, Delete, GetAllWithChildren, BeginTransaction and
 * Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace melveVik.Services.Data.Core
{
    public interface IDataConnection : IDisposable
    {

        Task Insert<T>(T entity);

        Task InsertAll<T>(IEnumerable<T> entities);

        Task InsertOrUpdate<T>(T entity, object id);



        Task<T> Get<T>(object id);

        Task<IEnumerable<T>> GetAll<T>();

        Task<IEnumerable<T>> GetWhen<T>(Expression<Func<T, bool>> predicate);



        Task<T> GetWithChildren<T>(object id);

        Task<IEnumerable<T>> GetAllWithChildren<T>();

        Task<IEnumerable<T>> GetWhenWithChildren<T>(Expression<Func<T, bool>> predicate);



        Task Delete<T>(object id);

        Task DeleteAll<T>();

        Task DeleteWhen<T>(Expression<Func<T, bool>> predicate);



        void RegisterEntity<T>(EntityConfiguration<T> configuration);



        void Ignore<T>(Expression<Func<T, object>> expression);

        Task DropTable<T>();



        bool Commit();

        /// <summary>
        /// Its result tells EntityRepository whether it started a transaction and must therefore
        /// commit it.
        /// </summary>
        bool BeginTransaction();

    }
}
