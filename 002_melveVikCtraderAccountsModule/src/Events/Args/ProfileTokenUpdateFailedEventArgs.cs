/*
 * Wraps a single ProfileModel in a get-only Profile property that the constructor sets once.
 */
using melveVik.CtraderAccountsModule.Models;

namespace melveVik.CtraderAccountsModule.Events.Args;

public class ProfileTokenUpdateFailedEventArgs
{
    public ProfileTokenUpdateFailedEventArgs(ProfileModel profile)
    {
        Profile = profile;
    }

    public ProfileModel Profile { get; }
}
