using melveVik.MirroringModule.Profiles;
using Xunit;

namespace melveVik.Tests.Mirroring;

public class ProfilesTests
{
    // The list's duplicate and remove commands: Clone, rename, add, and remove through the module's profile repository.
    [Fact]
    public async Task Duplicated_and_removed_profiles_are_kept_by_the_profile_repository()
    {
        using var store = new ProfileStore();
        var original = new Mt4ToCtraderProfile { Name = "London" };
        original.RelationalMasterAccount!.Port = 10050;
        await store.Profiles.Add(original);

        var duplicate = (Mt4ToCtraderProfile)original.Clone();
        duplicate.Name = original.Name + " Duplicate";
        await store.Profiles.Add(duplicate);

        var profiles = await store.ReadUntil(profiles => profiles.Length == 2);
        Assert.Equal(new[] { "London", "London Duplicate" }, profiles.Select(profile => profile.Name).OrderBy(name => name));
        Assert.All(profiles, profile => Assert.Equal(10050, ((Mt4ToCtraderProfile)profile).RelationalMasterAccount!.Port));

        await store.Profiles.Remove(original);
        Assert.Equal("London Duplicate", Assert.Single(await store.ReadUntil(profiles => profiles.Length == 1)).Name);
    }
}
