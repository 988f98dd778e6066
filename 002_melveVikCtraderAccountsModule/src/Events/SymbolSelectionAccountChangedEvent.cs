/*
 * Prism pub-sub event delivering one AccountModel instance as its payload.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class SymbolSelectionAccountChangedEvent : PubSubEvent<AccountModel>
{
}
