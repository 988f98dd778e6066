/*
 * Backs a screen that creates or edits a mirroring profile, with derived classes supplying the
 * Profile instance and any extra checks through IsProfileValid. Loaded subscribes to slave account
 * selection changes, creates fresh Symbols and SlaveAccounts collections and switches to edit mode
 * when navigation passed a profile; Unloaded undoes all of this. Save runs its checks in a fixed
 * order and stops at the first failure with a dialog. Only when every check passes does it drop
 * the old record if editing, copy Symbols and SlaveAccounts into Profile, store it and navigate
 * back. The search commands only publish events for other views to handle.
 */
using Prism.Commands;
using Prism.Events;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MahApps.Metro.Controls.Dialogs;
using System.Threading.Tasks;
using System.Windows;
using melveVik.MirroringModule.Collections;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Utils;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using melveVik.Services.Data.Core;

namespace melveVik.MirroringModule.ViewModels
{
	public abstract class ProfileCreatorViewModel : ViewModelBase
	{
		/// <summary>
		/// True only when navigation supplied a profile; it makes Save skip the uniqueness check
		/// and replace the stored record instead.
		/// </summary>
		private bool _isModifying;
        /// <summary>
        /// Name the profile had when loaded, used to warn on rename and to find the stored record
        /// to remove.
        /// </summary>
        private string _modifyingProfileName;

		public abstract IProfile Profile { get; set; }

		protected ProfileCreatorViewModel(IEntityRepository<IProfile> mirroringProfilesRepository, IEventAggregator eventAggregator,
			CustomDialogCoordinator dialogCoordinator)
		{
			this.MirroringProfilesRepository = mirroringProfilesRepository;
			this.EventAggregator = eventAggregator;
			this.DialogCoordinator = dialogCoordinator;

			this.SaveCommand = new DelegateCommand(Save);
			this.CancelCommand = new DelegateCommand(Cancel);
			this.SearchSlaveAccountCommand = new DelegateCommand<string>(SearchSlaveAccount);
			this.SearchSymbolCommand = new DelegateCommand<string>(SearchSymbol);
			this.CreateSymbolMappingSampleFileCommand = new DelegateCommand(CreateSymbolMappingSampleFile);
		}

		protected IEventAggregator EventAggregator { get; }
		protected IEntityRepository<IProfile> MirroringProfilesRepository { get; }
		protected CustomDialogCoordinator DialogCoordinator { get; }
		protected ObservableCollectionWithChange<ISymbol> Symbols { get; set; }
		protected List<ISlaveAccount> SlaveAccounts { get; set; }

		public DelegateCommand SaveCommand { get; }
		public DelegateCommand CancelCommand { get; }
		public DelegateCommand<string> SearchSlaveAccountCommand { get; }
		public DelegateCommand<string> SearchSymbolCommand { get; }
		public DelegateCommand CreateSymbolMappingSampleFileCommand { get; }

		/// <summary>
		/// The collections are created here on every load, so Save and the selection handler work
		/// only between Loaded and Unloaded.
		/// </summary>
		protected override void Loaded()
		{
			EventAggregator.GetEvent<SlaveAccountSelectionChangedEvent>().Subscribe(SlaveAccountSelectionChangedEvent_Handler);
			this.SlaveAccounts = new List<ISlaveAccount>();
			this.Symbols = new ObservableCollectionWithChange<ISymbol>();

            // The "as" cast yields null when the parameter is absent or not an IProfile, which
            // leaves the screen in create mode.
            IProfile profile = this.NavigationContext.Parameters["Profile"] as IProfile;
            if (profile != null)
            {
                _modifyingProfileName = profile.Name;
                _isModifying = true;
            }
		}

		protected override void Unloaded()
		{
			base.Unloaded();

			// Unsubscribing before SlaveAccounts is set to null keeps a late selection event from
			// hitting a null list in the handler.
			EventAggregator.GetEvent<SlaveAccountSelectionChangedEvent>().Unsubscribe(SlaveAccountSelectionChangedEvent_Handler);
			this.SlaveAccounts = null;
			this.Symbols = null;
			this.Profile = null;
            _isModifying = false;
		}

		/// <summary>
		/// The default always succeeds; a false result stops Save with no message, so an override
		/// has to show its own.
		/// </summary>
		protected virtual Task<bool> IsProfileValid()
		{
            return Task.Run(() =>
            {
                return true;
            });
		}

