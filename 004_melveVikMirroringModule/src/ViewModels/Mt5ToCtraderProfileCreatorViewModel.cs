/*
 * Creator screen for profiles whose master is an MT5 terminal, loaded the same way as the MT4
 * screen. It edits the profile passed in the navigation parameters or starts a new one, copies
 * existing symbols and follower accounts into the base lists, then calls NavigateViews. Master
 * port validation accepts only the 12000–12999 range.
 */
using System.Threading.Tasks;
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
    public class Mt5ToCtraderProfileCreatorViewModel : MetaTraderToCtraderProfileCreatorBaseViewModel
    {
        private Mt5ToCtraderProfile _profile;

        public Mt5ToCtraderProfileCreatorViewModel(IEntityRepository<IProfile> mirroringProfilesRepository, IEventAggregator eventAggregator,
            CustomDialogCoordinator dialogCoordinator, IRegionManager regionManager) : base(mirroringProfilesRepository, eventAggregator,
            dialogCoordinator, regionManager)
        {
        }

        /// <summary>
        /// Because of the as cast, assigning a profile of any other type stores null.
        /// </summary>
        public override IProfile Profile
        {
            get => _profile;
            set => SetProperty(ref _profile, value as Mt5ToCtraderProfile);
        }

        protected override void Loaded()
        {
            base.Loaded();

            if (NavigationContext.Parameters["Profile"] is Mt5ToCtraderProfile profile)
            {
                Profile = profile;
                Symbols.AddRange(Profile.Symbols);
                SlaveAccounts.AddRange(Profile.SlaveAccounts);
            }
            else
            {
                Profile = new Mt5ToCtraderProfile();
            }

            NavigateViews();
        }

        /// <summary>
        /// A failing port shows an error and returns false. That makes IsProfileValid false and
        /// stops LoadMasterAccountSymbols before it connects.
        /// </summary>
        protected override async Task<bool> IsMasterPortValid()
        {
            if (!TcpPortChecker.IsValid(_profile.RelationalMasterAccount.Port, 12000, 12999))
            {
                await DialogCoordinator.ShowMessageAsync(this, "Error", "The master EA Port (12000-12999) is invalid");
                return false;
            }

            return true;
        }

        private void NavigateViews()
        {
            var symbolSelectionViewNavigationParameters = new NavigationParameters {{"Symbols", Symbols}};
            RegionManager.RequestNavigate("MirroringModule.Mt5ToCtraderProfileCreatorView.SymbolSelectionViewRegion",
                "SymbolSelectionView", symbolSelectionViewNavigationParameters);
            // No "OrderTypes" parameter: an MT5 master offers every order type, the receiver's default.
            var slaveAccountSelectionViewNavigationParameters = new NavigationParameters
            {
                {"ProfileSlaveAccounts", _profile.RelationalSlaveAccounts},
                {"Profile", Profile}
            };
            RegionManager.RequestNavigate("MirroringModule.Mt5ToCtraderProfileCreatorView.SlaveAccountSelectionViewRegion",
                "CtraderSlaveAccountSelectionView", slaveAccountSelectionViewNavigationParameters);
        }
    }
}
