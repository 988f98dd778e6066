/*
 * Prism pub-sub event with no payload, raised to subscribers with no arguments.
 */
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class ApiDisconnectedEvent : PubSubEvent
{
}
