/*
 * Imports a user's trading accounts once an authorization code is obtained. Loaded reads API
 * credentials from a file in the app data folder and builds the App used to exchange the code.
 * StartAdding pauses profile token refresh, navigates to the accounts list and shows progress. It
 * then stops spot subscriptions, trades the code for a token and saves the profile. It fetches
 * every account the token grants, keeps alias and categories from stored copies, marks stored
 * accounts active or inactive, saves them and publishes AccountsUpdatedEvent. Cancel or disconnect
 * ends through StopAdding with a failure event; spot subscriptions and token refresh are always
 * restored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MahApps.Metro.Controls.Dialogs;
using Prism.Events;
using Prism.Regions;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Extensions;
using melveVik.SharedModule.Helpers;
using NetUtility;
using OpenAPI;
using OpenAPI.Models;
using OpenAPI.Net;
using OpenAPI.Net.Auth;

namespace melveVik.CtraderAccountsModule.ViewModels;

public abstract class AddAccountsBaseViewModel : ViewModelBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly IOpenApiService _apiService;
    private readonly ITradingAccountsService _accountsService;
    private readonly AppData _appData;
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    private readonly IEntityRepository<ProfileModel> _profilesRepository;

    private ApiCredentialsModel _apiCredentials;
    private ProgressDialogController _progressDialogController;
    /// <summary>
    /// Set once the profile is read and used by StopAdding to tag the failure; Reset clears it to
    /// zero on each load, so an earlier failure reports user id 0.
    /// </summary>
    private long _userId;

    protected AddAccountsBaseViewModel(IEventAggregator eventAggregator, CustomDialogCoordinator dialogCoordinator, IRegionManager regionManager, IOpenApiService apiService, ITradingAccountsService accountsService, AppData dataDirectory, ApiSettings apiSettings, IEntityRepository<AccountModel> accountsRepository, IEntityRepository<ProfileModel> profilesRepository)
    {
        _eventAggregator = eventAggregator;
        _dialogCoordinator = dialogCoordinator;
        RegionManager = regionManager;
        _apiService = apiService;
        _accountsService = accountsService;
        _appData = dataDirectory;
        ApiSettings = apiSettings;
        _accountsRepository = accountsRepository;
        _profilesRepository = profilesRepository;
    }

    protected App App { get; private set; }
    protected bool IsAuthCodeReceived { get; set; }

    protected ApiSettings ApiSettings { get; }
    protected IRegionManager RegionManager { get; }

    private async void ClientsDisconnectedEvent_Handler()
    {
        // Disconnects before an authorization code has arrived are ignored.
        if (IsAuthCodeReceived == false)
        {
            return;
        }

        await StopAdding("Client disconnected");
    }

    private void ApiCredentialsUpdatedEvent_Handler(ApiCredentialsModel apiCredentialsModel)
    {
        _apiCredentials = apiCredentialsModel;
        App = new App(_apiCredentials.ClientId, _apiCredentials.Secret, _apiCredentials.RedirectUri);
    }

    private async void ProgressDialogController_Canceled(object sender, EventArgs e)
    {
        await StopAdding("Operation canceled");
    }

    protected override void Loaded()
    {
        _eventAggregator.GetEvent<ApiDisconnectedEvent>().Subscribe(ClientsDisconnectedEvent_Handler);
        _eventAggregator.GetEvent<ApiCredentialsUpdatedEvent>().Subscribe(ApiCredentialsUpdatedEvent_Handler);

        IsAuthCodeReceived = false;

        Reset();

        string credentialsPath = _appData.GetPath(ApiSettings.CredentialsFileName);

        // The App built next takes the client id, secret and redirect URI from these credentials.
        _apiCredentials = ApiCredentialsFactory.GetApiCredentials(credentialsPath);

        App = new App(_apiCredentials.ClientId, _apiCredentials.Secret, _apiCredentials.RedirectUri);
    }

    protected override void Unloaded()
    {
        _eventAggregator.GetEvent<ApiDisconnectedEvent>().Unsubscribe(ClientsDisconnectedEvent_Handler);
        _eventAggregator.GetEvent<ApiCredentialsUpdatedEvent>().Unsubscribe(ApiCredentialsUpdatedEvent_Handler);
    }

    protected async Task StartAdding(string authCode)
    {
        // Token refresh is paused for the whole import; the finally block and StopAdding publish
        // the matching restart.
        _eventAggregator.GetEvent<PauseProfileTokenUpdateEvent>().Publish();

        RegionManager.RequestNavigate("Main.ContentRegion", "AccountsView");

        // The dialog starts non-cancellable and becomes cancellable only while accounts are
        // fetched.
        _progressDialogController = await _dialogCoordinator.ShowProgressAsync(this, "Adding Trading Accounts", "Getting accounts data...", false, new MetroDialogSettings
        {
            AnimateShow = false,
            AnimateHide = false
        });

        _progressDialogController.Canceled += ProgressDialogController_Canceled;

        // Spot subscriptions stay off during the import and are restored in the finally block,
        // whether the import succeeds, fails or throws.
        await _accountsService.UnsubscribeFromSpot();

        try
        {
            var token = await TokenFactory.GetToken(authCode, App, "https://openapi.ctrader.com/apps/");

            // Both tokens are required; otherwise the error description is shown and nothing is
            // stored.
            if (string.IsNullOrEmpty(token.AccessToken) || string.IsNullOrEmpty(token.RefreshToken))
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", $"Couldn't get the authorization token, {token.ErrorDescription}");
            }
            else
            {
                var profile = await GetProfile(token);
                _userId = profile.UserId;

                _progressDialogController.SetCancelable(true);

                await _profilesRepository.AddOrUpdate(profile);

                // Progress<T> runs this callback on the context captured here. Values above 100
                // are clamped and then scaled to 0–1: 42 gives 0.42 and 150 gives 1.0.
                var progress = new Progress<double>(p =>
                {
                    if (p > 100)
                    {
                        p = 100;
                    }

                    _progressDialogController?.SetProgress(p * .01);
                });

                // Each account is converted to a model linked to the profile; PLINQ without
                // AsOrdered doesn't guarantee the service's order.
                var authorizedAccounts = (await _accountsService.GetAccounts(token.AccessToken, progress: progress)).AsParallel().Select(iAccount => AccountModel.FromAccount(iAccount, profile)).ToArray();

                // After a cancel nothing is saved, because StopAdding has already reported the
                // failure.
                if (_progressDialogController.IsCanceled == false)
                {
                    _progressDialogController.SetCancelable(false);

                    // Only stored accounts of this user are compared, so other users' accounts
                    // stay untouched.
                    var existingAccounts = await _accountsRepository.GetAll().ContinueWith(task => task.Result.Where(account => account.UserId == profile.UserId).ToArray());

                    CopyAccountData(authorizedAccounts, existingAccounts);

                    // Stored accounts the token no longer grants, matched by AccountModel
                    // equality; their ids travel with the update event.
                    var notAuthorizedAccountIds = existingAccounts.Where(account => authorizedAccounts.Contains(account) == false)
                        .Select(account => account.Id)
                        .ToArray();

                    // Saves each stored account's new status; the authorized copies, now carrying
                    // the kept alias and categories, are saved after this.
                    await ChangeAccountsStatus(existingAccounts, authorizedAccounts);

                    await _accountsRepository.AddOrUpdate(authorizedAccounts);

                    if (_progressDialogController.IsOpen)
                    {
                        await _progressDialogController.CloseAsync();
                    }

                    _eventAggregator.GetEvent<AccountsUpdatedEvent>().Publish(new AccountsUpdatedEventArgs(profile.UserId, authorizedAccounts, notAuthorizedAccountIds));
                }
            }
        }
        finally
        {
            await _accountsService.SubscribeToSpot();

            await _progressDialogController.CloseSafeAsync();

            _eventAggregator.GetEvent<StartProfileTokenUpdateEvent>().Publish();
        }
    }

    /// <summary>
    /// Matches by Id and carries over only the user-edited alias and categories; everything else
    /// comes from the API.
    /// </summary>
    private void CopyAccountData(AccountModel[] authorizedAccounts, AccountModel[] existingAccounts)
    {
        foreach (var account in authorizedAccounts)
        {
            var existingAccount = existingAccounts.FirstOrDefault(iAccount => iAccount.Id == account.Id);

            if (existingAccount is not null)
            {
                account.Categories = existingAccount.Categories;
                account.Alias = existingAccount.Alias;
            }
        }
    }

    /// <summary>
    /// Builds the stored profile from the API user id and the token's access, refresh and expiry
    /// values.
    /// </summary>
    private async Task<ProfileModel> GetProfile(Token token)
    {
        var profile = await _apiService.GetProfile(token.AccessToken);

        return new ProfileModel
        {
            Token = new TokenModel
            {
                AccessToken = token.AccessToken,
                ExpiresIn = token.ExpiresIn,
                RefreshToken = token.RefreshToken,
                UserId = profile.UserId
            },
            UserId = profile.UserId
        };
    }

    protected async Task StopAdding(string message)
    {
        if (_progressDialogController is { IsOpen: true })
        {
            await _progressDialogController.CloseAsync();
        }

        _eventAggregator.GetEvent<StartProfileTokenUpdateEvent>().Publish();

        // Carries the user id known so far, the reason, and a true flag.
        var eventArgs = new AccountsUpdatedEventArgs(_userId, message, true);
        _eventAggregator.GetEvent<AccountsUpdatedEvent>().Publish(eventArgs);
    }

    /// <summary>
    /// Marks each stored account inactive if absent from the authorized list and active if present,
    /// using AccountModel equality, and saves every one even when unchanged.
    /// </summary>
    public async Task ChangeAccountsStatus(AccountModel[] databaseAccounts, AccountModel[] authorizedAccounts)
    {
        foreach (var account in databaseAccounts)
        {
            if (authorizedAccounts.FirstOrDefault(iAccount => iAccount == account) is null)
            {
                if (account.IsActive)
                {
                    account.IsActive = false;
                }
            }
            else
            {
                if (account.IsActive == false)
                {
                    account.IsActive = true;
                }
            }

            await _accountsRepository.AddOrUpdate(account);
        }
    }

    private void Reset()
    {
        _userId = default;
    }
}
