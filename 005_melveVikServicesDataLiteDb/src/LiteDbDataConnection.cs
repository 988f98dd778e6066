/*
 * Keeps records of any type in a LiteDB database, one collection per type. Every write (insert,
 * upsert, delete, drop) and the transaction calls are wrapped in a delegate and posted to a buffer
 * linked to an action block that runs on one thread of its own, so writes run one at a time in the
 * order they were queued, inside the transaction that thread holds. Reads skip that queue and run
 * on the thread pool. RegisterEntity must run before the affected type is
 * used; it sets up ids, ignored members and references on the global mapper, and the
 * "WithChildren" reads later use those references.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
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
        private readonly ActionBlock<Action> _writesBlock;
        private readonly WriteThreadScheduler _writesScheduler = new WriteThreadScheduler();
        
        public LiteDbDataConnection(string connectionString)
        {
            _liteDatabase = new LiteDatabase(connectionString);
            // Runs on every construction, before any write can be queued.
            _liteDatabase.Rebuild();

            // MaxDegreeOfParallelism 1 makes the queued actions run one after another, the
            // scheduler keeps them on one thread, and PropagateCompletion lets Dispose complete the
            // action block through the buffer.
            _writesBuffer.LinkTo(_writesBlock = new ActionBlock<Action>(action => action?.Invoke(), 
                new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = 1,
                    TaskScheduler = _writesScheduler
                }), 
                new DataflowLinkOptions { PropagateCompletion = true });
        }

        public async Task Insert<T>(T entity)
        {
            // The returned task finishes when the insert has run, and fails with its exception.
            await Write(() => _liteDatabase.GetCollection<T>().Insert(entity));
        }
        
        public async Task InsertAll<T>(IEnumerable<T> entities)
        {
            // All entities go in one queued action, so the sequence is only enumerated when that
            // action runs.
            await Write(() =>
            {
                foreach (var entity in entities)
                {
                    _liteDatabase.GetCollection<T>().Insert(entity);
                }
            });
        }

        public async Task InsertOrUpdate<T>(T entity, object id)
        {
            await Write(() => 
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
            await Write(() => 
                _liteDatabase.GetCollection<T>().Delete(new BsonValue(id)));
        }
        
        public async Task DeleteAll<T>()
        {
            await Write(() => 
                _liteDatabase.GetCollection<T>().DeleteAll());
        }

        public async Task DeleteWhen<T>(Expression<Func<T, bool>> predicate)
        {
            await Write(() => 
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
            await Write(() => _liteDatabase.DropCollection(typeof(T).Name));
        }

        /// <summary>
        /// Commit and BeginTransaction go through the write queue, because LiteDB binds a
        /// transaction to the thread that began it, and wait there for their result.
        /// </summary>
        public bool Commit()
        {
            var isCommitted = false;
            Write(() => isCommitted = _liteDatabase.Commit()).GetAwaiter().GetResult();
            return isCommitted;
        }

        public bool BeginTransaction()
        {
            var isBegun = false;
            Write(() => isBegun = _liteDatabase.BeginTrans()).GetAwaiter().GetResult();
            return isBegun;
        }

        public void Dispose()
        {
            // Stops the buffer accepting new writes and waits for the writes still queued before
            // the database is disposed.
            _writesBuffer.Complete();
            _writesBlock.Completion.Wait();
            _writesScheduler.Dispose();
            _liteDatabase.Dispose();
        }

        /// <summary>
        /// Queues a write. The task finishes when it has run and fails with its exception, which
        /// is kept out of the action block so later writes still run. After Dispose the buffer
        /// declines the write, which is dropped.
        /// </summary>
        private Task Write(Action write)
        {
            var written = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_writesBuffer.Post(() =>
                {
                    try
                    {
                        write();
                        written.SetResult(true);
                    }
                    catch (Exception exception)
                    {
                        written.SetException(exception);
                    }
                }))
            {
                written.SetResult(false);
            }

            return written.Task;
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

        /// <summary>
        /// Runs the tasks queued to it one after another on a background thread of its own, which
        /// ends on Dispose.
        /// </summary>
        private class WriteThreadScheduler : TaskScheduler, IDisposable
        {
            private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();

            public WriteThreadScheduler()
            {
                new Thread(() =>
                {
                    foreach (var task in _tasks.GetConsumingEnumerable())
                    {
                        TryExecuteTask(task);
                    }
                }) { IsBackground = true }.Start();
            }

            protected override void QueueTask(Task task)
            {
                _tasks.Add(task);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                return false;
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return _tasks.ToArray();
            }

            public void Dispose()
            {
                _tasks.CompleteAdding();
            }
        }
    }
}
