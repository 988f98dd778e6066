/*
 * Takes the account passed through navigation, shows it, and forwards it to the category view in a
 * child region. The alias command saves the whole account through the repository. When no account
 * is passed, Loaded returns early and Account keeps its previous value.
 */
using melveVik.CtraderAccountsModule.Models;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Helpers;
using Prism.Commands;
using Prism.Regions;
using System.Windows;

namespace melveVik.CtraderAccountsModule.ViewModels
{
    public class AccountInfoViewModel : ViewModelBase
    {
        private readonly IRegionManager _regionManager;
        private readonly IEntityRepository<AccountModel> _accountsRepository;

        public AccountInfoViewModel(IRegionManager regionManager, IEntityRepository<AccountModel> accountsRepository)
        {
            _regionManager = regionManager;
            _accountsRepository = accountsRepository;
            SaveAliasCommand = new DelegateCommand(SaveAlias);
        }

        public DelegateCommand SaveAliasCommand { get; }

        private AccountModel _account;
        public AccountModel Account
        {
            get => _account;
            set => SetProperty(ref _account, value);
        }

        protected override void Loaded()
        {
            if (NavigationContext.Parameters["AccountModel"] is not AccountModel account)
            {
                return;
            }

            Account = account;

            // The parameter key is "Account", so the category view must read it under that name.
            NavigationParameters parameters = new NavigationParameters
            {
                { nameof(Account), Account }
            };

            _regionManager.RequestNavigate("CtraderAccountsModule.AccountInfoView.CategoryViewRegion", "CategoryView", parameters);
        }

        private void SaveAlias()
        {
            // The whole account is saved, so the alias edit bound to Account is stored together
            // with any other changes made to it.
            _accountsRepository.AddOrUpdate(Account);
        }
    }
}
