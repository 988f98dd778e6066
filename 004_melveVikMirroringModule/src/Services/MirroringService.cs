/*
 * Runs mirroring engines, one per started profile, and keeps them in a list that also serves as
 * the record of which profiles are running. Starting a profile clones it, builds the engine for
 * its type, wires the engine's error, exception and stop events, and keeps the engine only if it
 * ends up running. Stopping unhooks those events, stops the engine and drops it from the list.
 * Event aggregator subscriptions made in OnStart feed connection changes and account updates or
 * removals into the engines, which can stop profiles, remove slave accounts or restart engines.
 * Outcomes are logged and reported through notifications and dialogs.
 */
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.Services.Data.Core;
using melveVik.Services.Logging.Core;
using melveVik.Services.Notification.Core;
using melveVik.SharedModule.Adapters;
using MahApps.Metro.Controls.Dialogs;
using NetUtility;
using OpenAPI;
using Prism.Events;
using Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using melveVik.MirroringModule.Engines;

namespace melveVik.MirroringModule.Services
{
    public class MirroringService : Service
    {
        /// <summary>
        /// Both repositories are only handed on to the engines built in TryStartProfile; this class
        /// never reads them itself.
        /// </summary>
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        
        private readonly IEntityRepository<ProfileModel> _profilesRepository;
        
        private readonly IEventAggregator _eventAggregator;
        private readonly CustomDialogCoordinator _dialogCoordinator;
        private readonly IOpenApiService _apiService;
        private readonly ITradingAccountsService _accountsService;
        private readonly ILogger _logger;
        private readonly INotificationService _notificationService;
        
        /// <summary>
        /// GetProfileStatus reports Running for any profile whose engine is in this list, even when
        /// that engine's IsRunning is false. Handlers loop over ToArray copies because
        /// TryStopProfile removes entries while they iterate.
        /// </summary>
        private readonly IList<IEngine> _engines = new List<IEngine>();

