using melveVik.MirroringModule.Profiles;
using melveVik.Services.Data.Core;
using melveVik.Services.Data.LiteDb;
using melveVik.SharedModule.ObservableCollections;
using Prism.Ioc;
using ScheduledTasks;
using Services;

namespace melveVik.Tests.Mirroring;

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

    // Writes go through the connection's queue, so reads poll until they see them.
    public async Task<IProfile[]> ReadUntil(Func<IProfile[], bool> done)
    {
        var profiles = Array.Empty<IProfile>();
        for (var i = 0; i < 100 && !done(profiles = (await Profiles.GetAll()).ToArray()); i++)
            await Task.Delay(50);
        return profiles;
    }

    public void Dispose()
    {
        _connection.Dispose();
        File.Delete(_path);
    }
}
