/*
 * Prism pub-sub event publishing an AccountsUpdatedEventArgs payload to its subscribers.
 */
using melveVik.CtraderAccountsModule.Events.Args;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class AccountsUpdatedEvent : PubSubEvent<AccountsUpdatedEventArgs>
{
}
