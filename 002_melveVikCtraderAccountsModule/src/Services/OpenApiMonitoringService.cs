/*
 * Keeps the service connected to the trading API and keeps account state in step with that
 * connection. OnStart loads credentials from the data directory. If they are configured, it opens
 * a cancellable progress dialog and runs Connect, which retries every five seconds until it
 * succeeds or is cancelled. If they are not, it watches navigation so it can prompt for
 * configuration. After a successful connection, OnConnected hooks error reporters onto both
 * streams, refreshes tokens that are near expiry, reauthorizes every profile's accounts and starts
 * a one-day timer. A merged stream subscription sends any stream failure to OnDisconnection, which
 * tears the subscriptions down and loops back into Connect. The Rx subscriptions of the current
 * connection live in _disposables, and _isUpdatingToken stops token refreshes from overlapping.
 */
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.Services.Data.Core;
using melveVik.Services.Logging.Core;
using melveVik.Services.Notification.Core;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Extensions;
using melveVik.SharedModule.Utils;
using MahApps.Metro.Controls.Dialogs;
using NetUtility;
using OpenAPI;
using OpenAPI.Models;
using OpenAPI.Net.Auth;
using OpenAPI.Net.Exceptions;
using Prism.Events;
using Prism.Regions;
using Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AccountModel = melveVik.CtraderAccountsModule.Models.AccountModel;

namespace melveVik.CtraderAccountsModule.Services;

public class OpenApiMonitoringService : Service
{
    /// <summary>
    /// Holds the Rx subscriptions owned by the current connection: the per-stream error reporters
    /// added in OnConnected and the disconnection watcher added in Connect. DisposeDisposables
    /// empties it on disconnection and before each retry, so reporters are never attached twice to
    /// the same streams.
    /// </summary>
    private readonly List<IDisposable> _disposables = new();
    private readonly IEventAggregator _eventAggregator;
    private readonly ILogger _logger;
    private readonly INotificationService _notificationService;
    private readonly AppData _appData;
    private readonly ApiSettings _apiSettings;
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly IRegionManager _regionManager;
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    private readonly IEntityRepository<ProfileModel> _profilesRepository;
    private readonly IOpenApiService _apiService;
    private readonly ITradingAccountsService _accountsService;
    private readonly List<long> _authorizedAccountIds = new();
    private IEnumerable<string> _viewNames;
    private ApiCredentialsModel _apiCredentials;
    private App _app;
    /// <summary>
    /// Reused by ShowConnectionDialog while it is open. It is also closed by OnConnected once a
    /// connection succeeds.
    /// </summary>
    private ProgressDialogController _clientsConnectionDialogController;
    /// <summary>
    /// Replaced only when a new connection dialog opens, and cancelled only by that dialog's
    /// negative button. Connect reads its token between attempts to stop retrying.
    /// </summary>
    private CancellationTokenSource _clientsConnectionCancellationTokenSource;
    /// <summary>
    /// Stays false until the first successful connection. OnConnected and OnDisconnection read it
    /// to decide whether to send the reconnected or lost notices, so the first connection at start
    /// stays silent.
    /// </summary>
    private bool _wasConnected;
    /// <summary>
    /// Set for the whole of an UpdateToken run. A second call that arrives while an earlier run
    /// awaits (a timer tick, a validation request or a connection) returns at once instead of
    /// starting a parallel refresh.
    /// </summary>
    private bool _isUpdatingToken;
    private readonly DispatcherTimer _tokenUpdateTimer;

    public IReadOnlyCollection<long> AuthorizedAccountIds => _authorizedAccountIds;

    public OpenApiMonitoringService(IEventAggregator eventAggregator,
        ILogger logger,
        INotificationService notificationService,
        AppData dataDirectory,
        ApiSettings apiSettings,
        CustomDialogCoordinator dialogCoordinator,
        IRegionManager regionManager,
        IEntityRepository<AccountModel> accountsRepository,
        IEntityRepository<ProfileModel> profilesRepository,
        IOpenApiService apiService,
        ITradingAccountsService accountsService)
    {
        _eventAggregator = eventAggregator;
        _logger = logger;
        _notificationService = notificationService;
        _appData = dataDirectory;
        _apiSettings = apiSettings;
        _dialogCoordinator = dialogCoordinator;
        _regionManager = regionManager;
        _accountsRepository = accountsRepository;
        _profilesRepository = profilesRepository;
        _apiService = apiService;
        _accountsService = accountsService;

        // Started after every successful connection, and stopped on disconnection and in OnStop.
        // Each tick forces a refresh that also reauthorizes accounts.
        _tokenUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromDays(1)
        };
        _tokenUpdateTimer.Tick += async (_, _) => await UpdateToken(true);

