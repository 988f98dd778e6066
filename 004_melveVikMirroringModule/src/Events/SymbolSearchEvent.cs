/*
 * Prism pub/sub event whose payload is the symbol search text as typed.
 */
using Prism.Events;

namespace melveVik.MirroringModule.Events
{
    public class SymbolSearchEvent : PubSubEvent<string>
    {
    }
}
