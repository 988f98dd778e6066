/*
 * Backs the launcher page that the Home and Settings menu entries open. Every navigation brings
 * the entries to show ("Items") and the page caption ("MenuText"); the same page is reused for
 * both, so they are read on each navigation. Choosing an entry navigates the main content region
 * to the entry's destination with the entry's parameters.
 */
using System.Collections.ObjectModel;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Models;
using Prism.Commands;
using Prism.Regions;

namespace melveVik.SharedModule.Templates.ViewModels
{
    public class LauncherViewModel : ViewModelBase
    {
        private readonly IRegionManager _regionManager;
        private ObservableCollection<NavigationItemModel> _items;
        private string _menuText;
        private NavigationItemModel _selectedItem;

        public LauncherViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
            NavigateCommand = new DelegateCommand<object>(Navigate);
        }

        public DelegateCommand<object> NavigateCommand { get; }

        public ObservableCollection<NavigationItemModel> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        public string MenuText
        {
            get => _menuText;
            set => SetProperty(ref _menuText, value);
        }

        /// <summary>
        /// Cleared on each navigation here, so the entry chosen last time can be chosen again.
        /// </summary>
        public NavigationItemModel SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            Items = navigationContext.Parameters["Items"] as ObservableCollection<NavigationItemModel>;
            MenuText = navigationContext.Parameters["MenuText"] as string;
            SelectedItem = null;
        }

        private void Navigate(object selectedItem)
        {
            if (selectedItem is not NavigationItemModel item)
            {
                return;
            }

            _regionManager.RequestNavigate("Main.ContentRegion", item.NavigationDestination, item.Parameters);
        }
    }
}