        // These subscriptions are made at construction, so token validation requests and timer
        // pause or resume requests are handled before OnStart runs. Only the credentials
        // subscription is tied to start and stop.
        _eventAggregator.GetEvent<ProfileTokensValidationRequestEvent>()
            .Subscribe(OnTokenValidationRequest);

        _eventAggregator.GetEvent<StartProfileTokenUpdateEvent>()
            .Subscribe(StartProfileTokenUpdate);

        _eventAggregator.GetEvent<PauseProfileTokenUpdateEvent>()
            .Subscribe(PauseProfileTokenUpdate);
    }

    protected override async Task OnStart()
    {
        _eventAggregator.GetEvent<ApiCredentialsUpdatedEvent>()
            .Subscribe(ApiCredentialsUpdatedEvent_Handler);

        var appCredentialsFilePath = _appData.GetPath(_apiSettings.CredentialsFileName);
        _apiCredentials = ApiCredentialsFactory.GetApiCredentials(appCredentialsFilePath);

        if (_apiCredentials.IsConfigured)
        {
            // The dialog must open first, because ShowConnectionDialog creates the cancellation
            // source whose token is passed on the next line.
            await ShowConnectionDialog();
            await Connect(_clientsConnectionCancellationTokenSource.Token);
        }
        else
        {
            // Without credentials no connection is attempted. The view names of this module's
            // assembly are collected so that NavigationService_Navigated can recognise navigations
            // that need a configured API.
            _viewNames = ModuleTypeExtractor
                .GetModuleViews(Assembly.GetExecutingAssembly()).Select(iView => iView.Name);

            _regionManager.Regions["Main.ContentRegion"].NavigationService.Navigated +=
                NavigationService_Navigated;
        }
    }

    protected override Task OnStop()
    {
        _tokenUpdateTimer.Stop();

        _eventAggregator.GetEvent<ApiCredentialsUpdatedEvent>()
            .Unsubscribe(ApiCredentialsUpdatedEvent_Handler);

        return Task.CompletedTask;
    }

    private async void OnError(ProtoErrorRes errorRes)
    {
        // ProtoErrorRes carries no account, so 0 is passed; the shared OnError then leaves out the
        // account line.
        await OnError(errorRes.ErrorCode, errorRes.Description, 0);
    }

    private async void OnError(ProtoOAErrorRes errorRes)
    {
        await OnError(errorRes.ErrorCode, errorRes.Description, errorRes.CtidTraderAccountId);
    }

    /// <summary>
    /// Builds a report stamped with both local and UTC times in ISO 8601 ("o") form, writes it to
    /// the error log and sends the same text as an error notification. The connection itself is
    /// left untouched.
    /// </summary>
    private async Task OnError(string code, string description, long accountId)
    {
        var errorBuilder = new StringBuilder();
        errorBuilder.AppendLine("An error occurred on the API clients but the melveVik is still connected to API, detail:");
        errorBuilder.AppendLine($"\tError Local Time: {DateTimeOffset.Now:o}");
        errorBuilder.AppendLine($"\tError UTC Time: {DateTimeOffset.UtcNow:o}");
        errorBuilder.AppendLine($"\tError Code: {code}");
        errorBuilder.AppendLine($"\tError Description: {description}");

        if (accountId != 0)
        {
            errorBuilder.AppendLine($"\tAccount ID: {accountId}");
        }

        errorBuilder.AppendLine("---------------------------------------------------------------");

        _logger.Error(errorBuilder.ToString());

        await _notificationService.Send(errorBuilder.ToString(), NotificationLevel.Error);
    }

    private async void OnOrderError(ProtoOAOrderErrorEvent orderErrorEvent)
    {
        var errorBuilder = new StringBuilder();

        errorBuilder.AppendLine(
            "An order error occurred on the API clients but the melveVik is still connected to API, detail:");
        errorBuilder.AppendLine($"\tError Local Time: {DateTimeOffset.Now:o}");
        errorBuilder.AppendLine($"\tError UTC Time: {DateTimeOffset.UtcNow:o}");
        errorBuilder.AppendLine($"\tError Code: {orderErrorEvent.ErrorCode}");
        errorBuilder.AppendLine($"\tError Description: {orderErrorEvent.Description}");
        errorBuilder.AppendLine($"\tAccount ID: {orderErrorEvent.CtidTraderAccountId}");
        errorBuilder.AppendLine($"\tOrder ID: {orderErrorEvent.OrderId}");
        errorBuilder.AppendLine($"\tPosition ID: {orderErrorEvent.PositionId}");

        _logger.Error(errorBuilder.ToString());

        await _notificationService.Send(errorBuilder.ToString(), NotificationLevel.Error);
    }

    /// <summary>
    /// First tells other modules which account ids lost their token through AccountsUpdatedEvent.
    /// The log and notification text that follows gives only the reason and the number of accounts.
    /// </summary>
    private async void OnTokenInvalidated(ProtoOAAccountsTokenInvalidatedEvent tokenInvalidatedEvent)
    {
        var accountsUpdatedEventArgs =
            new AccountsUpdatedEventArgs(0, "Token Invalidated",
                tokenInvalidatedEvent.CtidTraderAccountIds.ToArray(), true);
        _eventAggregator.GetEvent<AccountsUpdatedEvent>().Publish(accountsUpdatedEventArgs);

        var tokenInvalidatedBuilder = new StringBuilder();

        tokenInvalidatedBuilder.AppendLine(
            "An API access token of one or more accounts has been invalidated, detail:");
        tokenInvalidatedBuilder.AppendLine($"\tError Local Time: {DateTimeOffset.Now:o}");
        tokenInvalidatedBuilder.AppendLine($"\tError UTC Time: {DateTimeOffset.UtcNow:o}");
        tokenInvalidatedBuilder.AppendLine($"\tReason: {tokenInvalidatedEvent.Reason}");
        tokenInvalidatedBuilder.AppendLine(
            $"\tAccounts #: {tokenInvalidatedEvent.CtidTraderAccountIds.Count}");

        _logger.Error(tokenInvalidatedBuilder.ToString());

        await _notificationService.Send(tokenInvalidatedBuilder.ToString(), NotificationLevel.Error);
    }

    private async void OnClientException(Exception exception)
    {
        // Inner IO or socket failures are neither logged nor notified here. For a stream error,
        // the merged subscription made in Connect also passes it to OnDisconnection, which logs it
        // and reconnects.
        if (exception.InnerException is System.IO.IOException ||
            exception.InnerException is System.Net.Sockets.SocketException)
        {
            return;
        }

        _logger.Exception(exception);

        await _notificationService.Send(exception.Message, NotificationLevel.Error);
    }

    /// <summary>
    /// Runs after _apiService.Connect succeeds, and the order of steps matters. Error reporters are
    /// attached first, then the dialog closes, then tokens are refreshed without reauthorization,
    /// and then all accounts are authorized using the tokens just stored. Only after that do the
    /// timer start and ApiConnectedEvent go out. Any exception here falls into Connect's catch and
    /// causes another attempt.
    /// </summary>
    private async ValueTask OnConnected()
    {
        SubscribeToClientErrorStreams(_apiService.LiveObservable);
        SubscribeToClientErrorStreams(_apiService.DemoObservable);

        if (_wasConnected)
        {
            var populatedBuilder = new StringBuilder();
            populatedBuilder.AppendLine("melveVik got connected back to the Open API");

            _logger.Warn(populatedBuilder.ToString());

            await _notificationService.Send(populatedBuilder.ToString(), NotificationLevel.Info);
        }

        if (!_wasConnected)
        {
            _wasConnected = true;
        }

        await _clientsConnectionDialogController.CloseSafeAsync();

        _accountsService.OnConnected();

        // No reauthorization flag here, because AuthorizeAllAccounts runs right after and reloads
        // profiles with the refreshed tokens.
        await UpdateToken();

        await AuthorizeAllAccounts();

        _tokenUpdateTimer.Start();

        _eventAggregator.GetEvent<ApiConnectedEvent>().Publish();
    }

    /// <summary>
    /// Runs as the error handler of the merged stream subscription. The timer is stopped and every
    /// subscription disposed before reconnecting, so the next OnConnected starts from a clean set.
    /// ShowConnectionDialog supplies a new cancellation source, unless the dialog is still open, in
    /// which case the earlier one is kept.
    /// </summary>
    private async void OnDisconnection(System.Exception exception)
    {
        _logger.Exception(exception);

        _tokenUpdateTimer.Stop();

        DisposeDisposables();

        _accountsService.OnDisconnected();

        _eventAggregator.GetEvent<ApiDisconnectedEvent>().Publish();

        await ShowConnectionDialog();

        if (_wasConnected)
        {
            var populatedBuilder = new StringBuilder();
            populatedBuilder.AppendLine("melveVik lost the connection with Open API, its trying to re-connect");

            _logger.Warn(populatedBuilder.ToString());

            await _notificationService.Send(populatedBuilder.ToString(), NotificationLevel.Error);
        }

        await Connect(_clientsConnectionCancellationTokenSource.Token);
    }

    /// <summary>
    /// Stores the new credentials, which Connect reads when it builds App and calls the service.
    /// When connected, this handler only disconnects and does not call Connect itself. When
    /// disconnected, it awaits Connect, which returns only after success or cancellation.
    /// UpdateToken does nothing while the service is disconnected, and it returns early if a run is
    /// already in progress.
    /// </summary>
    private async void ApiCredentialsUpdatedEvent_Handler(ApiCredentialsModel apiCredentials)
    {
        _apiCredentials = apiCredentials;

        if (_apiService.IsConnected)
        {
            _apiService.Disconnect();
        }
        else
        {
            await ShowConnectionDialog();
            await Connect(_clientsConnectionCancellationTokenSource.Token);
        }

        await UpdateToken();

        await AuthorizeAllAccounts();
    }

    private void DisposeDisposables()
    {
        _disposables.ForEach(disposable => disposable.Dispose());
        _disposables.Clear();
    }

    private async Task ShowConnectionDialog()
    {
        // An open dialog is reused as it is, together with its cancellation source, so repeated
        // disconnections do not stack dialogs.
        if (_clientsConnectionDialogController is {IsOpen: true})
        {
            return;
        }

        _clientsConnectionDialogController = await _dialogCoordinator.ShowProgressAsync(
            "Connecting...",
            "Trying to establish the connection, please wait...",
            true,
            new MetroDialogSettings
            {
                NegativeButtonText = "Update API Configuration / Exit",
                AnimateHide = false,
                AnimateShow = false
            });

        // Created after the dialog opens. Callers read this field right after awaiting, so they
        // get the source that belongs to the dialog now on screen.
        _clientsConnectionCancellationTokenSource = new CancellationTokenSource();

        // Cancelling stops Connect's retry loop at its next check, closes the dialog and opens the
        // API configuration view on the UI dispatcher.
        _clientsConnectionDialogController.Canceled += async (sender, _) =>
        {
            _clientsConnectionCancellationTokenSource?.Cancel();

            await (sender as ProgressDialogController).CloseSafeAsync();

            await Application.Current.Dispatcher.InvokeAsync(() =>
                _regionManager.RequestNavigate("Main.ContentRegion", "ApiConfigurationView"));
        };
    }

    /// <summary>
    /// Each attempt creates App from the current credentials and then connects. Cancellation is
    /// checked before an attempt and after a failure, not inside _apiService.Connect, so an attempt
    /// already in progress runs to its end. Any failure, including one thrown by OnConnected, leads
    /// to a 5000 ms wait, disposal of the subscriptions and a recursive call. The method therefore
    /// returns only on success or cancellation. ConnectionException and TaskCanceledException are
    /// retried without being logged.
    /// </summary>
    private async Task Connect(CancellationToken cancellationToken)
    {
        if (cancellationToken == default)
        {
            cancellationToken = CancellationToken.None;
        }

        _app = new App(_apiCredentials.ClientId, _apiCredentials.Secret, _apiCredentials.RedirectUri);

        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await _apiService.Connect(_apiCredentials.GetApiCredentials());

            await OnConnected();

            // The disconnection watcher is attached only after OnConnected completes. Merge ends
            // on the first error from either stream, so a failure of the live or the demo stream
            // alone is enough to reach OnDisconnection.
            var disposable = _apiService.LiveObservable.Merge(_apiService.DemoObservable)
                .Subscribe(_ => { }, OnDisconnection);

            _disposables.Add(disposable);
        }
        catch (Exception exception)
        {
            if (exception is not ConnectionException and not TaskCanceledException)
            {
                _logger.Exception(exception);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await Task.Delay(5000);

            // Removes any error reporters that OnConnected attached before the failure, so the
            // retry does not attach them a second time.
            DisposeDisposables();

            await Connect(cancellationToken);
        }
    }

    /// <summary>
    /// Reauthorizes the accounts of every stored profile and sets each account's IsActive from the
    /// result. Spot subscriptions are dropped first and restored at the end; if dropping them
    /// fails, nothing is changed. The dialog's Exit button shuts the application down, and the
    /// dialog is closed in finally whatever the outcome.
    /// </summary>
    private async Task AuthorizeAllAccounts()
    {
        var dialogController = await _dialogCoordinator.ShowProgressAsync(
            "Getting Account(s) Data",
            "Please wait...",
            true,
            new MetroDialogSettings
            {
                NegativeButtonText = "Exit",
                AnimateShow = false,
                AnimateHide = false
            });

        dialogController.Canceled += async (sender, _) =>
        {
            await (sender as ProgressDialogController).CloseSafeAsync();

            Application.Current.Shutdown();
        };

        // Progress arrives as a percentage. Values over 100 are clamped, then scaled to the
        // dialog's 0–1 range: 40 gives 0.4 and 130 gives 1.0. Progress<T> posts this callback to
        // the context it was created on.
        IProgress<double> progress = new Progress<double>(p =>
        {
            if (p > 100)
                p = 100;

            dialogController?.SetProgress(p * .01);
        });

        try
        {
            var profiles = await _profilesRepository.GetAll();

            if (!await _accountsService.UnsubscribeFromSpot())
            {
                return;
            }

            foreach (ProfileModel profile in profiles)
            {
                var areAccountsAuthorized = false;
                // With OnlyOnRanToCompletion, a faulted GetAll cancels the continuation, so
                // awaiting it throws TaskCanceledException instead of the original error. Here
                // that exception leaves the method after the dialog closes.
                var accounts = await _accountsRepository.GetAll()
                    .ContinueWith(task =>
                            task.Result.Where(account => account.UserId == profile.UserId).ToArray(),
                        TaskContinuationOptions.OnlyOnRanToCompletion);

                IEnumerable<Account> authorizedAccounts = null;

                try
                {
                    // A cancelled or invalid-operation failure is swallowed and leaves
                    // areAccountsAuthorized false, so every account of this profile is then marked
                    // inactive.
                    authorizedAccounts = await _accountsService.GetAccounts(profile.Token.AccessToken,
                        false, true, accounts.Select(account => account.Id).ToArray(), progress);
                    areAccountsAuthorized = true;
                }
                catch (Exception exception)
                    when (exception is TaskCanceledException or InvalidOperationException
                              or OperationCanceledException)
                {
                }

                foreach (AccountModel account in accounts)
                {
                    // An account is active only if authorization succeeded and its Id appears in
                    // the returned list. Only accounts whose flag changed are written back.
                    var isActive = areAccountsAuthorized && authorizedAccounts != null && authorizedAccounts
                        .Any(authorizedAccount => authorizedAccount.Id == account.Id);

                    if (isActive != account.IsActive)
                    {
                        account.IsActive = isActive;
                        await _accountsRepository.AddOrUpdate(account);
                    }
                }

                // If the profile has accounts, none of them became active, its token has not
                // expired and the service is connected, the connection is dropped and the
                // remaining profiles are skipped. For example, a profile with two accounts, a
                // token valid for ten more days and neither account returned leads to a
                // disconnect. SubscribeToSpot still runs after the break.
                if (accounts.Length != 0 &&
                    accounts.All(account => account.IsActive != true) &&
                    profile.Token.ExpiresIn > DateTimeOffset.Now &&
                    _apiService.IsConnected)
                {
                    _apiService.Disconnect();
                    break;
                }

                // reset progress state for the next authorization
                progress.Report(0);
                authorizedAccounts = null;
            }

            await _accountsService.SubscribeToSpot();
        }
        finally
        {
            await dialogController.CloseSafeAsync();
        }
    }

    /// <summary>
    /// Every handle goes into _disposables. The first subscription has only an error handler, so
    /// stream failures reach OnClientException. Each of the others picks out one message type with
    /// OfType and sends it to its reporter.
    /// </summary>
    private void SubscribeToClientErrorStreams(IObservable<object> observable)
    {
        _disposables.Add(observable.Subscribe(_ => { }, OnClientException));
        _disposables.Add(observable.OfType<ProtoOAErrorRes>().Subscribe(OnError));
        _disposables.Add(observable.OfType<ProtoErrorRes>().Subscribe(OnError));
        _disposables.Add(observable.OfType<ProtoOAOrderErrorEvent>().Subscribe(OnOrderError));
        _disposables.Add(observable.OfType<ProtoOAAccountsTokenInvalidatedEvent>().Subscribe(OnTokenInvalidated));
    }

    private async Task ShowConfigureApiDialog()
    {
        var dialogResult = await _dialogCoordinator.ShowMessageAsync("Spotware/cTrader Open API Configuration",
            "Please configure your Open API application",
            MessageDialogStyle.Affirmative,
            new MetroDialogSettings
            {
                AffirmativeButtonText = "Let's do it",
                AnimateHide = false,
                AnimateShow = false
            });

        if (dialogResult == MessageDialogResult.Affirmative)
        {
            _regionManager.RequestNavigate("Main.ContentRegion", "ApiConfigurationView");
        }
    }

    /// <summary>
    /// Stays attached only while credentials are missing, and detaches itself on the first
    /// navigation after they are configured. Until then, navigating to any of this module's views
    /// other than ApiConfigurationView brings up the configure prompt; the Uri text is compared
    /// case-insensitively.
    /// </summary>
    private async void NavigationService_Navigated(object sender, RegionNavigationEventArgs e)
    {
        if (_apiCredentials != null && _apiCredentials.IsConfigured)
        {
            _regionManager.Regions["Main.ContentRegion"].NavigationService.Navigated -=
                NavigationService_Navigated;

            return;
        }

        var viewName = e.Uri.ToString();

        if (!viewName.Equals("ApiConfigurationView", StringComparison.OrdinalIgnoreCase) &&
            _viewNames.Contains(viewName, StringComparer.OrdinalIgnoreCase))
        {
            await ShowConfigureApiDialog();
        }
    }

    /// <summary>
    /// Reauthorizes one profile's accounts after its token changes. Unlike AuthorizeAllAccounts, it
    /// never marks accounts active. A failure to drop or restore spot subscriptions, or a cancelled
    /// or invalid-operation error, marks all of the profile's accounts inactive. Any other
    /// exception propagates once the dialog has closed.
    /// </summary>
    private async Task AuthorizeProfileAccounts(ProfileModel profileModel)
    {
        var dialogController =
            await _dialogCoordinator.ShowProgressAsync("Loading Account(s)", "Please wait...", false, null);

        // Declared outside the try block so the catch can deactivate these accounts. It stays null
        // when the repository load fails, because the OnlyOnRanToCompletion continuation is then
        // cancelled and throws TaskCanceledException; DeactivateAccounts returns at once on null.
        var accounts = default(IEnumerable<AccountModel>);

        try
        {
            accounts = await _accountsRepository.GetAll()
                .ContinueWith(task => task.Result
                        .Where(account => account.UserId == profileModel.UserId)
                        .ToArray(),
                    TaskContinuationOptions.OnlyOnRanToCompletion);

            IProgress<double> progress = new Progress<double>(p =>
            {
                if (p > 100)
                    p = 100;

                dialogController?.SetProgress(p * .01);
            });

            if (!await _accountsService.UnsubscribeFromSpot())
            {
                await DeactivateAccounts(accounts);
                return;
            }

            _ = await _accountsService.GetAccounts(profileModel.Token.AccessToken,
                false, false, accounts.Select(account => account.Id).ToArray(), progress);

            if (!await _accountsService.SubscribeToSpot())
            {
                await DeactivateAccounts(accounts);
                return;
            }
        }
        catch (Exception exception) when (exception is TaskCanceledException or InvalidOperationException
                                              or OperationCanceledException)
        {
            await DeactivateAccounts(accounts);
        }
        finally
        {
            await dialogController.CloseSafeAsync();
        }
    }

    /// <summary>
    /// Accepts null, and writes back only the accounts that were active.
    /// </summary>
    private async Task DeactivateAccounts(IEnumerable<AccountModel> accounts)
    {
        if (accounts == null)
            return;
        
        foreach (AccountModel account in accounts)
        {
            if (account.IsActive)
            {
                account.IsActive = false;
                await _accountsRepository.AddOrUpdate(account);
            }
        }
    }

    /// <summary>
    /// Forces a refresh with reauthorization on request. Stopping and then starting the timer
    /// restarts its one-day interval, so the next tick comes a full day after this request.
    /// </summary>
    private async void OnTokenValidationRequest()
    {
        _tokenUpdateTimer.Stop();
        await UpdateToken(true);
        _tokenUpdateTimer.Start();
    }

    /// <summary>
    /// Refreshes the token of each profile whose token expires within a day, stores it, optionally
    /// reauthorizes that profile's accounts and reports the result. When the service is
    /// disconnected, the dialog just opens and closes: nothing is refreshed and no
    /// ProfileTokensValidatedEvent is published. The finally block closes the dialog and clears the
    /// flag, even when an exception that is not caught here ends the run.
    /// </summary>
    private async Task UpdateToken(bool reauthorizeAccounts = false)
    {
        // Already updating
        if (_isUpdatingToken)
            return;

        _isUpdatingToken = true;

        var dialogController = await _dialogCoordinator.ShowProgressAsync("Updating Access Token(s)",
            "Please wait...",
            true,
            new MetroDialogSettings
            {
                NegativeButtonText = "Exit",
                AnimateShow = false,
                AnimateHide = false
            });

        dialogController.Canceled += async (sender, _) =>
        {
            await (sender as ProgressDialogController).CloseSafeAsync();

            Application.Current.Shutdown();
        };

        IProgress<double> progress = new Progress<double>(p =>
        {
            if (p > 100.0)
                p = 100.0;

            dialogController?.SetProgress(p * 0.01);
        });

        ProtoOARefreshTokenRes refreshTokenResponse = null;

        try
        {
            if (_apiService.IsConnected)
            {
                IEnumerable<ProfileModel> profiles = await _profilesRepository.GetAll();

                // Each refreshed profile adds an equal share. With 4 profiles the step is 25, so
                // two refreshes report 50, shown as 0.5 on the bar. Profiles skipped as not yet
                // due add nothing. With no profiles the division gives infinity, but that value is
                // never reported.
                var progressStep = 100.0 / profiles.Count();
                var progressAmount = 0.0;

                // Loaded once for the whole run; each profile takes its accounts from this
                // snapshot.
                IEnumerable<AccountModel> accounts = await _accountsRepository.GetAll();

                foreach (var profile in profiles)
                {
                    var profileAccounts = accounts
                        .Where(account => account.UserId == profile.UserId)
                        .ToArray();

                    // A token that expires more than a day from now is skipped. An expiry in 30
                    // hours is skipped, while one in 20 hours, or one already past, is refreshed.
                    // A daily timer that keeps running therefore reaches each token within its
                    // last day.
                    if (DateTimeOffset.Now.AddDays(1) < profile.Token.ExpiresIn)
                        continue;

                    // Only ever 0 or 1. It records that RefreshToken threw a TaskCanceledException
                    // or an InvalidOperationException; in that case the failure is reported and
                    // the next profile is tried. Any other exception ends the whole run.
                    var attempts = 0;

                    try
                    {
                        refreshTokenResponse = await _apiService.RefreshToken(profile.Token.RefreshToken);
                    }
                    catch (Exception exception) when (exception is TaskCanceledException or InvalidOperationException)
                    {
                        attempts++;
                    }

                    if (attempts != 0)
                    {
                        await OnTokenUpdateFailed(profile);
                        continue;
                    }

                    // The response's ExpiresIn is a number of seconds, turned here into an
                    // absolute UTC instant; for example, 86400 gives one day from now.
                    profile.Token = new TokenModel
                    {
                        AccessToken = refreshTokenResponse.AccessToken,
                        ExpiresIn = DateTimeOffset.UtcNow.AddSeconds(refreshTokenResponse.ExpiresIn),
                        RefreshToken = refreshTokenResponse.RefreshToken,
                        UserId = profile.UserId
                    };

                    // The stored entry is replaced by removing the old one and then adding the
                    // updated object.
                    await _profilesRepository.Remove(profile);
                    await _profilesRepository.Add(profile);

                    if (reauthorizeAccounts)
                    {
                        await AuthorizeProfileAccounts(profile);
                    }

                    await OnTokenUpdated(profile, profileAccounts);

                    progressAmount += progressStep;
                    progress.Report(progressAmount);

                    refreshTokenResponse = null;
                }

                // Published once per connected run, even if some profiles failed to refresh.
                _eventAggregator.GetEvent<ProfileTokensValidatedEvent>().Publish();
            }
        }
        finally
        {
            await dialogController.CloseSafeAsync();

            _isUpdatingToken = false;
        }
    }

    /// <summary>
    /// Marks every account of the profile in the given snapshot active and saves only the ones that
    /// changed, in one AddOrUpdate call. It then sends an info notification and publishes
    /// ProfileTokenUpdatedEvent with the profile.
    /// </summary>
    private async Task OnTokenUpdated(ProfileModel profile, IEnumerable<AccountModel> accounts)
    {
        AccountModel[] inActiveAccounts = accounts.Where(account => !account.IsActive).ToArray();

        if (inActiveAccounts.Length != 0)
        {
            foreach (AccountModel account in inActiveAccounts)
            {
                account.IsActive = true;
            }

            await _accountsRepository.AddOrUpdate(inActiveAccounts);
        }

        var reporterBuilder = new StringBuilder();

        reporterBuilder.AppendLine(
            "The access token of one your added cIDs on melveVik has been successfully updated, detail:");
        reporterBuilder.AppendLine($"\tUser ID: {profile.UserId}");
        reporterBuilder.AppendLine(
            "All accounts related to this profile are now re-authorized by sending authorization request again if they were already authorized, this should happen automatically but we recommend you to monitor closely your running mirroring profiles that has one or more of this profile trading accounts as their master or slave account(s), if you found any unexpected behavior you can solve it by restarting melveVik");
        reporterBuilder.AppendLine(
            "melveVik only updates the tokens if any of the tokens reache its expiry date, and to avoid losing access to the cID profile trading accounts melveVik automatically updates the access token of that specific cID profile");

        await _notificationService.Send(reporterBuilder.ToString(), NotificationLevel.Info);

        _eventAggregator.GetEvent<ProfileTokenUpdatedEvent>().Publish(profile);
    }

    /// <summary>
    /// Reloads the profile's accounts from the repository, then publishes AccountsUpdatedEvent with
    /// their ids and ProfileTokenUpdateFailedEvent. It sends an error notification and finally
    /// shows a message dialog. Because the dialog is awaited, UpdateToken's loop waits until the
    /// user dismisses it.
    /// </summary>
    private async Task OnTokenUpdateFailed(ProfileModel profile)
    {
        var accounts = (await _accountsRepository.GetAll())
            .Where(account => account.UserId == profile.UserId).ToArray();

        var accountIds = accounts.Select(iAccount => iAccount.Id).ToArray();

        var accountsUpdatedEventArgs =
            new AccountsUpdatedEventArgs(profile.UserId, "Token update failed", accountIds, true);
        _eventAggregator.GetEvent<AccountsUpdatedEvent>().Publish(accountsUpdatedEventArgs);

        var profileTokenUpdateFailedEventArgs = new ProfileTokenUpdateFailedEventArgs(profile);
        _eventAggregator.GetEvent<ProfileTokenUpdateFailedEvent>().Publish(profileTokenUpdateFailedEventArgs);

        var reporterBuilder = new StringBuilder();

        reporterBuilder.AppendLine("melveVik couldn't update an access token related to a cID profile, detail:");
        reporterBuilder.AppendLine($"\tUser ID: {profile.UserId}");
        reporterBuilder.AppendLine($"\tProfile Accounts #: {accounts.Length}");
        reporterBuilder.AppendLine(
            "From now on melveVik lost access to all of this specific profile trading accounts, and it can't perform any kind of trading operation on this cID profile trading accounts");
        reporterBuilder.AppendLine(
            "To solve this issue, you can re-add this specific profile accounts, you don't have to remove the accounts from melveVik, just re-add and melveVik will get a new access token");

        await _notificationService.Send(reporterBuilder.ToString(), NotificationLevel.Error);

        await _dialogCoordinator.ShowMessageAsync("Error",
            $"An attempt for updating '{profile.UserId}' cID access token has been failed, please re-add account(s)" +
            " related to this cID profile otherwise you might face access issues");
    }

    /// <summary>
    /// Starts the timer only when it is stopped, so a timer that is already running keeps its
    /// current countdown instead of restarting the one-day interval.
    /// </summary>
    private void StartProfileTokenUpdate()
    {
        if (_tokenUpdateTimer is {IsEnabled: false})
        {
            _tokenUpdateTimer.Start();
        }
    }

    private void PauseProfileTokenUpdate()
    {
        if (_tokenUpdateTimer is {IsEnabled: true})
        {
            _tokenUpdateTimer.Stop();
        }
    }
}
