using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

/// <summary>
///     Raised after API was connected. After this event tokens can be updated without racing condition.
/// </summary>
public class ProfileTokensValidationRequestEvent : PubSubEvent
{
}
