/*
 * Stores one entity type through an IDataConnection, reading each entity's key with the compiled
 * Id expression from its configuration. The constructor registers that configuration with the
 * connection before any other call can reach it. Remove and AddOrUpdate go entity by entity,
 * awaiting each connection call in order inside one transaction, while Add hands the whole array
 * to InsertAll in a single call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace melveVik.Services.Data.Core
{
    public class EntityRepository<TEntity> : EntityRepositoryBase<TEntity>
        where TEntity : class
    {

        private readonly IDataConnection _connection;

        private readonly Func<TEntity, object> _idFunc;



        public EntityRepository(IDataConnection connection, EntityConfiguration<TEntity> configuration)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));

            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            _idFunc = configuration.Id.Compile();
            _connection.RegisterEntity(configuration);
        }



        public override Task Add(params TEntity[] entities)
        {
            return _connection
                .InsertAll(entities);
        }

        public override async Task Remove(params TEntity[] entities)
        {
            // Commits only when this call began the transaction, so a transaction already open on
            // the connection is left to whoever opened it; the finally block commits even when a
            // delete throws, though the failed delete has then rolled back the ones before it.
            var isTransactionBegun = _connection.BeginTransaction();
            try
            {
                foreach (var entity in entities)
                {
                    var id = _idFunc.Invoke(entity);
                    await _connection
                        .Delete<TEntity>(id);
                }
            }
            finally
            {
                if (isTransactionBegun)
                    _connection.Commit();
            }
        }

        public override async Task<IEnumerable<TEntity>> GetAll()
        {
            var result = await _connection
                .GetAllWithChildren<TEntity>();

            // Copies the result into an array so callers get a materialized sequence.
            return result.ToArray();
        }

        public override async Task AddOrUpdate(params TEntity[] entities)
        {
            var isTransactionBegun = _connection.BeginTransaction();
            try
            {
                foreach (var entity in entities)
                {
                    var id = _idFunc.Invoke(entity);
                    await _connection
                        .InsertOrUpdate(entity, id);
                }
            }
            finally
            {
                if (isTransactionBegun)
                    _connection.Commit();
            }
        }

    }
}
