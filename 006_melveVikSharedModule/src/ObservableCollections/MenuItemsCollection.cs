/*
 * The shell's menu: main entries at the top and option entries at the bottom. Modules add their
 * entries while they initialize.
 */
using System.Collections.ObjectModel;
using melveVik.SharedModule.Models;

namespace melveVik.SharedModule.ObservableCollections
{
    public class MenuItemsCollection
    {
        public ObservableCollection<NavigationItemModel> MainItems { get; } = new ObservableCollection<NavigationItemModel>();

        public ObservableCollection<NavigationItemModel> OptionItems { get; } = new ObservableCollection<NavigationItemModel>();
    }
}
