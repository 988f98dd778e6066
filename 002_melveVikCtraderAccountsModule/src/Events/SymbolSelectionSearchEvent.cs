/*
 * Prism pub-sub event whose payload is a plain string value.
 */
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class SymbolSelectionSearchEvent : PubSubEvent<string>
{
}
