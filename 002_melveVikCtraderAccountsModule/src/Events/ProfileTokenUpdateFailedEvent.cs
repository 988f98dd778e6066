/*
 * Prism pub-sub event publishing a ProfileTokenUpdateFailedEventArgs wrapper to subscribers.
 */
using melveVik.CtraderAccountsModule.Events.Args;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class ProfileTokenUpdateFailedEvent : PubSubEvent<ProfileTokenUpdateFailedEventArgs>
{
}
