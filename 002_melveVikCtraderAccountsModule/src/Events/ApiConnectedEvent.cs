/*
 * Prism pub-sub event with no payload; subscribers receive only the notification itself.
 */
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class ApiConnectedEvent : PubSubEvent
{
}
