/*
 * Tests MtEaInstaller.Install against a fake MetaQuotes Terminal tree under a temporary root. Each
 * test points XDG_CONFIG_HOME at that tree and restores the old value afterwards. Install is
 * called three times. The first call overwrites an outdated extracted expert and copies into the
 * terminal folders, returning 8. After one installed file is edited, the second call returns 1,
 * and the third returns 0 once everything matches again.
 */
using melveVik.MirroringModule.Utils;
using Xunit;

namespace melveVik.Tests.Mirroring;

// The installer finds the terminals under the user's application data folder, which on Linux follows
// XDG_CONFIG_HOME; this collection changes that variable, so it runs alone.
[CollectionDefinition(nameof(ApplicationDataFolder), DisableParallelization = true)]
public class ApplicationDataFolder
{
}

[Collection(nameof(ApplicationDataFolder))]
public class MtEaInstallerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"melveVik-experts-{Guid.NewGuid():N}");
    /// <summary>
    /// The previous value, which may be null, is kept so Dispose can put it back. Setting null
    /// removes the variable.
    /// </summary>
    private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public MtEaInstallerTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        // The recursive delete removes everything the test built, including the fake config home.
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Experts_are_extracted_and_copied_only_where_the_hash_differs()
    {
        var terminals = Path.Combine(_root, "config", "MetaQuotes", "Terminal");
        foreach (var folder in new[] { "T1", "T2", "Common" })
            Directory.CreateDirectory(Path.Combine(terminals, folder));
        var data = Path.Combine(_root, "data");
        var extracted = Path.Combine(data, "MtExperts", "melveVik Slave.ex5");
        Directory.CreateDirectory(Path.GetDirectoryName(extracted)!);
        // The extracted file starts with different content, so the first install has to overwrite
        // it.
        File.WriteAllText(extracted, "an older build");

        Assert.Equal(8, await MtEaInstaller.Install(data, "melveVik"));
        Assert.Contains("stubs/MetaTraderTerminal", File.ReadAllText(extracted));
        var installed = Path.Combine(terminals, "T2", "MQL5", "Experts", "melveVik", "melveVik Slave.ex5");
        Assert.Equal(File.ReadAllBytes(extracted), File.ReadAllBytes(installed));
        Assert.False(Directory.Exists(Path.Combine(terminals, "Common", "MQL4")));

        File.WriteAllText(installed, "edited");
        Assert.Equal(1, await MtEaInstaller.Install(data, "melveVik"));
        Assert.Equal(0, await MtEaInstaller.Install(data, "melveVik"));
    }
}
