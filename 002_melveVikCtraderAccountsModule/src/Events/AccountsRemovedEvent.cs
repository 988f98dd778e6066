/*
 * Prism pub-sub event carrying a sequence of AccountModel items to subscribers.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class AccountsRemovedEvent : PubSubEvent<IEnumerable<AccountModel>>
{
}
