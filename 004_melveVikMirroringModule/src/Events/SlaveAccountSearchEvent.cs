using Prism.Events;

namespace melveVik.MirroringModule.Events;
/// <summary>
/// Represents an event for searching slave accounts.
/// </summary>
public class SlaveAccountSearchEvent : PubSubEvent<string>
{
}
