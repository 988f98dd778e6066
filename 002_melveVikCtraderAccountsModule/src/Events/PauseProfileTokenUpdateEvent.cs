using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

/// <summary>
///     This event should be raised when the app process get some fresh data. Profile token update will pause for X value of
///     time after this event will be raised.
/// </summary>
public class PauseProfileTokenUpdateEvent : PubSubEvent
{
}
