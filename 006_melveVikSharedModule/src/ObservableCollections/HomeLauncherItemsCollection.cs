/*
 * Entries of the Home launcher page; one container instance that modules add to.
 */
using System.Collections.ObjectModel;
using melveVik.SharedModule.Models;

namespace melveVik.SharedModule.ObservableCollections
{
    public class HomeLauncherItemsCollection : ObservableCollection<NavigationItemModel>
    {
    }
}
