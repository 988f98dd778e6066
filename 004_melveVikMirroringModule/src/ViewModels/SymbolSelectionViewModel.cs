/*
 * Shows a filterable, selectable list of symbols passed in through navigation and keeps a local
 * copy of that list in step with its source. Loaded subscribes to the search event, reads the
 * "Symbols" navigation parameter, copies it into Symbols and attaches FilterSymbols to the
 * collection's default view. Unloaded undoes the subscription and clears that state. Search text
 * arriving from the event aggregator refreshes the view, so only names containing the text,
 * ignoring case, stay visible. Setting IsSelected applies the value to every symbol the filter
 * currently shows. A change in the source collection rebuilds Symbols and restores each symbol's
 * earlier selection by name.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using melveVik.MirroringModule.Collections;
using melveVik.MirroringModule.Events;
using melveVik.MirroringModule.Symbols;
using melveVik.SharedModule.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace melveVik.MirroringModule.ViewModels
{
    public class SymbolSelectionViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// The default view over Symbols, which carries the filter; it is null before Loaded and
        /// after Unloaded, and then selection and refresh do nothing.
        /// </summary>
        private ICollectionView? _symbolsCollectionView;
        private ObservableCollection<ISymbol>? _symbols;
        private ObservableCollectionWithChange<ISymbol>? _sourceSymbols;
        private bool _isSelected;
        private string? _searchText;

        public SymbolSelectionViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public ObservableCollection<ISymbol>? Symbols
        {
            get => _symbols;
            set => SetProperty(ref _symbols, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty's result is ignored, so every assignment reaches
            // ChangeAllSymbolsSelection, even when the value has not changed.
            set
            {
                SetProperty(ref _isSelected, value);
                ChangeAllSymbolsSelection(value);
            }
        }

        public string? SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                // Refresh runs FilterSymbols again over every item, so the list follows the new
                // text at once.
                _symbolsCollectionView?.Refresh();
            }
        }

        protected override void Loaded()
        {
            // With ThreadOption.UIThread the handler runs on the UI thread, which the WPF view
            // refresh in the SearchText setter needs.
            _eventAggregator.GetEvent<SymbolSearchEvent>().Subscribe(SearchEvent_Handler, ThreadOption.UIThread);

            // This is a precaution from unexpected situation
            IsSelected = false;

            if (NavigationContext.Parameters["Symbols"] != null)
            {
                var symbolsWithChange = NavigationContext.Parameters["Symbols"] as ObservableCollectionWithChange<ISymbol>;
                if (symbolsWithChange != null)
                {
                    // Symbols have changed from when this view has been created
                    // So, the view needs to track for changes
                    symbolsWithChange.OnChanged += Symbols_OnChanged;
                    _sourceSymbols = symbolsWithChange;

                    // Bindings use this local copy, and changes in the source reach it only
                    // through Symbols_OnChanged.
                    Symbols = new ObservableCollection<ISymbol>(symbolsWithChange);

                    // GetDefaultView returns the view that bindings to this collection share, so
                    // the Filter set next applies to the displayed list.
                    _symbolsCollectionView = CollectionViewSource.GetDefaultView(Symbols);
                    _symbolsCollectionView.Filter = FilterSymbols;
                    return;
                }
            }

            // This should never happen, but it's handled just in case
            throw new InvalidOperationException($"The symbols collections is not passed as a navigation parameter");
        }

        protected override void Unloaded()
        {
            _eventAggregator.GetEvent<SymbolSearchEvent>().Unsubscribe(SearchEvent_Handler);
            if (_sourceSymbols != null)
                _sourceSymbols.OnChanged -= Symbols_OnChanged;
            _sourceSymbols = null;
            Symbols = null;
            SearchText = null;
            _symbolsCollectionView = null;
        }

        private void ChangeAllSymbolsSelection(bool isSelected)
        {
            if (_symbolsCollectionView == null)
                return;

            // IsSelected internally is accessing the view
            // so, an exception is raised for altering the view
            // by enumerating it at the same time
            var symbols = _symbolsCollectionView.Cast<ISymbol>().ToArray();
            foreach (var symbol in symbols)
                symbol.IsSelected = isSelected;
        }

        /// <summary>
        /// The sender is taken as the new symbol sequence. Selection is carried over by name,
        /// ignoring case: if the old list had EURUSD selected and the new list holds "eurusd", the
        /// new item becomes selected. Symbols with no old match keep whatever IsSelected they
        /// already carry.
        /// </summary>
        private void Symbols_OnChanged(object sender)
        {
            ISymbol[] oldSymbols = Symbols!.ToArray();

            // This should be rareley executed
            Symbols!.Clear();
            // After Clear the view is empty, so the loop in ChangeAllSymbolsSelection touches
            // nothing. Only the select-all flag is reset.
            IsSelected = false; // Symbols have changed, so this needs to be updated

            Symbols!.AddRange(sender as IEnumerable<ISymbol>);

            // Update symbols with their old  selection
            foreach (var symbol in Symbols)
            {
                // Find if this symbol new symbol is existed already in old symbols
                // If existed then update the new symbol' isSelected to be the same as the old one
                var oldSymbol = oldSymbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(symbol.Name, StringComparison.OrdinalIgnoreCase));
                if (oldSymbol != null)
                    symbol.IsSelected = oldSymbol.IsSelected;
            }

            // When symbols have been changed while search term is already there,
            // this is a precaution to refresh the view
            if (!string.IsNullOrEmpty(SearchText))
                _symbolsCollectionView!.Refresh();
        }

        private void SearchEvent_Handler(string text)
        {
            SearchText = text;
        }

        /// <summary>
        /// Empty or whitespace search text shows every item, and items that are not ISymbol are
        /// always shown. Example: the text "usd" keeps "EURUSD" and "usdjpy" and hides "GBPJPY".
        /// </summary>
        private bool FilterSymbols(object obj)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            if (obj is not ISymbol symbol)
                return true;

            return symbol.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        }
    }
}
