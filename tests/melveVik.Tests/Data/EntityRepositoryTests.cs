/*
 * Runs the LiteDB-backed repository classes against a database file that lives for one test. xUnit
 * builds a new instance per test; the constructor opens a uniquely named temp file and Dispose
 * closes and deletes it. Each test writes through EntityRepository, RepositoryContainer or the
 * connection, then reads back through ReadUntil.
 */
using LiteDB;
using melveVik.Services.Data.Core;
using melveVik.Services.Data.LiteDb;
using Xunit;

namespace melveVik.Tests.Data;

public class EntityRepositoryTests : IDisposable
{
    public class Owner
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class Pet
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public Owner? Owner { get; set; }
    }

    public class Car
    {
        public long Id { get; set; }
        public string Model { get; set; } = "";
    }

    /// <summary>
    /// The GUID in N format (32 hex digits, no dashes) keeps each test's file apart, so every test
    /// starts with an empty database.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"melveVik-data-{Guid.NewGuid():N}.db");
    private readonly LiteDbDataConnection _connection;

    public EntityRepositoryTests()
    {
        _connection = new LiteDbDataConnection($"Filename={_path};Upgrade=true");
    }

    public void Dispose()
    {
        // The connection is disposed first so the file is no longer held open when it is deleted.
        _connection.Dispose();
        File.Delete(_path);
    }

    // Writes go through the connection's queue, so reads poll until they see them. The first read
    // waits a moment: LiteDB 5.0.21 can fail a read of a collection that a queued insert is creating.
    private static async Task<T[]> ReadUntil<T>(Func<Task<IEnumerable<T>>> read, Func<T[], bool> done)
    {
        await Task.Delay(200);
        var result = Array.Empty<T>();
        // Each pass reads, keeps the array and tests it, so a read that already satisfies done
        // ends the loop with no delay. After 100 failed passes (about 5 seconds of delays after
        // the first 200 ms), the last read is returned anyway and the caller's asserts fail on the
        // real state.
        for (var i = 0; i < 100 && !done(result = (await read()).ToArray()); i++)
            await Task.Delay(50);
        return result;
    }

    [Fact]
    public async Task Entities_are_added_updated_and_removed()
    {
        var owners = new EntityRepository<Owner>(_connection, new EntityConfiguration<Owner> { Id = o => o.Id });

        await owners.Add(new Owner { Id = 1, Name = "Ann" }, new Owner { Id = 2, Name = "Bob" });
        var all = await ReadUntil(owners.GetAll, r => r.Length == 2);
        Assert.Equal(new[] { "Ann", "Bob" }, all.OrderBy(o => o.Id).Select(o => o.Name));

        await owners.AddOrUpdate(new Owner { Id = 1, Name = "Anna" });
        // The count stays 2 across an update, so the wait keys on the new name instead.
        all = await ReadUntil(owners.GetAll, r => r.Any(o => o.Name == "Anna"));
        Assert.Equal(2, all.Length);
        Assert.Equal("Anna", all.Single(o => o.Id == 1).Name);

        // Only the Id is filled in: the stored owner is found through the configured Id selector,
        // not by the whole object.
        await owners.Remove(new Owner { Id = 2 });
        all = await ReadUntil(owners.GetAll, r => r.Length == 1);
        Assert.Equal(1, Assert.Single(all).Id);
    }

    [Fact]
    public async Task A_configured_reference_comes_back_filled()
    {
        var owners = new EntityRepository<Owner>(_connection, new EntityConfiguration<Owner> { Id = o => o.Id });
        var pets = new EntityRepository<Pet>(_connection, new EntityConfiguration<Pet>
        {
            Id = p => p.Id,
            References = { new EntityReference<Pet>(nameof(Owner), p => p.Owner!) }
        });

        await owners.Add(new Owner { Id = 7, Name = "Carla" });
        await pets.Add(new Pet { Id = 1, Name = "Rex", Owner = new Owner { Id = 7 } });

        // The pet was stored with an owner holding only Id 7, so seeing Carla's name shows the
        // read filled the reference from the owners collection.
        var all = await ReadUntil(pets.GetAll, r => r.Length == 1 && r[0].Owner?.Name == "Carla");
        Assert.Equal("Carla", Assert.Single(all).Owner!.Name);
    }

    [Fact]
    public async Task A_failed_write_reaches_its_caller_and_later_writes_still_run()
    {
        var owners = new EntityRepository<Owner>(_connection, new EntityConfiguration<Owner> { Id = o => o.Id });

        await owners.Add(new Owner { Id = 1, Name = "Ann" });
        // Id 1 already exists, so the queued insert fails and its LiteException surfaces through
        // the awaited Add.
        await Assert.ThrowsAsync<LiteException>(() => owners.Add(new Owner { Id = 1, Name = "Anna" }));
        await owners.Add(new Owner { Id = 2, Name = "Bob" });

        var all = await ReadUntil(owners.GetAll, r => r.Length == 2);
        Assert.Equal(new[] { "Ann", "Bob" }, all.OrderBy(o => o.Id).Select(o => o.Name));
    }

    [Fact]
    public async Task Writes_in_a_transaction_are_rolled_back_together()
    {
        var owners = new EntityRepository<Owner>(_connection, new EntityConfiguration<Owner> { Id = o => o.Id });

        Assert.True(_connection.BeginTransaction());
        await _connection.Insert(new Owner { Id = 1, Name = "Ann" });
        await Assert.ThrowsAsync<LiteException>(() => _connection.Insert(new Owner { Id = 1, Name = "Anna" }));
        _connection.Commit();

        // The set is empty despite the Commit, because the failure rolled back Ann's insert too.
        // One read is enough, since polling for an empty result would pass at once anyway.
        Assert.Empty(await owners.GetAll());
    }

    [Fact]
    public async Task Writes_queued_before_dispose_are_kept()
    {
        var owners = new EntityRepository<Owner>(_connection, new EntityConfiguration<Owner> { Id = o => o.Id });

        var adding = owners.Add(Enumerable.Range(1, 1000).Select(i => new Owner { Id = i, Name = $"Owner {i}" }).ToArray());
        // The connection is disposed while the 1000-entity Add is still queued. The awaited task
        // and the reopened file show the queue was drained before the connection closed.
        _connection.Dispose();
        await adding;

        using var reopened = new LiteDbDataConnection($"Filename={_path};Upgrade=true");
        Assert.Equal(1000, (await reopened.GetAll<Owner>()).Count());
    }

    [Fact]
    public async Task The_container_routes_each_entity_to_the_repository_of_its_type()
    {
        var owners = new EntityRepository<Owner>(_connection, new EntityConfiguration<Owner> { Id = o => o.Id });
        var cars = new EntityRepository<Car>(_connection, new EntityConfiguration<Car> { Id = c => c.Id });
        var container = new RepositoryContainer<object>(new IRepository[] { owners, cars });

        await container.Add(new Owner { Id = 3, Name = "Dan" }, new Car { Id = 4, Model = "Mini" });

        var ownersStored = await ReadUntil(owners.GetAll, r => r.Length == 1);
        var carsStored = await ReadUntil(cars.GetAll, r => r.Length == 1);
        Assert.Equal("Dan", Assert.Single(ownersStored).Name);
        Assert.Equal("Mini", Assert.Single(carsStored).Model);

        // GetAll on the container joins the results of every repository: one owner plus one car.
        var everything = await container.GetAll();
        Assert.Equal(2, everything.Count());
        Assert.Contains(everything, e => e is Car { Model: "Mini" });
    }
}
