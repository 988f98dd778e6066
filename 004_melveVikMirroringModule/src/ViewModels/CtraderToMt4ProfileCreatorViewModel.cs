/*
 * Backs the screen that builds or edits a profile copying trades from a master account to
 * MetaTrader 4 slaves, whose expert advisors connect on a TCP port. Loaded adopts a passed-in
 * profile or creates one, loads its slaves and symbols into the inherited collections, subscribes
 * to master selection and fills three child regions. IsProfileValid checks, in order, that a
 * master is set, that the port passes for 9000–9999, and that no other profile of this type uses
 * that port. The first failure shows a message and returns false. Unloaded removes the
 * subscription Loaded added.
 */
using System.Threading.Tasks;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.Utils;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Adapters;
using MahApps.Metro.Controls.Dialogs;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace melveVik.MirroringModule.ViewModels;

public class CtraderToMt4ProfileCreatorViewModel : ProfileCreatorViewModel
{
    private readonly IRegionManager _regionManager;
    private CtraderToMt4Profile _profile;

    public CtraderToMt4ProfileCreatorViewModel(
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
            // The as cast turns a profile of any other type into null instead of throwing.
            SetProperty(ref _profile, value as CtraderToMt4Profile);
        }
    }

    protected override void Loaded()
    {
        base.Loaded();

        EventAggregator.GetEvent<SingleAccountSelectionChangedEvent>().Subscribe(MasterAccountSelectionChangedEvent_Handler);

        // A passed-in profile means editing, so its slaves and symbols are loaded before
        // NavigateViews gives them to the child views.
        if (NavigationContext.Parameters["Profile"] is CtraderToMt4Profile profile)
        {
            Profile = profile;
            SlaveAccounts.AddRange(Profile.SlaveAccounts);
            Symbols.AddRange(Profile.Symbols);
        }
        else Profile = new CtraderToMt4Profile();

        // Runs last because the navigation parameters read the master, slaves and profile from
        // _profile.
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

        // The range given here must match the one the error message quotes. Because this check
        // comes after the master check, a missing master is always reported first.
        if (!TcpPortChecker.IsValid(_profile.Port, 9000, 9999))
        {
            await DialogCoordinator.ShowMessageAsync(this, "Error", $"The slave EA(s) host IP/Port (9000-9999) is invalid", MessageDialogStyle.Affirmative);

            return false;
        }

        // Get all mirroring profiles that uses the same port
        if ((await MirroringProfilesRepository.GetAll()).Where(profile => profile.Type == ProfileType.CtraderToMt4).Cast<CtraderToMt4Profile>().ToArray().Where(profile => profile.Port == _profile.Port && !profile.Name.Equals(_profile.Name, StringComparison.OrdinalIgnoreCase)).Any())
        {
            // Reached when a stored CtraderToMt4 profile with a different name, compared ignoring
            // case, has the same port. For example, editing "Alpha" on 9050 is not blocked by its
            // own stored copy "alpha", but a "Beta" on 9050 blocks it. Profiles of other types are
            // not compared.
            await DialogCoordinator.ShowMessageAsync(this, "Error", $"The port you chosen must be different from all other mirroring profile ports, there are some mirroring profiles that uses the same port, please change the port", MessageDialogStyle.Affirmative);

            return false;
        }

        return true;
    }

    private void MasterAccountSelectionChangedEvent_Handler(AccountModel account)
    {
        // Choosing the account that is already master returns early and leaves the master and
        // symbols as they are.
        if (_profile.RelationalMasterAccount?.AccountId == account.Id)
        {
            return;
        }

        _profile.MasterAccount = new CtraderToMt4MasterAccount
        {
            AccountId = account.Id,
            AccountNumber = account.Number,
            ProfileName = Profile.Name,
            Model = account
        };

        // Maps each symbol of the new master to a CtraderToMt4Symbol holding its name, id and
        // source model, then passes them to Symbols.Change.
        IEnumerable<CtraderToMt4Symbol> symbols = account.Symbols.Select(iSymbol => new CtraderToMt4Symbol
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
        _regionManager.RequestNavigate("MirroringModule.CtraderToMt4ProfileCreatorView.SingleAccountSelectionViewRegion",
            "SingleAccountSelectionView", singleAccountSelectionViewNavigationParameters);

        NavigationParameters symbolSelectionViewNavigationParameters = new()
        {
            { "Symbols", Symbols },
        };
        _regionManager.RequestNavigate("MirroringModule.CtraderToMt4ProfileCreatorView.SymbolSelectionViewRegion",
            "SymbolSelectionView", symbolSelectionViewNavigationParameters);

        // The MetaTrader slave view is told through SlaveAccountType which slave account class to
        // create for this profile.
        NavigationParameters slaveAccountSelectionViewNavigationParameters = new()
        {
            { "ProfileSlaveAccounts", _profile.RelationalSlaveAccounts },
            { "Profile", Profile },
            { "SlaveAccountType", typeof(CtraderToMt4SlaveAccount) },
        };
        _regionManager.RequestNavigate("MirroringModule.CtraderToMt4ProfileCreatorView.SlaveAccountSelectionViewRegion",
            "MetaTraderSlaveAccountSelectionView", slaveAccountSelectionViewNavigationParameters);
    }
}
