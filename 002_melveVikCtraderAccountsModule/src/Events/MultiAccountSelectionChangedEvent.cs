/*
 * Prism pub-sub event carrying a List of AccountModel to subscribers.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class MultiAccountSelectionChangedEvent : PubSubEvent<List<AccountModel>>
{
}
