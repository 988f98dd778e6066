using Prism.Events;

namespace melveVik.MirroringModule.Events;
/// <summary>
/// Represents an event that is published when a symbol search is performed.
/// </summary>
public class SelectedSymbolSearchEvent : PubSubEvent<string>
{
}
