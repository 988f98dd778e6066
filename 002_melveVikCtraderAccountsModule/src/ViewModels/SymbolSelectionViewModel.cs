/*
 * Lists one account's symbols as checkable rows and publishes the checked SymbolModel list
 * whenever the selection changes. The account comes from navigation or from an account-changed
 * event. Its symbols are kept twice: the full set in _symbolsSearchBackup, and the shown, possibly
 * filtered, set in Symbols. Search rebuilds Symbols from the backup, but publication reads the
 * backup, so checks on hidden rows still count. A header checkbox sets all shown rows at once, and
 * IsInMassSelection holds back per-row publication until that sweep ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Events.Args;
using melveVik.CtraderAccountsModule.Models;
using melveVik.Services.Data.Core;
using melveVik.SharedModule.Helpers;
using NetUtility;
using Prism.Commands;
using Prism.Events;

namespace melveVik.CtraderAccountsModule.ViewModels;

public class SymbolSelectionViewModel : ViewModelBase
{
    #region Fields
    private readonly IEventAggregator _eventAggregator;
    private readonly IEntityRepository<AccountModel> _accountsRepository;
    #endregion

    #region Constructor
    public SymbolSelectionViewModel(IEntityRepository<AccountModel> accountsRepository, IEventAggregator eventAggregator)
    {
        _accountsRepository = accountsRepository;

        _eventAggregator = eventAggregator;

        Symbols = new ObservableCollection<SymbolSelectionModel>();

        SelectionChangedCommand = new DelegateCommand(SelectionChanged_Handler, () => !IsInMassSelection)
			.ObservesProperty(() => IsInMassSelection);
		IsSelectedChangedCommand = new DelegateCommand(IsSelectedChanged_Handler);

		_eventAggregator.GetEvent<AccountsUpdatedEvent>().Subscribe(AccountsUpdatedEvent_Handler, ThreadOption.UIThread);
        _eventAggregator.GetEvent<SymbolSelectionAccountChangedEvent>().Subscribe(SymbolSelectionAccountChangedEvent_Handler, ThreadOption.UIThread);
        _eventAggregator.GetEvent<SymbolSelectionSearchEvent>().Subscribe(SymbolSelectionSearchEvent_Handler, ThreadOption.UIThread);
    }
    #endregion

    #region Properties
    public DelegateCommand IsSelectedChangedCommand { get; }
    public DelegateCommand SelectionChangedCommand { get; }
    #endregion

    #region Bindings
    #region Collections
    private ObservableCollection<SymbolSelectionModel> _symbols;
    public ObservableCollection<SymbolSelectionModel> Symbols
    {
        get => _symbols;
        set => SetProperty(ref _symbols, value);
    }
    #endregion
    #region Values
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private bool _isInMassSelection;
    public bool IsInMassSelection
    {
        get => _isInMassSelection;
        set => SetProperty(ref _isInMassSelection, value);
    }
    #endregion
    #endregion

    #region BaseMethods
    protected override void Loaded()
    {
        IsSelected = false;
        Symbols.Clear();

        // Symbols load only when the Account parameter is an AccountModel; otherwise the list
        // stays empty.
        if (NavigationContext.Parameters["Account"] != null)
        {
            var lAccount = NavigationContext.Parameters["Account"] as AccountModel;
            if (lAccount != null)
            {
                LoadSymbols(lAccount);
                SelectPassedSymbols();
            }
        }
    }
    #endregion
    #region Methods
    /// <summary>
    /// Replaced wholesale on every load, so it always holds the symbols of the account last passed
    /// to LoadSymbols.
    /// </summary>
    private readonly List<SymbolSelectionModel> _symbolsSearchBackup = new List<SymbolSelectionModel>();
    private void LoadSymbols(AccountModel account)
    {
        if (account == null)
        {
            throw new ArgumentNullException(nameof(account));
        }

        // Checks are carried from the previous rows onto new rows that compare equal with ==.
        // Loading also replaces any search filter with the full list.
        List<SymbolSelectionModel> lOldSymbols = Symbols.ToList();
        List<SymbolSelectionModel> lSymbols = account.Symbols.Select(iSymbol => 
            iSymbol.Converter<SymbolSelectionModel>()).ToList();

        Symbols.Clear();
        Symbols.AddRange(lSymbols);

        _symbolsSearchBackup.Clear();
        _symbolsSearchBackup.AddRange(lSymbols);

        if (lOldSymbols != null)
        {
            foreach (SymbolSelectionModel lOldSymbol in lOldSymbols)
            {
                SymbolSelectionModel lNewSymbol = Symbols.FirstOrDefault(iSymbol => iSymbol == lOldSymbol);

                if (lNewSymbol != null)
                {
                    lNewSymbol.IsSelected = lOldSymbol.IsSelected;
                }
            }
        }
    }
    private void SelectionChanged_Handler()
    {
        // Reads the backup rather than Symbols. Example: with a filter showing 2 of 10 symbols and
        // 3 checked overall, all 3 are published.
        List<SymbolModel> lSymbols = _symbolsSearchBackup.Where(iSymbol => iSymbol.IsSelected).Cast<SymbolModel>().ToList();
        _eventAggregator.GetEvent<SymbolSelectionChangedEvent>().Publish(lSymbols);
    }
    #endregion

    #region EventsHandlers
    private void AccountsUpdatedEvent_Handler(AccountsUpdatedEventArgs args)
    {
        if (!args.IsSuccessful)
        {
            return;
        }

        // Finds the authorized account whose Id equals the TradingAccountId of a shown symbol,
        // which is the account behind the current list. Failed updates cause no reload, and
        // neither does an empty Symbols, because nothing can match.
        AccountModel? lAccount = args.AuthorizedAccounts.FirstOrDefault(iAccount => Symbols.Any(iSymbol => iSymbol.TradingAccountId == iAccount.Id));

        if (lAccount != null)
        {
            LoadSymbols(lAccount);
        }
    }
    private void IsSelectedChanged_Handler()
    {
        // Only the shown rows are swept, so under a search filter select-all checks just the
        // visible matches.
        IsInMassSelection = true;

        foreach (SymbolSelectionModel symbol in Symbols)
        {
            symbol.IsSelected = IsSelected;
        }

		IsInMassSelection = false;
		SelectionChangedCommand.Execute();
    }
    private void SymbolSelectionAccountChangedEvent_Handler(AccountModel account)
    {
        // Clearing first leaves LoadSymbols nothing to carry over, so the previous account's
        // checks are dropped before the new selection is published.
        Symbols.Clear();
		IsSelected = false;
        LoadSymbols(account);
        SelectionChanged_Handler();
    }
    private void SelectPassedSymbols()
    {
        object selectedSymbolIds = NavigationContext.Parameters["SelectedSymbolIds"];
        if (selectedSymbolIds != null)
        {
            // Values that are not an IEnumerable<long> are ignored, and unknown ids are skipped.
            // Nothing is published here.
            IEnumerable<long>? selectedSymbolIdsList = selectedSymbolIds as IEnumerable<long>;
            if (selectedSymbolIdsList != null)
            {
                foreach (long symbolId in selectedSymbolIdsList)
                {
                    SymbolSelectionModel? symbol = Symbols.FirstOrDefault(iSymbol => iSymbol.Id == symbolId);
                    if (symbol != null)
                    {
                        symbol.IsSelected = true;
                    }
                }
            }
        }
    }
    private void SymbolSelectionSearchEvent_Handler(string text)
    {
        // The header checkbox is reset because the shown set changes.
        Symbols.Clear();
        IsSelected = false;

        var lSymbols = _symbolsSearchBackup.ToList();

        if (string.IsNullOrEmpty(text))
        {
            Symbols.AddRange(lSymbols);
            return;
        }

        var comparison = StringComparison.OrdinalIgnoreCase;

        // Matches a case-insensitive substring in Name, Description or Code. Example: the text
        // "usd" keeps a symbol named "EURUSD".
        var lFilteredSymbols = lSymbols.Where(iSymbol =>
            iSymbol.Name.IndexOf(text, comparison) >= 0 ||
            iSymbol.Description.IndexOf(text, comparison) >= 0 ||
            iSymbol.Code.IndexOf(text, comparison) >= 0)
            .ToList();

        Symbols.AddRange(lFilteredSymbols);
    }
    #endregion
}
