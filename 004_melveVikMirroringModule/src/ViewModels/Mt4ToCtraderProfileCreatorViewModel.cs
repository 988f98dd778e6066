/*
 * Creator screen for profiles whose master is an MT4 terminal. On load it either edits the profile
 * passed in the navigation parameters or starts a new one. When editing, it copies the profile's
 * symbols and follower accounts into the base lists. It then fills two child regions, one with the
 * symbol view and one with the follower account view. Master port validation serves both profile
 * validation and symbol loading, and it accepts only the 10000–10999 range.
 */
using System.Threading.Tasks;
using melveVik.CtraderAccountsModule.Enums;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.Utils;
using melveVik.SharedModule.Adapters;
using MahApps.Metro.Controls.Dialogs;
using Prism.Events;
using Prism.Regions;
using melveVik.Services.Data.Core;

namespace melveVik.MirroringModule.ViewModels
{
    public class Mt4ToCtraderProfileCreatorViewModel : MetaTraderToCtraderProfileCreatorBaseViewModel
    {
        private Mt4ToCtraderProfile _profile;

        public Mt4ToCtraderProfileCreatorViewModel(IEntityRepository<IProfile> mirroringProfilesRepository,
            IEventAggregator eventAggregator, CustomDialogCoordinator dialogCoordinator, IRegionManager regionManager) :
            base(mirroringProfilesRepository, eventAggregator, dialogCoordinator, regionManager)
        {
        }

        /// <summary>
        /// The setter casts with as, so assigning any other profile type stores null.
        /// </summary>
        public override IProfile Profile
        {
            get => _profile;
            set => SetProperty(ref _profile, value as Mt4ToCtraderProfile);
        }

        protected override void Loaded()
        {
            base.Loaded();

            if (NavigationContext.Parameters["Profile"] is Mt4ToCtraderProfile profile)
            {
                Profile = profile;
                Symbols.AddRange(Profile.Symbols);
                SlaveAccounts.AddRange(Profile.SlaveAccounts);
            }
            else
            {
                Profile = new Mt4ToCtraderProfile();
            }

            // Navigation must follow the assignment of Profile, because the parameters carry
            // _profile's relational slave accounts and the profile itself.
            NavigateViews();
        }

        protected override async Task<bool> IsMasterPortValid()
        {
            // The bounds passed here match the range in the error text. A failing port shows the
            // dialog and returns false, which makes IsProfileValid false and stops
            // LoadMasterAccountSymbols before it connects.
            if (!TcpPortChecker.IsValid(_profile.RelationalMasterAccount.Port, 10000, 10999))
            {
                await DialogCoordinator.ShowMessageAsync(this, "Error", "The master EA Port (10000-10999) is invalid");
                return false;
            }

            return true;
        }

        private void NavigateViews()
        {
            // The symbol selection view is given this view model's Symbols collection object.
            var symbolSelectionViewNavigationParameters = new NavigationParameters {{"Symbols", Symbols}};
            RegionManager.RequestNavigate("MirroringModule.Mt4ToCtraderProfileCreatorView.SymbolSelectionViewRegion",
                "SymbolSelectionView", symbolSelectionViewNavigationParameters);
            // The follower view receives the relational slave accounts, the three order types
            // without StopLimit (MT4 has none), and the profile.
            var slaveAccountSelectionViewNavigationParameters = new NavigationParameters
            {
                {"ProfileSlaveAccounts", _profile.RelationalSlaveAccounts},
                {"OrderTypes", new[] {OrderType.Market, OrderType.Limit, OrderType.Stop}},
                {"Profile", Profile}
            };
            RegionManager.RequestNavigate("MirroringModule.Mt4ToCtraderProfileCreatorView.SlaveAccountSelectionViewRegion",
                "CtraderSlaveAccountSelectionView", slaveAccountSelectionViewNavigationParameters);
        }
    }
}
