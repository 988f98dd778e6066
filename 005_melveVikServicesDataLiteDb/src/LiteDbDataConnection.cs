/*
 * Keeps records of any type in a LiteDB database, one collection per type. Every write (insert,
 * upsert, delete, drop) is wrapped in a delegate and posted to a buffer linked to a
 * single-threaded action block, so writes run one at a time in the order they were queued. Reads
 * skip that queue and run on the thread pool. RegisterEntity must run before the affected type is
 * used; it sets up ids, ignored members and references on the global mapper, and the
 * "WithChildren" reads later use those references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using melveVik.Services.Data.Core;
using LiteDB;

namespace melveVik.Services.Data.LiteDb
{
    public class LiteDbDataConnection : IDataConnection, IDisposable
    {
        private readonly LiteDatabase _liteDatabase;
        /// <summary>
        /// Maps each registered type to its reference expressions, which GetIncludedCollection uses
        /// to load child records.
        /// </summary>
        private readonly Dictionary<Type, IEnumerable<object>> _collectionReferences = new Dictionary<Type, IEnumerable<object>>();
        private readonly BufferBlock<Action> _writesBuffer = new BufferBlock<Action>();
        
        public LiteDbDataConnection(string connectionString)
        {
            _liteDatabase = new LiteDatabase(connectionString);
            // Runs on every construction, before any write can be queued.
            _liteDatabase.Rebuild();

            // MaxDegreeOfParallelism 1 makes the queued actions run one after another, and
            // PropagateCompletion lets Dispose complete the action block through the buffer.
            _writesBuffer.LinkTo(new ActionBlock<Action>(action => action?.Invoke(), 
                new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = 1
                }), 
                new DataflowLinkOptions { PropagateCompletion = true });
        }

        public async Task Insert<T>(T entity)
        {
            // The returned task finishes when the buffer accepts the delegate, not when the insert
            // has run.
            await _writesBuffer.SendAsync(() => _liteDatabase.GetCollection<T>().Insert(entity));
        }
        
        public async Task InsertAll<T>(IEnumerable<T> entities)
        {
            // All entities go in one queued action, so the sequence is only enumerated when that
            // action runs.
            await _writesBuffer.SendAsync(() =>
            {
                foreach (var entity in entities)
                {
                    _liteDatabase.GetCollection<T>().Insert(entity);
                }
            });
        }

        public async Task InsertOrUpdate<T>(T entity, object id)
        {
            await _writesBuffer.SendAsync(() => 
                _liteDatabase.GetCollection<T>().Upsert(new BsonValue(id), entity));
        }

        public Task<T> GetWithChildren<T>(object id)
        {
            return Task.Run(() => GetIncludedCollection<T>().FindById(new BsonValue(id)));
        }

        public Task<T> Get<T>(object id)
        {
            return Task.Run(() => _liteDatabase.GetCollection<T>().FindById(new BsonValue(id)));
        }

        public Task<IEnumerable<T>> GetAll<T>()
        {
            return Task.Run(() => _liteDatabase.GetCollection<T>().FindAll());
        }

        public Task<IEnumerable<T>> GetAllWithChildren<T>()
        {
            return Task.Run(() => GetIncludedCollection<T>().FindAll());
        }

        public Task<IEnumerable<T>> GetWhenWithChildren<T>(Expression<Func<T, bool>> predicate)
        {
            return Task.Run(() => GetIncludedCollection<T>().Find(predicate));
        }

        public Task<IEnumerable<T>> GetWhen<T>(Expression<Func<T, bool>> predicate)
        {
            return Task.Run(() => _liteDatabase.GetCollection<T>().Find(predicate));
        }

        public async Task Delete<T>(object id)
        {
            await _writesBuffer.SendAsync(() => 
                _liteDatabase.GetCollection<T>().Delete(new BsonValue(id)));
        }
        
        public async Task DeleteAll<T>()
        {
            await _writesBuffer.SendAsync(() => 
                _liteDatabase.GetCollection<T>().DeleteAll());
        }

        public async Task DeleteWhen<T>(Expression<Func<T, bool>> predicate)
        {
            await _writesBuffer.SendAsync(() => 
                _liteDatabase.GetCollection<T>().DeleteMany(predicate));
        }

        /// <summary>
        /// Changes BsonMapper.Global, so the mapping applies to every database that uses the global
        /// mapper.
        /// </summary>
        public void RegisterEntity<T>(EntityConfiguration<T> configuration)
        {
            if (configuration.Id != null)
            {
                // The false argument turns off automatic id generation for this id member.
                BsonMapper.Global.Entity<T>().Id(configuration.Id, false);
            }

            foreach (var reference in configuration.References)
            {
                BsonMapper.Global.Entity<T>().DbRef(reference.Expression, reference.Name);
            }

            // Overwrites any earlier registration of T. Select is lazy, so each read enumerates
            // configuration.References again.
            _collectionReferences[typeof(T)] = configuration.References.Select(iReference => iReference.Expression);

            foreach (var ignore in configuration.Ignores)
            {
                BsonMapper.Global.Entity<T>().Ignore(ignore);
            }
        }

        public async Task DropTable<T>()
        {
            // Uses typeof(T).Name as the collection name.
            await _writesBuffer.SendAsync(() => _liteDatabase.DropCollection(typeof(T).Name));
        }

        /// <summary>
        /// Commit and BeginTransaction run directly on the caller's thread and do not go through
        /// the write queue.
        /// </summary>
        public bool Commit()
        {
            return _liteDatabase.Commit();
        }

        public bool BeginTransaction()
        {
            return _liteDatabase.BeginTrans();
        }

        public void Dispose()
        {
            // Stops the buffer accepting new writes. The database is then disposed without waiting
            // for the writes still queued.
            _writesBuffer.Complete();
            _liteDatabase.Dispose();
        }

        private ILiteCollection<T> GetIncludedCollection<T>()
        {
            var collection = _liteDatabase.GetCollection<T>();

            if (_collectionReferences.ContainsKey(typeof(T)))
            {
                foreach (var reference in _collectionReferences[typeof(T)])
                {
                    // Each stored expression is cast back to its typed form, and each Include adds
                    // one more reference path to load.
                    collection = collection.Include((Expression<Func<T, object>>) reference);
                }
            }
            
            return collection;
        }

        public void Ignore<T>(Expression<Func<T, object>> expression)
        {
            BsonMapper.Global.Entity<T>().Ignore(expression);
        }
    }
}
