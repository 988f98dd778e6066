/*
 * Prism pub-sub event carrying a single AccountModel rather than a list.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class SingleAccountSelectionChangedEvent : PubSubEvent<AccountModel>
{
}
