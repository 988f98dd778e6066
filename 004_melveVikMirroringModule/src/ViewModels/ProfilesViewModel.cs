/*
 * Backs the profiles list screen, where profiles are loaded from the mirroring repository and each
 * one's status is filled in from the mirroring service. Create and modify requests navigate the
 * main content region to the creator view for the profile's type; modify also passes the profile
 * along. Remove, duplicate, start and stop work on a snapshot array of the chosen profiles, under
 * confirmation or progress dialogs. The code keeps Profiles and the repository in step, and trims
 * SelectedProfiles of entries no longer in Profiles. Search text and column colour settings drive
 * what the list shows and how.
 */
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.Services;
using melveVik.MirroringModule.Settings;
using melveVik.MirroringModule.Views;
using melveVik.Services.Data.Core;
using melveVik.SharedModule;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Events;
using melveVik.SharedModule.Events.Args;
using melveVik.SharedModule.Extensions;
using melveVik.SharedModule.Helpers;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using MahApps.Metro.Controls.Dialogs;
using Prism.Ioc;

namespace melveVik.MirroringModule.ViewModels
{
    public class ProfilesViewModel : ViewModelBase
    {
        private readonly IEntityRepository<IProfile> _mirroringProfilesRepository;
        private readonly IEntityRepository<AccountModel> _accountsRepository;
        private readonly IEntityRepository<ProfileModel> _profilesRepository;
        private readonly MirroringService _profilesService;
        private readonly CustomDialogCoordinator _dialogCoordinator;
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Filtered view whose Refresh is called whenever SearchText changes.
        /// </summary>
        private readonly ICollectionView _profilesCollectionView;

        /// <summary>
        /// Holds the type picked in the create drop-down only until CreateProfileSelectionChanged
        /// reads it and resets it to null.
        /// </summary>
        private ProfileType? _selectedCreateProfileType;
        private string _searchText;

        public ProfilesViewModel(IEntityRepository<IProfile> mirroringProfilesRepository, IEntityRepository<AccountModel> accountsRepository,
            IEntityRepository<ProfileModel> profilesRepository, MirroringService profilesService, CustomDialogCoordinator dialogCoordinator,
            IRegionManager regionManager, IDialogService dialogService, IEventAggregator eventAggregator, ProfileColumnsSettings columnsSettings)
        {
            _mirroringProfilesRepository = mirroringProfilesRepository;
            _accountsRepository = accountsRepository;
            _profilesRepository = profilesRepository;
            _profilesService = profilesService;
            _dialogCoordinator = dialogCoordinator;
            _regionManager = regionManager;
            _dialogService = dialogService;
            ColumnsSettings = columnsSettings;
            Profiles = new ObservableCollection<IProfile>();
            _profilesCollectionView = CollectionViewSource.GetDefaultView(Profiles);
            _profilesCollectionView.Filter = FilterProfiles;
            SelectedProfiles = new ObservableCollection<IProfile>();
            SelectedProfiles.CollectionChanged += SelectedProfiles_CollectionChanged;

            CreateProfileSelectionChangedCommand = new DelegateCommand(CreateProfileSelectionChanged);
            RemoveProfileCommand = new DelegateCommand<IProfile>(async profile => await RemoveProfiles(profile));
            RemoveSelectedProfilesCommand = new DelegateCommand(RemoveSelectedProfiles, CanRemoveSelectedProfile).ObservesProperty(() => SelectedProfiles);
            SelectAllProfilesCommand = new DelegateCommand(SelectAllProfiles);
            ClearProfileSelectionCommand = new DelegateCommand(ClearProfileSelection);
            ModifyProfileCommand = new DelegateCommand<IProfile>(ModifyProfile);
            ShowColumnsColorSettingsCommand = new DelegateCommand(ShowColumnsColorSettings);
            StartProfileCommand = new DelegateCommand<IProfile>(StartProfileCommand_Execute);
            StopProfileCommand = new DelegateCommand<IProfile>(StopProfileCommand_Execute);
            StartSelectedProfilesCommand = new DelegateCommand(StartSelectedProfiles, IsAnyStoppedProfileSelected).ObservesProperty(() => SelectedProfiles);
            StopSelectedProfilesCommand = new DelegateCommand(StopSelectedProfiles, IsAnyRunningProfileSelected).ObservesProperty(() => SelectedProfiles);
            InstallMetaTraderEaCommand = new DelegateCommand(InstallMetaTraderEa);
            DuplicateSelectedProfilesCommand = new DelegateCommand(DuplicateSelectedProfiles);

            // Collection changes are marshalled to the UI thread; status changes only set a property.
            eventAggregator.GetEvent<ProfileStatusChangedEvent>().Subscribe(ProfileStatusChangedEvent_Handler);
            eventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Subscribe(ColumnColorSettingsChangedEvent_Handler);
            eventAggregator.GetEvent<AccountsUpdatedEvent>().Subscribe(AccountsService_AccountsUpdatedEvent, ThreadOption.UIThread);
            eventAggregator.GetEvent<AccountsRemovedEvent>().Subscribe(AccountsService_AccountsRemovedEvent, ThreadOption.UIThread);
        }

