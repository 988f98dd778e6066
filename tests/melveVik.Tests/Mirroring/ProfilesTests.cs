/*
 * Exercises the profile list's duplicate and remove steps against the shared LiteDB-backed store.
 * A cloned profile with a new name is added beside the original, and removing the original must
 * leave the duplicate in place. All reads go through ReadUntil because a write may show up late.
 */
using melveVik.MirroringModule.Profiles;
using Xunit;

namespace melveVik.Tests.Mirroring;

[Collection(nameof(ProfileStore))]
public class ProfilesTests(ProfileStore store)
{
    // The list's duplicate and remove commands: Clone, rename, add, and remove through the module's profile repository.
    [Fact]
    public async Task Duplicated_and_removed_profiles_are_kept_by_the_profile_repository()
    {
        var original = new Mt4ToCtraderProfile { Name = "London" };
        original.RelationalMasterAccount!.Port = 10050;
        await store.Profiles.Add(original);

        // The clone carries the master port 10050, which is checked on the stored duplicate below.
        var duplicate = (Mt4ToCtraderProfile)original.Clone();
        duplicate.Name = original.Name + " Duplicate";
        await store.Profiles.Add(duplicate);

        var stored = (Mt4ToCtraderProfile?)await store.ReadUntil("London Duplicate", profile => profile != null);
        Assert.Equal(10050, stored!.RelationalMasterAccount!.Port);
        Assert.NotNull(await store.ReadUntil("London", profile => profile != null));

        await store.Profiles.Remove(original);
        // The predicate waits for absence, so ReadUntil returns null once the removal is visible.
        Assert.Null(await store.ReadUntil("London", profile => profile == null));
        Assert.NotNull(await store.ReadUntil("London Duplicate", profile => profile != null));
    }
}
