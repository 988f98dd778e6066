/*
 * Prism pub-sub event whose payload is an ApiCredentialsModel instance.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class ApiCredentialsUpdatedEvent : PubSubEvent<ApiCredentialsModel>
{
}