        /// <summary>
        /// async void because the base hook returns void, so an exception from loading is not
        /// awaited by the caller.
        /// </summary>
        protected override async void Loaded()
        {
            await LoadProfiles();
        }

        /// <summary>
        /// Emptying both collections on unload means the next Loaded starts from an empty list and
        /// rebuilds it from the repository.
        /// </summary>
        protected override void Unloaded()
        {
            Profiles.Clear();
            SelectedProfiles.Clear();
        }

        public DelegateCommand CreateProfileSelectionChangedCommand
        {
            get;
            set;
        }

        public DelegateCommand<IProfile> RemoveProfileCommand
        {
            get;
            set;
        }

        public DelegateCommand RemoveSelectedProfilesCommand
        {
            get;
            set;
        }

        public DelegateCommand SelectAllProfilesCommand
        {
            get;
            set;
        }

        public DelegateCommand ClearProfileSelectionCommand
        {
            get;
            set;
        }

        public DelegateCommand<IProfile> ModifyProfileCommand
        {
            get;
            set;
        }

        public DelegateCommand ShowColumnsColorSettingsCommand
        {
            get;
            set;
        }

        public DelegateCommand<IProfile> StartProfileCommand
        {
            get;
            set;
        }

        public DelegateCommand<IProfile> StopProfileCommand
        {
            get;
            set;
        }

        public DelegateCommand StartSelectedProfilesCommand
        {
            get;
            set;
        }

        public DelegateCommand StopSelectedProfilesCommand
        {
            get;
            set;
        }

        public DelegateCommand InstallMetaTraderEaCommand
        {
            get;
            set;
        }

        public DelegateCommand DuplicateSelectedProfilesCommand
        {
            get;
            set;
        }

        public ObservableCollection<IProfile> Profiles
        {
            get;
        }

        public ObservableCollection<IProfile> SelectedProfiles
        {
            get;
        }

        public ProfileColumnsSettings ColumnsSettings
        {
            get;
        }

        public ProfileType? SelectedCreateProfileType
        {
            get => _selectedCreateProfileType;
            set => SetProperty(ref _selectedCreateProfileType, value);
        }

        public string SearchText
        {
            get => _searchText;

            set
            {
                // Refresh runs after the field is stored so the view filters with the new text and
                // not the old one.
                SetProperty(ref _searchText, value);

                _profilesCollectionView.Refresh();
            }
        }

