/*
 * Prism pub-sub event carrying a List of SymbolModel to subscribers.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class SymbolSelectionChangedEvent : PubSubEvent<List<SymbolModel>>
{
}
