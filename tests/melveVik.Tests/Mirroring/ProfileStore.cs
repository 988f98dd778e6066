using melveVik.MirroringModule.Profiles;
using melveVik.Services.Data.Core;
using melveVik.Services.Data.LiteDb;
using melveVik.SharedModule.ObservableCollections;
using Prism.Ioc;
using ScheduledTasks;
using Services;
using Xunit;

namespace melveVik.Tests.Mirroring;

// The module's RegisterTypes tells LiteDB's global mapper to ignore members, which works once per process,
// and that mapper is not safe while other tests build mappings of the same types: the tests of this
// collection share one store and run alone.
[CollectionDefinition(nameof(ProfileStore), DisableParallelization = true)]
public class ProfileStoreCollection : ICollectionFixture<ProfileStore>
{
}

/// <summary>
/// The profile repositories as the mirroring module registers them, over a LiteDB file in the temp folder.
/// </summary>
public sealed class ProfileStore : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"melveVik-mirroring-{Guid.NewGuid():N}.db");
    private readonly LiteDbDataConnection _connection;

    public ProfileStore()
    {
        _connection = new LiteDbDataConnection($"Filename={_path};Upgrade=true");
        var container = new PrismContainer();
        new MirroringModule.Module(new HomeLauncherItemsCollection(), new ServiceManager(), new SettingsLauncherItemsCollection(),
            new MenuItemsCollection(), _connection, new ScheduledTaskManager()).RegisterTypes(container);
        Profiles = container.Resolve<IEntityRepository<IProfile>>();
    }

    public IEntityRepository<IProfile> Profiles { get; }

    // Writes go through the connection's queue (and a read may see an older snapshot), so reads poll until
    // the named profile is as expected.
    public async Task<IProfile?> ReadUntil(string name, Func<IProfile?, bool> done)
    {
        IProfile? profile = null;
        for (var i = 0; i < 100 && !done(profile = (await Profiles.GetAll()).SingleOrDefault(iProfile => iProfile.Name == name)); i++)
            await Task.Delay(50);
        return profile;
    }

    public void Dispose()
    {
        _connection.Dispose();
        File.Delete(_path);
    }
}
