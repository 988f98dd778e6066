/*
 * Drives connecting trading accounts through a sign-in code. On load it builds the sign-in
 * address, which the user opens or copies, then pastes the returned code. The add command hands
 * that code to the inherited StartAdding routine. The address and the code are the only state this
 * class holds; the constructor's services go straight to the base view model.
 */
using System;
using NetUtility;
using OpenAPI;
using OpenAPI.Net.Auth;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System.Windows;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Controls.CustomMessage;
using melveVik.Services.Data.Core;

namespace melveVik.CtraderAccountsModule.ViewModels
{
    public class AddAccountsWithAuthCodeViewModel : AddAccountsBaseViewModel
    {
        private string _authenticationUrl;
        private string _authCode;

        public AddAccountsWithAuthCodeViewModel(
          IEventAggregator eventAggregator,
          CustomDialogCoordinator dialogCoordinator,
          IRegionManager regionManager,
          IOpenApiService apiService,
          ITradingAccountsService accountsService,
          AppData dataDirectory,
          ApiSettings apiSettings,
          IEntityRepository<AccountModel> accountsRepository,
          IEntityRepository<ProfileModel> profilesRepository)
          : base(eventAggregator, dialogCoordinator, regionManager, apiService, accountsService, dataDirectory, apiSettings, accountsRepository, profilesRepository)
        {
            // ObservesProperty makes Prism re-run each predicate whenever AuthCode or
            // AuthenticationUrl raises a change, so adding stays disabled until a code is present,
            // and the open and copy commands stay disabled until Loaded builds the address.
            AddAccountsCommand = new DelegateCommand(AddAccounts, () => !string.IsNullOrEmpty(AuthCode)).ObservesProperty(() => AuthCode);
            CopyAuthenticationUrlCommand = new DelegateCommand(CopyAuthenticationUrl, () => !string.IsNullOrWhiteSpace(AuthenticationUrl)).ObservesProperty(() => AuthenticationUrl);
            OpenAuthenticationUrlCommand = new DelegateCommand(OpenAuthenticationUrl, () => !string.IsNullOrWhiteSpace(AuthenticationUrl)).ObservesProperty(() => AuthenticationUrl);
            PasteAuthCodeCommand = new DelegateCommand(PasteAuthCode);
        }

        public string AuthenticationUrl
        {
            get => _authenticationUrl;
            set => SetProperty(ref _authenticationUrl, value);
        }

        public string AuthCode
        {
            get => _authCode;
            set => SetProperty(ref _authCode, value);
        }

        public DelegateCommand AddAccountsCommand { get; }

        public DelegateCommand CopyAuthenticationUrlCommand { get; }

        public DelegateCommand OpenAuthenticationUrlCommand { get; }

        public DelegateCommand PasteAuthCodeCommand { get; }

        protected override void Loaded()
        {
            base.Loaded();
            // The address is rebuilt with the accounts scope on every load, and setting it raises
            // the change that enables the open and copy commands.
            AuthenticationUrl = App.GetAuthUri(Scope.Accounts, "https://openapi.ctrader.com/apps/").AbsoluteUri;
        }

        protected override void Unloaded()
        {
            base.Unloaded();
            // Clearing the code on unload keeps a code from one visit from being submitted on the
            // next, and disables the add command again.
            AuthCode = string.Empty;
        }

        private void OpenAuthenticationUrl()
        {
            WebUrlOpener.Open(AuthenticationUrl);
        }

        private void CopyAuthenticationUrl()
        {
            Clipboard.SetText(AuthenticationUrl);
        }

        private void PasteAuthCode()
        {
            // Clipboard.GetText returns an empty string when the clipboard holds no text, which
            // leaves the add command disabled.
            AuthCode = Clipboard.GetText();
        }

        private async void AddAccounts()
        {
            // The flag is set before the await, so it is already true while StartAdding runs with
            // the pasted code.
            IsAuthCodeReceived = true;
            await StartAdding(AuthCode);
        }
    }
}