        /// <summary>
        /// Copies each selected profile of a known type, renames the copy, saves it and adds it to
        /// the list; for example "London" becomes "London Duplicate". Nothing happens when no
        /// profile is selected.
        /// </summary>
        private async void DuplicateSelectedProfiles()
        {
            // A snapshot, so selection changes while the awaits below are pending do not alter the
            // set being copied.
            IProfile[] selectedProfiles = SelectedProfiles.ToArray();

            if (selectedProfiles.Length == 0)
            {
                return;
            }

            ProgressDialogController progressDialogController = await _dialogCoordinator.ShowProgressAsync(this, "Duplicating", "Please wait...");

            try
            {
                foreach (IProfile profile in selectedProfiles)
                {
                    IProfile duplicatedProfile = null;

                    // Profiles of any type not matched here leave duplicatedProfile null, so they
                    // are neither saved nor listed.
                    switch (profile)
                    {
                        case CtraderToCtraderProfile ctraderToCtraderProfile:
                            CtraderToCtraderProfile ctraderToCtraderProfileDuplicate = ctraderToCtraderProfile.Clone() as CtraderToCtraderProfile;

                            ctraderToCtraderProfileDuplicate.Name = ctraderToCtraderProfile.Name + " Duplicate";

                            // The copy is saved before it is added to Profiles, so a failed save
                            // never shows an unsaved row.
                            await _mirroringProfilesRepository.Add(ctraderToCtraderProfileDuplicate);

                            duplicatedProfile = ctraderToCtraderProfileDuplicate;

                            break;
                        case CtraderToMt4Profile ctraderToMt4Profile:
                            CtraderToMt4Profile ctraderToMt4ProfileDuplicate = ctraderToMt4Profile.Clone() as CtraderToMt4Profile;

                            ctraderToMt4ProfileDuplicate.Name = ctraderToMt4Profile.Name + " Duplicate";

                            await _mirroringProfilesRepository.Add(ctraderToMt4ProfileDuplicate);

                            duplicatedProfile = ctraderToMt4ProfileDuplicate;

                            break;

                        case Mt4ToCtraderProfile mt4ToCtraderProfile:
                            Mt4ToCtraderProfile mt4ToCtraderProfileDuplicate = mt4ToCtraderProfile.Clone() as Mt4ToCtraderProfile;

                            mt4ToCtraderProfileDuplicate.Name = mt4ToCtraderProfile.Name + " Duplicate";

                            await _mirroringProfilesRepository.Add(mt4ToCtraderProfileDuplicate);

                            duplicatedProfile = mt4ToCtraderProfileDuplicate;

                            break;

                        case CtraderToMt5Profile ctraderToMt5Profile:
                            CtraderToMt5Profile ctraderToMt5ProfileDuplicate = ctraderToMt5Profile.Clone() as CtraderToMt5Profile;

                            ctraderToMt5ProfileDuplicate.Name = ctraderToMt5Profile.Name + " Duplicate";

                            await _mirroringProfilesRepository.Add(ctraderToMt5ProfileDuplicate);

                            duplicatedProfile = ctraderToMt5ProfileDuplicate;

                            break;

                        case Mt5ToCtraderProfile mt5ToCtraderProfile:
                            Mt5ToCtraderProfile mt5ToCtraderProfileDuplicate = mt5ToCtraderProfile.Clone() as Mt5ToCtraderProfile;

                            mt5ToCtraderProfileDuplicate.Name = mt5ToCtraderProfile.Name + " Duplicate";

                            await _mirroringProfilesRepository.Add(mt5ToCtraderProfileDuplicate);

                            duplicatedProfile = mt5ToCtraderProfileDuplicate;

                            break;
                    }

                    if (duplicatedProfile != null)
                    {
                        Profiles.Add(duplicatedProfile);
                    }
                }
            }
            finally
            {
                // Runs even when a save throws, so the progress dialog is closed before the
                // exception leaves this async void method.
                await progressDialogController.CloseSafeAsync();
            }
        }

