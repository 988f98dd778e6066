/*
 * Prism pub-sub event delivering a CategoryModel instance as its payload.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.Events;

public class CategoryNameChangedEvent : PubSubEvent<CategoryModel>
{
}
