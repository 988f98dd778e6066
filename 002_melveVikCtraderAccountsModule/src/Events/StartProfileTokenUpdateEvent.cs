using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

/// <summary>
///     This event should be raised every X time interval to update token if nessecary
/// </summary>
public class StartProfileTokenUpdateEvent : PubSubEvent
{
}
