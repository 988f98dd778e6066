/*
 * Prism pub-sub event delivering a ProfileModel instance as its payload.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class ProfileTokenUpdatedEvent : PubSubEvent<ProfileModel>
{
}