        /// <summary>
        /// Rebuilds Profiles from the repository, giving each profile its current status from the
        /// service before it is listed. Then it drops any selection entry that is no longer in the
        /// list.
        /// </summary>
        private async Task LoadProfiles()
        {
            Profiles.Clear();

            IEnumerable<IProfile> profiles = await _mirroringProfilesRepository.GetAll();

            foreach (IProfile profile in profiles)
            {
                profile.Status = _profilesService.GetProfileStatus(profile);
            }

            // Statuses are set before the profiles are added, so the list never shows a profile
            // without its service status.
            Profiles.AddRange(profiles);

            // ToList copies the selection, because removing from SelectedProfiles while
            // enumerating it directly would throw.
            SelectedProfiles.ToList().ForEach(profile => 
            {
                if (!Profiles.Contains(profile))
                {
                    SelectedProfiles.Remove(profile);
                }
            });
        }

        /// <summary>
        /// Reads the picked type, clears it, then navigates to that type's creator view without
        /// parameters, which opens the creator for a new profile.
        /// </summary>
        private void CreateProfileSelectionChanged()
        {
            // Also handles the null written a few lines below, should that write lead back into
            // this method.
            if (!SelectedCreateProfileType.HasValue)
            {
                return;
            }

            ProfileType selectedCreateProfileType = SelectedCreateProfileType.Value;

            // Resetting the selection lets the user pick the same type again later and still get a
            // change.
            SelectedCreateProfileType = null;

            switch (selectedCreateProfileType)
            {
                case ProfileType.CtraderToCtrader:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(CtraderToCtraderProfileCreatorView));
                    break;
                case ProfileType.CtraderToMt4:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(CtraderToMt4ProfileCreatorView));
                    break;
                case ProfileType.Mt4ToCtrader:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(Mt4ToCtraderProfileCreatorView));
                    break;
                case ProfileType.CtraderToMt5:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(CtraderToMt5ProfileCreatorView));
                    break;
                case ProfileType.Mt5ToCtrader:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(Mt5ToCtraderProfileCreatorView));
                    break;
                default:
                    throw new ArgumentException($"Invalid profile type {selectedCreateProfileType}");
            }
        }

        /// <summary>
        /// Asks for one confirmation for the whole batch, then removes each listed profile first
        /// from the repository and then from Profiles.
        /// </summary>
        private async Task RemoveProfiles(params IProfile[] profiles)
        {
            MessageDialogResult result = await _dialogCoordinator.ShowMessageAsync(this, "Confirmation", "Are you sure that you want to remove the selected mirroring profile(s)?", MessageDialogStyle.AffirmativeAndNegative);

            // Only an explicit Affirmative result goes on to remove; any other result cancels.
            if (result != MessageDialogResult.Affirmative)
            {
                return;
            }

            foreach (IProfile profile in profiles)
            {
                // Profiles not in the list are skipped, so the repository is never asked to remove
                // them.
                if (!Profiles.Contains(profile))
                {
                    continue;
                }

                // The repository removal comes first, so if it throws, the profile stays visible
                // in the list.
                await _mirroringProfilesRepository.Remove(profile);

                Profiles.Remove(profile);
            }
        }

        /// <summary>
        /// Null-safe check used by CanRemoveSelectedProfile to block removing a selection that
        /// contains a running profile.
        /// </summary>
        private bool IsAnyRunningProfileSelected()
        {
            return SelectedProfiles != null && SelectedProfiles.Any(iProfile => iProfile.Status == ProfileStatus.Running);
        }
        
        private bool IsAnyStoppedProfileSelected()
        {
            return SelectedProfiles != null && SelectedProfiles.Any(iProfile => iProfile.Status == ProfileStatus.Stopped);
        }

        private void SelectAllProfiles()
        {
            SelectedProfiles.Clear();

            // Clearing first keeps a profile from appearing twice when it was already selected.
            SelectedProfiles.AddRange(Profiles);
        }

        private void ClearProfileSelection()
        {
            SelectedProfiles.Clear();
        }

        /// <summary>
        /// Filter for the profiles view: an empty or null search keeps every row, and so does any
        /// item that is not an IProfile. Otherwise a case-insensitive substring match on the name
        /// decides; "lon" matches "London Duplicate".
        /// </summary>
        private bool FilterProfiles(object obj)
        {
            if (string.IsNullOrEmpty(SearchText))
            {
                return true;
            }

            if (obj is not IProfile profile)
            {
                return true;
            }

            return profile.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        }

        private void ShowColumnsColorSettings()
        {
            // Notifies a change only when the dialog closes with OK, so bindings re-read the
            // colours then and not on cancel.
            _dialogService.ShowColumnColorSettingsDialog(ColumnsSettings, "Profiles", dialogResult => 
            {
                if (dialogResult.Result == ButtonResult.OK)
                {
                    RaisePropertyChanged("ColumnsSettings");
                }
            });
        }

        /// <summary>
        /// Opens the creator view for the profile's type, passing the profile under the "Profile"
        /// key so the view edits it instead of creating a new one.
        /// </summary>
        private void ModifyProfile(IProfile profile)
        {
            NavigationParameters navigationParameters = new NavigationParameters
            {
                { "Profile", profile }
            };

            switch (profile.Type)
            {
                case ProfileType.CtraderToCtrader:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(CtraderToCtraderProfileCreatorView), navigationParameters);
                    break;
                case ProfileType.CtraderToMt4:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(CtraderToMt4ProfileCreatorView), navigationParameters);
                    break;
                case ProfileType.Mt4ToCtrader:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(Mt4ToCtraderProfileCreatorView), navigationParameters);
                    break;
                case ProfileType.CtraderToMt5:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(CtraderToMt5ProfileCreatorView), navigationParameters);
                    break;
                case ProfileType.Mt5ToCtrader:
                    _regionManager.RequestNavigate("Main.ContentRegion", nameof(Mt5ToCtraderProfileCreatorView), navigationParameters);
                    break;
                default:
                    throw new ArgumentException("Unknown profile type profile");
            }
        }

        /// <summary>
        /// Reacts only when the changed settings type is ProfileColumnsSettings; changes to other
        /// column settings types are ignored here.
        /// </summary>
        private void ColumnColorSettingsChangedEvent_Handler(Type settingsType)
        {
            if (settingsType == typeof(ProfileColumnsSettings))
            {
                ColumnsSettings.Reload();

                RaisePropertyChanged("ColumnsSettings");
            }
        }

        /// <summary>
        /// Starts each profile in turn behind a progress dialog and shows one error message for all
        /// failures at the end. Disabled profiles get their own message and are skipped, without
        /// counting as failures.
        /// </summary>
        private async Task StartProfiles(params IProfile[] profiles)
        {
            bool anyFailed = false;

            ProgressDialogController progressDialogController = await _dialogCoordinator.ShowProgressAsync(this, "Starting Profile(s)", "Please wait...");

            try
            {
                foreach (IProfile profile in profiles)
                {
                    if (profile.Status == ProfileStatus.Disabled)
                    {
                        await _dialogCoordinator.ShowMessageAsync(this, "Error", "Couldn't start the " + profile.Name + " profile, because its disabled", MessageDialogStyle.Affirmative);

                        continue;
                    }

                    // A false result only marks the batch as failed and the loop goes on with the
                    // remaining profiles.
                    if (!await _profilesService.TryStartProfile(profile))
                    {
                        anyFailed = true;
                    }

                    // Raised after each profile so bindings and command states that depend on the
                    // selection's statuses are updated as each start finishes.
                    RaisePropertyChanged("SelectedProfiles");
                }
            }
            catch (Exception ex)
            {
                // Adds context to the exception and rethrows it with its original stack; the
                // finally block still closes the dialog.
                ex.Data.Add("Mirroing Profile", "This exception occurred during mirroing profile(s) start call");
                throw;
            }
            finally
            {
                await progressDialogController.CloseSafeAsync();
            }

            // Shown after the progress dialog is closed, so the two dialogs never overlap.
            if (anyFailed)
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", "Couldn't start some of the profiles, you can find more detail regarding the occurred issue on log files", MessageDialogStyle.Affirmative);
            }
        }
        
        /// <summary>
        /// Same flow as StartProfiles, but through TryStopProfile; disabled profiles are reported
        /// and skipped, and other failures are summed into one message.
        /// </summary>
        private async Task StopProfiles(params IProfile[] profiles)
        {
            bool anyFailed = false;

            ProgressDialogController progressDialogController = await _dialogCoordinator.ShowProgressAsync(this, "Stopping Profile(s)", "Please wait...");

            try
            {
                foreach (IProfile profile in profiles)
                {
                    if (profile.Status == ProfileStatus.Disabled)
                    {
                        await _dialogCoordinator.ShowMessageAsync(this, "Error", "Couldn't stop the " + profile.Name + " profile, because its disabled", MessageDialogStyle.Affirmative);

                        continue;
                    }

                    if (!await _profilesService.TryStopProfile(profile))
                    {
                        anyFailed = true;
                    }

                    RaisePropertyChanged("SelectedProfiles");
                }
            }
            catch (Exception ex)
            {
                ex.Data.Add("Mirroing Profile", "This exception occurred during mirroing profile(s) stop call");
                throw;
            }
            finally
            {
                await progressDialogController.CloseSafeAsync();
            }

            if (anyFailed)
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Error", "Couldn't stop some of the profiles, you can find more detail regarding the occurred issue on log files", MessageDialogStyle.Affirmative);
            }
        }
        
        /// <summary>
        /// Passes a snapshot of the selection, so changes to it during the awaited starts do not
        /// affect the batch.
        /// </summary>
        private async void StartSelectedProfiles()
        {
            await StartProfiles(SelectedProfiles.ToArray());
        }

        private async void StopSelectedProfiles()
        {
            await StopProfiles(SelectedProfiles.ToArray());
        }

        /// <summary>
        /// Finds the listed profile that is equal to the event's profile and copies the new status
        /// onto it. This matters because the event may carry a different instance than the one
        /// bound to the list; if none matches, nothing changes.
        /// </summary>
        private void ProfileStatusChangedEvent_Handler(IProfile profile)
        {
            IProfile foundProfile = Profiles.FirstOrDefault(iProfile => iProfile.Equals(profile));

            if (foundProfile != null)
            {
                foundProfile.Status = profile.Status;
            }
        }

        private void InstallMetaTraderEa()
        {
            _regionManager.RequestNavigate("Main.ContentRegion", nameof(MetaTraderEaInstallerView));
        }

        private void SelectedProfiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            RaisePropertyChanged("SelectedProfiles");
        }

        /// <summary>
        /// Goes through RemoveProfiles, so the user is asked to confirm before the profile is
        /// removed from the repository and the list.
        /// </summary>
        private async void ProfilesService_ProfileRemovedEvent(IProfile profile)
        {
            await RemoveProfiles(profile);
        }

        private async void RemoveSelectedProfiles()
        {
            await RemoveProfiles(SelectedProfiles.ToArray());
        }

        /// <summary>
        /// Removal is allowed only while no running profile is selected.
        /// </summary>
        private bool CanRemoveSelectedProfile()
        {
            return !IsAnyRunningProfileSelected();
        }
        
        private async void StartProfileCommand_Execute(IProfile profile)
        {
            await StartProfiles(profile);
        }
        
        private async void StopProfileCommand_Execute(IProfile profile)
        {
            await StopProfiles(profile);
        }

        /// <summary>
        /// Reloads all profiles, which also refreshes their statuses and trims the selection.
        /// </summary>
        private async void AccountsService_AccountsUpdatedEvent(AccountsUpdatedEventArgs e)
        {
            await LoadProfiles();
        }

        private async void AccountsService_AccountsRemovedEvent(IEnumerable<AccountModel> e)
        {
            await LoadProfiles();
        }
    }
}
