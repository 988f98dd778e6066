/*
 * Backs the screen that builds or edits a profile copying trades between two accounts of the same
 * platform. Loaded adopts the profile passed in the navigation parameters or starts a new one. It
 * copies that profile's slave accounts and symbols into the inherited collections, subscribes to
 * master selection and then fills three child regions. Choosing a master replaces the profile's
 * master account and its symbol list. IsProfileValid only requires a master, and Unloaded drops
 * the subscription Loaded made, so the two must stay paired.
 */
using System.Threading.Tasks;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.Symbols;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Adapters;
using MahApps.Metro.Controls.Dialogs;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace melveVik.MirroringModule.ViewModels;

public class CtraderToCtraderProfileCreatorViewModel : ProfileCreatorViewModel
{
    private readonly IRegionManager _regionManager;
    private CtraderToCtraderProfile _profile;

    public CtraderToCtraderProfileCreatorViewModel(
        IEntityRepository<IProfile> mirroringProfilesRepository,
        IEventAggregator eventAggregator,
        CustomDialogCoordinator dialogCoordinator,
        IRegionManager regionManager) : base(mirroringProfilesRepository, eventAggregator, dialogCoordinator)
    {
        _regionManager = regionManager;
    }

    public override IProfile Profile
    {
        get
        {
            return _profile;
        }
        set
        {
            // Because of the cast with as, a profile of any other type is stored as null rather
            // than throwing.
            SetProperty(ref _profile, value as CtraderToCtraderProfile);
        }
    }

    protected override void Loaded()
    {
        base.Loaded();

        EventAggregator.GetEvent<SingleAccountSelectionChangedEvent>().Subscribe(MasterAccountSelectionChangedEvent_Handler);

        // A profile in the parameters means an existing one is being edited, and its slaves and
        // symbols are loaded before the child views receive them.
        if (NavigationContext.Parameters["Profile"] is CtraderToCtraderProfile profile)
        {
            Profile = profile;
            SlaveAccounts.AddRange(Profile.SlaveAccounts);
            Symbols.AddRange(Profile.Symbols);
        }
        else Profile = new CtraderToCtraderProfile();

        // Must run after Profile is set, since the parameters read the master and slave accounts
        // from _profile.
        NavigateViews();
    }

    protected override void Unloaded()
    {
        base.Unloaded();

        EventAggregator.GetEvent<SingleAccountSelectionChangedEvent>().Unsubscribe(MasterAccountSelectionChangedEvent_Handler);
    }

    protected override async Task<bool> IsProfileValid()
    {
        if (Profile.MasterAccount == null)
        {
            await DialogCoordinator.ShowMessageAsync(this, "Error", "Please select a master account for the profile", MessageDialogStyle.Affirmative);

            return false;
        }

        return true;
    }

    private void MasterAccountSelectionChangedEvent_Handler(AccountModel account)
    {
        // Re-selecting the current master returns early, so the existing master and its symbol
        // list, with any edits, are kept.
        if (_profile.RelationalMasterAccount?.AccountId == account.Id)
        {
            return;
        }

        _profile.MasterAccount = new CtraderToCtraderMasterAccount
        {
            AccountId = account.Id,
            AccountNumber = account.Number,
            ProfileName = Profile.Name,
            Model = account
        };

        // Builds one symbol per symbol of the chosen account, copying name and id and keeping the
        // source as Model, then hands them to Symbols.Change.
        IEnumerable<CtraderToCtraderSymbol> symbols = account.Symbols.Select(iSymbol => new CtraderToCtraderSymbol
        {
            Model = iSymbol,
            Name = iSymbol.Name,
            SymbolId = iSymbol.Id
        });
        Symbols.Change(symbols);
    }

    private void NavigateViews()
    {
        NavigationParameters singleAccountSelectionViewNavigationParameters = new()
        {
            { "SelectedAccountId", _profile.RelationalMasterAccount?.AccountId }
        };
        _regionManager.RequestNavigate("MirroringModule.CtraderToCtraderProfileCreatorView.SingleAccountSelectionViewRegion",
            "SingleAccountSelectionView", singleAccountSelectionViewNavigationParameters);

        // The same Symbols object is passed, so later changes made by the selection handler act on
        // the collection the symbol view holds.
        NavigationParameters symbolSelectionViewNavigationParameters = new()
        {
            { "Symbols", Symbols },
        };
        _regionManager.RequestNavigate("MirroringModule.CtraderToCtraderProfileCreatorView.SymbolSelectionViewRegion",
            "SymbolSelectionView", symbolSelectionViewNavigationParameters);

        NavigationParameters slaveAccountSelectionViewNavigationParameters = new()
        {
            { "ProfileMasterAccountId", _profile.RelationalMasterAccount?.AccountId },
            { "ProfileSlaveAccounts", _profile.RelationalSlaveAccounts },
            { "Profile", Profile },
        };
        _regionManager.RequestNavigate("MirroringModule.CtraderToCtraderProfileCreatorView.SlaveAccountSelectionViewRegion",
            "CtraderSlaveAccountSelectionView", slaveAccountSelectionViewNavigationParameters);
    }
}
