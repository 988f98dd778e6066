/*
 * Backs the screen that builds or edits a profile copying trades from a master account to
 * MetaTrader 5 slaves, whose expert advisors connect on a TCP port. Loaded takes the profile from
 * the navigation parameters or creates a new one, loads its slaves and symbols, subscribes to
 * master selection and fills three child regions. Before saving, IsProfileValid requires a master,
 * a port passing for 11000–11999, and a port no other profile of this type uses. It stops at the
 * first failure with a message. Unloaded removes the subscription Loaded made.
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

public class CtraderToMt5ProfileCreatorViewModel : ProfileCreatorViewModel
{
    private readonly IRegionManager _regionManager;
    private CtraderToMt5Profile _profile;

    public CtraderToMt5ProfileCreatorViewModel(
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
            // A value that is not a CtraderToMt5Profile is stored as null, since the as cast does
            // not throw.
            SetProperty(ref _profile, value as CtraderToMt5Profile);
        }
    }

    protected override void Loaded()
    {
        base.Loaded();

        EventAggregator.GetEvent<SingleAccountSelectionChangedEvent>().Subscribe(MasterAccountSelectionChangedEvent_Handler);

        // An existing profile arrives as a parameter when editing, and its slaves and symbols fill
        // the shared collections first.
        if (NavigationContext.Parameters["Profile"] is CtraderToMt5Profile profile)
        {
            Profile = profile;
            SlaveAccounts.AddRange(Profile.SlaveAccounts);
            Symbols.AddRange(Profile.Symbols);
        }
        else Profile = new CtraderToMt5Profile();

        // Called after Profile is assigned, because every set of parameters is read from _profile.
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

        // Port bounds are inclusive of the numbers the message shows. Because this check runs
        // after the master check, the master error takes priority.
        if (!TcpPortChecker.IsValid(_profile.Port, 11000, 11999))
        {
            await DialogCoordinator.ShowMessageAsync(this, "Error", $"The slave EA(s) host IP/Port (11000-11999) is invalid", MessageDialogStyle.Affirmative);

            return false;
        }

        // Get all mirroring profiles that uses the same port
        if ((await MirroringProfilesRepository.GetAll()).Where(profile => profile.Type == ProfileType.CtraderToMt5).Cast<CtraderToMt5Profile>().ToArray().Where(profile => profile.Port == _profile.Port && !profile.Name.Equals(_profile.Name, StringComparison.OrdinalIgnoreCase)).Any())
        {
            // Shown when another stored CtraderToMt5 profile uses this port. The profile being
            // edited is skipped by matching names without regard to case, so re-saving "Gamma" on
            // 11050 passes while a separate "Delta" on 11050 fails. Only this profile type is
            // searched.
            await DialogCoordinator.ShowMessageAsync(this, "Error", $"The port you chosen must be different from all other mirroring profile ports, there are some mirroring profiles that uses the same port, please change the port", MessageDialogStyle.Affirmative);

            return false;
        }

        return true;
    }

    private void MasterAccountSelectionChangedEvent_Handler(AccountModel account)
    {
        // An unchanged master selection returns here, so symbols already configured for that
        // master survive.
        if (_profile.RelationalMasterAccount?.AccountId == account.Id)
        {
            return;
        }

        _profile.MasterAccount = new CtraderToMt5MasterAccount
        {
            AccountId = account.Id,
            AccountNumber = account.Number,
            ProfileName = Profile.Name,
            Model = account
        };

        // Creates a CtraderToMt5Symbol for every symbol of the selected account, keeping its name,
        // id and model, then passes the set to Symbols.Change.
        IEnumerable<CtraderToMt5Symbol> symbols = account.Symbols.Select(iSymbol => new CtraderToMt5Symbol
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
        _regionManager.RequestNavigate("MirroringModule.CtraderToMt5ProfileCreatorView.SingleAccountSelectionViewRegion",
            "SingleAccountSelectionView", singleAccountSelectionViewNavigationParameters);

        NavigationParameters symbolSelectionViewNavigationParameters = new()
        {
            { "Symbols", Symbols },
        };
        _regionManager.RequestNavigate("MirroringModule.CtraderToMt5ProfileCreatorView.SymbolSelectionViewRegion",
            "SymbolSelectionView", symbolSelectionViewNavigationParameters);

        // SlaveAccountType tells the shared MetaTrader slave view to work with
        // CtraderToMt5SlaveAccount.
        NavigationParameters slaveAccountSelectionViewNavigationParameters = new()
        {
            { "ProfileSlaveAccounts", _profile.RelationalSlaveAccounts },
            { "Profile", Profile },
            { "SlaveAccountType", typeof(CtraderToMt5SlaveAccount) },
        };
        _regionManager.RequestNavigate("MirroringModule.CtraderToMt5ProfileCreatorView.SlaveAccountSelectionViewRegion",
            "MetaTraderSlaveAccountSelectionView", slaveAccountSelectionViewNavigationParameters);
    }
}
