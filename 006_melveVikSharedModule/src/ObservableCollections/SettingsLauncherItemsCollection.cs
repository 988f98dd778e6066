/*
 * Entries of the Settings launcher page; one container instance that the shell and modules add to.
 */
using System.Collections.ObjectModel;
using melveVik.SharedModule.Models;

namespace melveVik.SharedModule.ObservableCollections
{
    public class SettingsLauncherItemsCollection : ObservableCollection<NavigationItemModel>
    {
    }
}