        public MirroringService(IEntityRepository<AccountModel> accountsRepository,
            IEntityRepository<ProfileModel> profilesRepository,
            IEventAggregator eventAggregator, CustomDialogCoordinator dialogCoordinator,
            IOpenApiService apiService, ITradingAccountsService accountsService, ILogger logger,
            INotificationService notificationService)
        {
            _accountsRepository = accountsRepository;
            _profilesRepository = profilesRepository;
            _eventAggregator = eventAggregator;
            _dialogCoordinator = dialogCoordinator;
            _apiService = apiService;
            _accountsService = accountsService;
            _logger = logger;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Account events are delivered on background threads, while connection events use Prism's
        /// default publisher thread. Clearing the list makes a restarted service begin with no
        /// running profiles.
        /// </summary>
        protected override Task OnStart()
        {
            _eventAggregator.GetEvent<AccountsUpdatedEvent>().Subscribe(AccountsUpdatedEvent_Handler,
                ThreadOption.BackgroundThread);
            _eventAggregator.GetEvent<AccountsRemovedEvent>().Subscribe(AccountsRemovedEvent_Handler,
                ThreadOption.BackgroundThread);
            _eventAggregator.GetEvent<ApiConnectedEvent>().Subscribe(ConnectedEvent_Handler);
            _eventAggregator.GetEvent<ApiDisconnectedEvent>().Subscribe(DisconnectedEvent_Handler);
            _engines.Clear();
            return base.OnStart();
        }

        /// <summary>
        /// Only engines that report IsRunning go through TryStopProfile; the rest are simply
        /// dropped by Clear. Unsubscribing comes after the engines are stopped, so events that
        /// arrive during shutdown still reach the handlers.
        /// </summary>
        protected override async Task OnStop()
        {
            foreach (var engine in _engines.ToArray())
            {
                if (engine.IsRunning)
                {
                    await TryStopProfile(engine.Profile);
                }
            }
            _engines.Clear();
            
            _eventAggregator.GetEvent<AccountsUpdatedEvent>().Unsubscribe(AccountsUpdatedEvent_Handler);
            _eventAggregator.GetEvent<AccountsRemovedEvent>().Unsubscribe(AccountsRemovedEvent_Handler);
            _eventAggregator.GetEvent<ApiConnectedEvent>().Unsubscribe(ConnectedEvent_Handler);
            _eventAggregator.GetEvent<ApiDisconnectedEvent>().Unsubscribe(DisconnectedEvent_Handler);
        }

        /// <summary>
        /// Throws when the API is down, and returns false without building anything when the
        /// profile already has an engine in the list. The engine works on a clone with every
        /// slave's minimum-equity flag cleared, so each start begins with those flags reset. The
        /// caller's profile is only given a Status and published. Returns whatever engine.TryStart
        /// returned.
        /// </summary>
        public async Task<bool> TryStartProfile(IProfile profile)
        {
            if (!_apiService.IsConnected)
            {
                throw new InvalidOperationException("The API service is not connected, please resart melveVik in case it's already reconnected after disconnection");
            }
            
            if (GetProfileStatus(profile) == ProfileStatus.Running)
            {
                return false;
            }
            
            var profileClone = profile.Clone();
            
            foreach (var account in profileClone.SlaveAccounts)
            {
                account.IsMinEquityReached = false;
            }

            // Each profile type maps to one engine class. The as cast yields null when the
            // profile's runtime class does not match its Type value. Unknown types throw before
            // any handler is attached.
            IEngine engine = profileClone.Type switch
            {
                ProfileType.CtraderToCtrader => new CtraderToCtraderEngine(profileClone as CtraderToCtraderProfile, 
                    _accountsRepository, _profilesRepository, _apiService, _accountsService),

                ProfileType.CtraderToMt4 => new CtraderToMt4Engine(profileClone as CtraderToMt4Profile, 
                    _accountsRepository, _profilesRepository, _apiService, _accountsService),
                
                ProfileType.Mt4ToCtrader => new Mt4ToCtraderEngine(profileClone as Mt4ToCtraderProfile,
                    _accountsRepository, _profilesRepository, _apiService, _accountsService),
                
                ProfileType.CtraderToMt5 => new CtraderToMt5Engine(profileClone as CtraderToMt5Profile, 
                    _accountsRepository, _profilesRepository, _apiService, _accountsService),
                
                ProfileType.Mt5ToCtrader => new Mt5ToCtraderEngine(profileClone as Mt5ToCtraderProfile,
                    _accountsRepository, _profilesRepository, _apiService, _accountsService),
                
                _ => throw new ArgumentException($"Not supported profile type: {profileClone.Type}")
            };

            // Handlers are attached before TryStart, so events raised during start already reach
            // this service; TryStopProfile detaches them again. The engine is listed before
            // TryStart, so a second start of the profile meanwhile finds it running, and so
            // TryStopProfile finds it when starting fails.
            engine.OnError += Engine_OnErrorEvent;
            engine.OnException += Engine_OnExceptionEvent;
            engine.OnStop += Engine_OnStop;
            _engines.Add(engine);

            bool result;
            try
            {
                result = await engine.TryStart();
            }
            catch
            {
                if (engine.IsRunning)
                {
                    await TryStopProfile(engine.Profile);
                }

                _engines.Remove(engine);
                // The original exception reaches the caller after the cleanup attempt.
                throw;
            }
            
            // The engine is kept based on IsRunning rather than the returned flag. The Contains
            // check stops the same instance from being added twice.
            if (engine.IsRunning)
            {
                if (!_engines.Contains(engine))
                {
                    _engines.Add(engine);
                }

                // Status is set on the caller's original profile, not on the clone the engine
                // holds, and that original is what gets published.
                profile.Status = ProfileStatus.Running;
                _eventAggregator.GetEvent<ProfileStatusChangedEvent>().Publish(profile);
            }
            else
            {
                _engines.Remove(engine);
            }

            return result;
        }

        /// <summary>
        /// Finds the engine by IProfile.Equals against each engine's Profile, which is the clone
        /// made at start. When nothing matches, it returns false and leaves the Status untouched.
        /// </summary>
        public async Task<bool> TryStopProfile(IProfile profile)
        {
            var engines = _engines.ToArray();
            var engine = engines.FirstOrDefault(iEngine => iEngine.Profile.Equals(profile));

            if (engine == null)
            {
                return false;
            }

            // Unhooking before stopping means events the engine raises while stopping, OnStop
            // included, no longer call Engine_OnStop, which would re-enter this method.
            engine.OnError -= Engine_OnErrorEvent;
            engine.OnException -= Engine_OnExceptionEvent;
            engine.OnStop -= Engine_OnStop;

            // An engine that is not running counts as stopped successfully and is only removed
            // from the list.
            var result = engine.IsRunning ? await engine.TryStop() : true;
            
            if (_engines.Contains(engine))
            {
                _engines.Remove(engine);
            }
 
            // Status goes on the profile passed in. When a handler passes engine.Profile, this is
            // the engine's clone rather than the object given to TryStartProfile.
            profile.Status = ProfileStatus.Stopped;
            _eventAggregator.GetEvent<ProfileStatusChangedEvent>().Publish(profile);
            
            return result;
        }

        /// <summary>
        /// Reports a non-fatal engine error while leaving the engine running. It builds the text
        /// from the profile details and the error, logs it, and sends the same text as a warning
        /// notification.
        /// </summary>
        private async void Engine_OnErrorEvent(IEngine engine, string error)
        {
            var strBuilder = new StringBuilder();
            strBuilder.AppendLine("An error occurred on one of the mirroring profiles but the profile is still running, detail:");
            var profileDetails = GetProfilesDetail(engine.Profile);
            strBuilder.AppendLine(profileDetails);
            strBuilder.AppendLine($"Error: {error}");
            
            LogError(strBuilder);

            await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Warning);
        }

