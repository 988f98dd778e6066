/*
 * Prism pub-sub event with no payload; publishing it only signals subscribers.
 */
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class ProfileTokensValidatedEvent : PubSubEvent
{
}
