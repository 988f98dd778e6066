/*
 * Prism pub-sub event whose payload is a List of AccountModel.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class AccountsSelectionChangedEvent : PubSubEvent<List<AccountModel>>
{
}