        /// <summary>
        /// Stops the profile first if its engine still reports running, then logs and notifies.
        /// Demystify rewrites the exception's stack trace into a more readable form before it goes
        /// into the text.
        /// </summary>
        private async void Engine_OnExceptionEvent(IEngine engine, Exception exception)
        {
            if (engine.IsRunning)
            {
                await TryStopProfile(engine.Profile);
            }

            var strBuilder = new StringBuilder();
            strBuilder.AppendLine("An exception thrown by one of the mirroring engines, the related mirroring profile has been stopped, detail:");
            var profileDetails = GetProfilesDetail(engine.Profile);
            strBuilder.AppendLine(profileDetails);
            strBuilder.AppendLine($"\tException: {exception.Demystify()}");
            
            LogError(strBuilder);

            await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Warning);
        }

        /// <summary>
        /// Runs when an engine halts itself. It always calls TryStopProfile to drop the engine and
        /// mark the profile stopped, then logs the reason through LogError and sends a warning.
        /// </summary>
        private async void Engine_OnStop(IEngine engine, string reason)
        {
            await TryStopProfile(engine.Profile);
            
            var strBuilder = new StringBuilder();
            strBuilder.AppendLine("A profile internally stopped itself, you have to manually start the profile if you want" +
                                  " to continue mirroring with this profile, detail:");
            var profileDetails = GetProfilesDetail(engine.Profile);
            strBuilder.AppendLine(profileDetails);
            strBuilder.AppendLine($"Stop Reason: {reason}");
            
            LogError(strBuilder);

            await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Warning);
        }

        /// <summary>
        /// On reconnection, only engines still in the list that are no longer running get
        /// OnConnection. If that throws, the engine is dropped from the list only while the API is
        /// still connected. It is then reported through the exception handler, so the other engines
        /// still get their turn.
        /// </summary>
        private async void ConnectedEvent_Handler()
        {
            foreach (var engine in _engines.ToArray())
            {
                if (engine.IsRunning)
                {
                    continue;
                }
                
                try
                {
                    await engine.OnConnection();
                }
                catch (Exception e)
                {
                    if (_apiService.IsConnected && _engines.Contains(engine))
                    {
                        _engines.Remove(engine);
                    }
                    
                    Engine_OnExceptionEvent(engine, e);
                }
            }
        }

        /// <summary>
        /// Every listed engine gets OnDisconnection, whether running or not. One that throws is
        /// removed from the list unconditionally and reported, and the loop goes on with the rest.
        /// </summary>
        private async void DisconnectedEvent_Handler()
        {
            foreach (var engine in _engines.ToArray())
            {
                try
                {
                    await engine.OnDisconnection();
                }
                catch (Exception e)
                {
                    if (_engines.Contains(engine))
                    {
                        _engines.Remove(engine);
                    }
                    
                    Engine_OnExceptionEvent(engine, e);
                }
            }
        }

        /// <summary>
        /// Snapshots both the engines and the removed accounts before any await. For example, with
        /// removed ids 7 and 9 and a CtraderMasterAccount of 9, the profile is stopped and the user
        /// notified. With a master of 3, or a MetaTrader master, RemoveSlaveAccount(7) and
        /// RemoveSlaveAccount(9) are called on matching engine types, with no check that the
        /// profile holds those ids.
        /// </summary>
        private async void AccountsRemovedEvent_Handler(IEnumerable<AccountModel> accounts)
        {
            var engines = _engines.ToArray();
            var accountsCopy = accounts.ToArray();

            foreach (var engine in engines)
            {
                if (engine.Profile.MasterAccount is CtraderMasterAccount ctraderMasterAccount &&
                    accountsCopy.FirstOrDefault(iAccount => iAccount.Id == ctraderMasterAccount.AccountId) != null)
                {
                    await TryStopProfile(engine.Profile);
                    var strBuilder = new StringBuilder();
                    strBuilder.AppendLine("It looks like you have removed a running mirroring profile master account from melveVik, and due to that melveVik" +
                                          " stopped the profile, detail:");
                    var profileDetails = GetProfilesDetail(engine.Profile);
                    strBuilder.AppendLine(profileDetails);
                    await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Info);
                }
                else
                {
                    foreach (var account in accountsCopy)
                    {
                        switch (engine)
                        {
                            case CtraderToCtraderEngine cToCEngine:
                                cToCEngine.RemoveSlaveAccount(account.Id);
                                break;
                            
                            case Mt4ToCtraderEngine m4ToCEngine:
                                m4ToCEngine.RemoveSlaveAccount(account.Id);
                                break;
                            
                            case Mt5ToCtraderEngine m5ToCEngine:
                                m5ToCEngine.RemoveSlaveAccount(account.Id);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the result of re-authorizing one user's accounts, identified by args.UserId. For
        /// example, take a master 10 and slave 20, both of user U, where only 10 is authorized:
        /// slave 20 is removed and the engine restarted. That leaves restarted 1, removed 1 and
        /// stopped 0, so two dialogs appear at the end.
        /// </summary>
        private async void AccountsUpdatedEvent_Handler(AccountsUpdatedEventArgs args)
        {
            var engines = _engines.ToArray();

            var stoppedMirroringProfilesNumber = 0;
            var restartedProfilesNumber = 0;
            var allProfilesSlaveAccountRemovedNumber = 0;
            
            foreach (var engine in engines)
            {
                var profileSlaveAccountRemovedNumber = 0;
                
                var restartEngine = false;
                if (engine.Profile.MasterAccount is CtraderMasterAccount ctraderMasterAccount &&
                    args.UserId == ctraderMasterAccount.Model.UserId)
                {
                    // A failed update counts as losing every account of that user, because
                    // IsSuccessful being false short-circuits before the authorized list is
                    // checked.
                    if (!args.IsSuccessful || args.AuthorizedAccounts.All(iAccount =>
                            iAccount.Id != ctraderMasterAccount.AccountId))
                    {
                        await TryStopProfile(engine.Profile);
                        var strBuilder = new StringBuilder(); 
                        strBuilder.AppendLine("You have updated some accounts related to a running mirroring profile, " +
                                              " the account adding process was unsuccessful and due to that melveVik stopped the" +
                                              " mirroring profile, detail:");
                        var profileDetails = GetProfilesDetail(engine.Profile);
                        strBuilder.AppendLine(profileDetails);
                        await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Info);
                        stoppedMirroringProfilesNumber++;
                        // continue skips slave handling and the restart for a profile that was
                        // just stopped.
                        continue;
                    }

                    restartEngine = true;
                }
                
                // Only the engines with Open API slaves have their slaves cast to
                // CtraderSlaveAccount; the Cast throws on any other slave type. ToList snapshots
                // the slaves before any RemoveSlaveAccount call runs.
                if (engine is CtraderToCtraderEngine or Mt4ToCtraderEngine or Mt5ToCtraderEngine)
                {
                    foreach (CtraderSlaveAccount account in engine.Profile.SlaveAccounts.Cast<CtraderSlaveAccount>()
                                 .ToList())
                    {
                        if (account.Model.UserId == args.UserId)
                        {
                            if (!args.IsSuccessful || args.AuthorizedAccounts.All(iAccount => iAccount.Id != account.AccountId))
                            {
                                switch (engine)
                                {
                                    case CtraderToCtraderEngine cToCEngine:
                                        cToCEngine.RemoveSlaveAccount(account.AccountId);
                                        break;
                                
                                    case Mt4ToCtraderEngine m4ToCEngine:
                                        m4ToCEngine.RemoveSlaveAccount(account.AccountId);
                                        break;
                                
                                    case Mt5ToCtraderEngine m5ToCEngine:
                                        m5ToCEngine.RemoveSlaveAccount(account.AccountId);
                                        break;
                                }
                                
                                allProfilesSlaveAccountRemovedNumber++;
                                profileSlaveAccountRemovedNumber++;
                            }
                            else
                            {
                                // A single slave of the updated user that is still authorized is
                                // enough to restart the whole engine.
                                restartEngine = true;
                            }
                        }
                    }
                }

                // The counter goes up before TryRestart, so failed attempts are also included in
                // the restart dialog total.
                if (restartEngine)
                {
                    restartedProfilesNumber++;
                    bool res = await engine.TryRestart();

                    if (res)
                    {
                        var strBuilder = new StringBuilder();
                        strBuilder.AppendLine("You have updated some accounts related to a running mirroring profile and melveVik restarted the running" +
                                " mirroring profile successfully, detail:");
                        var profileDetails = GetProfilesDetail(engine.Profile);
                        strBuilder.AppendLine(profileDetails);
                        await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Info);
                    }
                    else
                    {
                        // A failed restart stops the profile, but it is not added to
                        // stoppedMirroringProfilesNumber, so the warning dialog does not count it.
                        await TryStopProfile(engine.Profile);
                        var strBuilder = new StringBuilder();
                        strBuilder.AppendLine("You have updated some accounts related to a running mirroring profile and melveVik tried to restart the" +
                                " running mirroring profile but the attempt was unsuccessful, detail:");
                        var profileDetails = GetProfilesDetail(engine.Profile);
                        strBuilder.AppendLine(profileDetails);
                        await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Info);
                    }
                }

                // Sent once per profile, after the restart handling, whenever at least one of its
                // slaves was removed in this update.
                if (profileSlaveAccountRemovedNumber > 0)
                {
                    var strBuilder = new StringBuilder();
                    strBuilder.AppendLine("You have updated melveVik added traded accounts, and due to that some slave accounts of a running mirroring" +
                                          " profile has been removed, the master account orders will not be copied across removed" +
                                          " slave accounts anymore, detail:");
                    var profileDetails = GetProfilesDetail(engine.Profile);
                    strBuilder.AppendLine(profileDetails);
                    await _notificationService.Send(strBuilder.ToString(), NotificationLevel.Info);
                }
            }

            // The dialogs are shown once per update, after every engine is handled. Each shows a
            // total across all engines, and they are awaited one after another.
            if (stoppedMirroringProfilesNumber > 0)
            {
                await _dialogCoordinator.ShowMessageAsync("Warning", $"{stoppedMirroringProfilesNumber} running" +
                    $" mirroring profiles have been stopped and disabled due to master account authorization problem, re-add " +
                    $"the master account to enable the disabled mirroring profiles");
            }

            if (restartedProfilesNumber > 0)
            {
                await _dialogCoordinator.ShowMessageAsync("Info", $"{restartedProfilesNumber} running" +
                    $" mirroring profiles have been restarted due to accounts re-authorization");
            }
            
            if (allProfilesSlaveAccountRemovedNumber > 0)
            {
                await _dialogCoordinator.ShowMessageAsync("Info", $"{allProfilesSlaveAccountRemovedNumber} slave accounts has been removed" +
                    $" from one or more running mirroring profiles due to accounts authorization problem, please stop the effected mirroring" +
                    $" profiles and re-add those slave accounts");
            }
        }

        /// <summary>
        /// Running here means only that an engine for the profile is in the list; the engine's
        /// IsRunning flag is not consulted.
        /// </summary>
        public ProfileStatus GetProfileStatus(IProfile profile)
        {
            var engine = _engines.FirstOrDefault(iEngine => iEngine.Profile.Equals(profile));

            if (engine != null)
            {
                return ProfileStatus.Running;
            }

            return ProfileStatus.Stopped;
        }

        /// <summary>
        /// The report line is appended to the caller's builder itself, so the text the engine
        /// handlers send as a notification afterwards includes it too.
        /// </summary>
        private void LogError(StringBuilder stringBuilder)
        {
            stringBuilder.AppendLine("In case this error caused some unusual behavior on the mirroring operation, please report the error.");

            var logText = $"{stringBuilder}\n----------------------------------------------------------------------";
            _logger.Error(logText);
        }

        /// <summary>
        /// For each profile it writes the name, the type, every property of the master account
        /// whose value is a value type, and the slave count. Strings are left out because string is
        /// not a ValueType: a master with a numeric id and a text label yields only the id line.
        /// The ! only silences the nullable warning, so a null master throws here.
        /// </summary>
        private string GetProfilesDetail(params IProfile[] profiles)
        {
            var strBuilder = new StringBuilder();
            foreach (var profile in profiles)
            {
                strBuilder.AppendLine($"Profile: {profile.Name}");
                strBuilder.AppendLine($"Profile Type: {profile.Type}");
                
                foreach (var data in profile.MasterAccount!.GetPropertiesValues())
                {
                    if (data.Value is ValueType)
                    {
                        strBuilder.AppendLine($"Master {data.Key}: {data.Value}");
                    }
                }
                
                strBuilder.AppendLine($"Slave Accounts #: {profile.SlaveAccounts.Count}");
            }

            return strBuilder.ToString();
        }
    }
}