		/// <summary>
		/// Refills the existing list rather than replacing it, so the list instance created in
		/// Loaded is kept.
		/// </summary>
		private void SlaveAccountSelectionChangedEvent_Handler(IEnumerable<ISlaveAccount> accounts)
		{
			this.SlaveAccounts.Clear();
			this.SlaveAccounts.AddRange(accounts);
		}

		/// <summary>
		/// Nothing is stored until every check passes; each failing check shows one dialog and
		/// returns.
		/// </summary>
		private async void Save()
		{
            if (this.Profile.Status == ProfileStatus.Running)
            {
                await DialogCoordinator.ShowMessageAsync(this, "Error", "You can't make any change on a mirroring profile that is running", MessageDialogStyle.Affirmative);
                return;
            }

            // Only null or empty is rejected here, so a name made only of spaces passes this
            // check.
            if (string.IsNullOrEmpty(this.Profile.Name))
			{
				await DialogCoordinator.ShowMessageAsync(this, "Error", "Please provide a name for the profile (max length: 20)", MessageDialogStyle.Affirmative);
				return;
			}

            // The comparison is case-sensitive, so renaming "Alpha" to "alpha" still prompts; only
            // an explicit Affirmative answer lets the save go on.
            if (_isModifying && this._modifyingProfileName != this.Profile.Name)
            {
                var result = await DialogCoordinator.ShowMessageAsync(this, "Warning", "Changing profile name causes the profile to not recognize and track its current open positions/orders on slave accounts, if the profile has no open positions/orders on slave accounts then there will be no issue, are you sure you want to continue?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings() { AffirmativeButtonText = "I'm sure, continue", NegativeButtonText = "Cancel" });
                if (result != MessageDialogResult.Affirmative)
                    return;
            }

            // A 20-character name passes and a 21-character one is rejected; this runs after the
            // rename prompt, so a confirmed rename can still fail here.
            if (this.Profile.Name.Length > 20)
			{
				await DialogCoordinator.ShowMessageAsync(this, "Error", "The provided name for the profile exceeds the maximum length 20", MessageDialogStyle.Affirmative);
				return;
			}

			// Uniqueness is checked only for new profiles; the lookup ignores case, so "Gold"
			// clashes with "GOLD" of the same type.
			if (!_isModifying)
			{
				IProfile existingProfile = await GetProfileByName(this.Profile.Name, this.Profile.Type);
				if (existingProfile != null)
				{
					await DialogCoordinator.ShowMessageAsync(this, "Error", "Please provide a unique name for the profile, another profile with the same name and type already exist", MessageDialogStyle.Affirmative);
					return;
				}
			}

			// At least one symbol must be selected, otherwise the profile would copy nothing.
			if (!this.Symbols.Any(iSymbol => iSymbol.IsSelected == true))
			{
				await DialogCoordinator.ShowMessageAsync(this, "Error", "Please select some of the master account symbols to copy, you haven't selected any", MessageDialogStyle.Affirmative);
				return;
			}

			// A slave account using manual mapping must have a non-empty mapping file path.
			if (this.SlaveAccounts.Any(iSlave => iSlave.SymbolMappingType == SymbolMappingType.Manual && string.IsNullOrEmpty(iSlave.SymbolMappingFilePath)))
			{
				await DialogCoordinator.ShowMessageAsync(this, "Error", "Some slave account(s) with manual symbol mapping has invalid symbol mapping file", MessageDialogStyle.Affirmative);
				return;
			}

			bool isProfileValid = await IsProfileValid();
			if (!isProfileValid)
			{
				return;
			}

            // The old record is found by its original name and current type and removed before the
            // edited profile is stored; if no match is found nothing is removed.
            if (_isModifying)
            {
                IProfile existingProfile = await GetProfileByName(this._modifyingProfileName, this.Profile.Type);
                if (existingProfile != null)
                    await this.MirroringProfilesRepository.Remove(existingProfile);
            }

			// All symbols are copied, not only selected ones, so each keeps its IsSelected flag
			// inside the stored profile.
			this.Profile.Symbols.Clear();
			this.Profile.Symbols.AddRange(this.Symbols);

			this.Profile.SlaveAccounts.Clear();
			this.Profile.SlaveAccounts.AddRange(this.SlaveAccounts);

			await this.MirroringProfilesRepository.AddOrUpdate(this.Profile);

			// Navigation back happens only after the repository call has completed.
			this.NavigationContext.NavigationService.Journal.GoBack();
		}

		private void Cancel()
		{
			this.NavigationContext.NavigationService.Journal.GoBack();
		}

		private void SearchSlaveAccount(string text)
		{
			this.EventAggregator.GetEvent<SlaveAccountSearchEvent>().Publish(text);
		}

		private void SearchSymbol(string text)
		{
			this.EventAggregator.GetEvent<SymbolSearchEvent>().Publish(text);
		}

		/// <summary>
		/// Throws when called before Loaded has run or after Unloaded has reset Symbols and
		/// Profile.
		/// </summary>
		private async void CreateSymbolMappingSampleFile()
		{
            if (this.Profile == null)
                throw new InvalidOperationException("Profile isn't initilized yet");

            if (this.Symbols == null)
                throw new InvalidOperationException("Symbols collection isn't initilized yet");

            // Only selected symbols are written, sorted by name so the file rows appear
            // alphabetically.
            ISymbol[] symbols = this.Symbols.Where(iSymbol => iSymbol.IsSelected == true).OrderBy(iSymbol => iSymbol.Name).ToArray();
			if (!symbols.Any())
			{
				await DialogCoordinator.ShowMessageAsync(this, "Error", "Please select some of the master account symbols to copy", MessageDialogStyle.Affirmative);
				return;
			}

			// Defaults to a file on the desktop, and the dialog asks before overwriting an
			// existing file.
			SaveFileDialog saveFileDialog = new SaveFileDialog()
			{
				DefaultExt = ".csv",
				Filter = "Comma Separated Values (.csv)|*.csv",
				CheckPathExists = true,
				OverwritePrompt = true,
				ValidateNames = true,
				Title = "Symbol Mapping Sampel File",
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Symbol Mapping Sample.csv")
			};


			bool? result = saveFileDialog.ShowDialog();
			if (result == true)
			{
				string filename = saveFileDialog.FileName;

                List<ISymbolMapping> symbolMappings = new List<ISymbolMapping>();
                foreach (ISymbol iSymbol in symbols)
                {
                    ISymbolMapping symbolMapping = null;
                    // Each row maps a symbol to the same name, giving a template to edit; types
                    // with a cTrader slave get cTrader mappings, types with a MetaTrader slave get
                    // MetaTrader mappings, and any other type throws before a file is written.
                    switch (this.Profile.Type)
                    {
                        case ProfileType.CtraderToCtrader:
                        case ProfileType.Mt4ToCtrader:
                        case ProfileType.Mt5ToCtrader:
                            symbolMapping = new CtraderSymbolMapping()
                            {
                                MasterAccountSymbolName = iSymbol.Name,
                                SlaveAccountSymbolName = iSymbol.Name
                            };
                            break;
                        case ProfileType.CtraderToMt4:
                        case ProfileType.CtraderToMt5:
                            symbolMapping = new MetaTraderSymbolMapping()
                            {
                                MasterAccountSymbolName = iSymbol.Name,
                                SlaveAccountSymbolName = iSymbol.Name
                            };

                            break;
                        default:
                            throw new InvalidOperationException("Not supported profile type");
                    }

                    symbolMappings.Add(symbolMapping);
                }

                // The generic type chosen here uses the same profile type grouping as the switch,
                // so it matches the mapping class built for each row.
                if (this.Profile.Type == ProfileType.CtraderToCtrader || this.Profile.Type == ProfileType.Mt4ToCtrader || this.Profile.Type == ProfileType.Mt5ToCtrader)
                    SymbolMappingsReaderWriter.WriteSymbolMappings<CtraderSymbolMapping>(filename, symbolMappings);
                else if (this.Profile.Type == ProfileType.CtraderToMt4 || this.Profile.Type == ProfileType.CtraderToMt5)
                    SymbolMappingsReaderWriter.WriteSymbolMappings<MetaTraderSymbolMapping>(filename, symbolMappings);

                await DialogCoordinator.ShowMessageAsync(this, "File Created", "The sample file has been created, you can modify it based on a slave account symbols and use it as symbol mapping source for one or more of your slave account(s)", MessageDialogStyle.Affirmative);
			}
		}

        /// <summary>
        /// Loads every profile and returns the first with the same type whose name matches ignoring
        /// case, or null when there is none; a profile with the same name but a different type is
        /// not a match.
        /// </summary>
        private async Task<IProfile> GetProfileByName(string profileName, ProfileType type)
		{
			IEnumerable<IProfile> profiles = await this.MirroringProfilesRepository.GetAll();
			return profiles.FirstOrDefault(profile => profile.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase) && profile.Type == type);
		}
	}
}
