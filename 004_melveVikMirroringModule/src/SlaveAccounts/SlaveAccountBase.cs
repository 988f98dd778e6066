/*
 * Holds a follower account's copy settings and turns a lead trade into a follower decision: which
 * symbol, which side and how many lots. The Copy… flags and the OrderTypes and TradeSides
 * collections mirror each other both ways. A flag setter edits its collection with the change
 * handler switched off, and a direct collection edit rebuilds every flag from the collection.
 * Volume comes from the account's or a manual mapping's volume type and amount. It is then clamped
 * by mapping limits and symbol limits and rounded to the symbol's volume step.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using melveVik.CtraderAccountsModule.Enums;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.Symbols;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.SharedModule.Helpers;
using Prism.Mvvm;

#nullable disable

namespace melveVik.MirroringModule.SlaveAccounts
{
    public abstract class SlaveAccountBase : BindableBase, ISlaveAccount
    {
        private SymbolMappingType _symbolMappingType;
        private string _symbolMappingFilePath;
        private bool _reverseTrading;
        private bool _copyMarketOrders;
        private bool _copyLimitOrders;
        private bool _copyStopOrders;
        private bool _copyStopLimitOrders;
        /// <summary>
        /// While set, the collection handler skips its rebuild, so a setter's own Add or Remove
        /// does not write back into the flags mid-update.
        /// </summary>
        private bool _disableOrderTypesCollectionChanged;
        private bool _syncClosedOrders;
        private bool _syncOpenOrders;
        private bool _disableTradeSidesCollectionChanged;
        private bool _copyBuy;
        private bool _copySell;
        private bool _ignoreNewTrades;
        private VolumeType _volumeType;
        private decimal _minEquity;

        protected SlaveAccountBase()
        {
            // The collections are created and subscribed before the flags are set, because the
            // setters add to them. The result is Market as the only order type, with both sides
            // enabled.
            OrderTypes = new ObservableCollection<OrderType>();
            OrderTypes.CollectionChanged += OrderTypes_CollectionChanged;

            CopyMarketOrders = true;

            TradeSides = new ObservableCollection<SlaveAccountTradeSide>();
            TradeSides.CollectionChanged += TradeSides_CollectionChanged;

            CopyBuy = true;
            CopySell = true;
        }

        ~SlaveAccountBase()
        {
            OrderTypes.CollectionChanged -= OrderTypes_CollectionChanged;
            TradeSides.CollectionChanged -= TradeSides_CollectionChanged;
        }

        public long DatabaseId { get; set; }

        public VolumeType VolumeType
        {
            get => _volumeType;
            set => SetProperty(ref _volumeType, value);
        }

        /// <summary>
        /// A default of 1 makes Multiplier mode copy the lead's volume unchanged.
        /// </summary>
        private decimal _volumeAmount = 1;
        public decimal VolumeAmount
        {
            get => _volumeAmount;
            set => SetProperty(ref _volumeAmount, value);
        }

        public SymbolMappingType SymbolMappingType
        {
            get => _symbolMappingType;
            set => SetProperty(ref _symbolMappingType, value);
        }

        public string SymbolMappingFilePath
        {
            get => _symbolMappingFilePath;
            set => SetProperty(ref _symbolMappingFilePath, value);
        }

        public ISymbol[] Symbols { get; set; }

        public decimal Balance { get; set; }

        public decimal Equity { get; set; }

        public ObservableCollection<SlaveAccountTradeSide> TradeSides { get; set; }

        public abstract string ProfileName { get; set; }

        public System.Collections.Generic.IEnumerable<ISymbolMapping> SymbolMappings { get; set; }

        public decimal MinEquity
        {
            get => _minEquity;
            set => SetProperty(ref _minEquity, value);
        }

        public bool IsMinEquityReached { get; set; }

        public bool CopyMarketOrders
        {
            get => _copyMarketOrders;
            set
            {
                SetProperty(ref _copyMarketOrders, value);
                // Each Copy… setter keeps OrderTypes holding the type exactly once when true and
                // not at all when false, so repeated sets do not add duplicates.
                AddOrRemoveOrderType(OrderType.Market, value);
            }
        }

        public bool CopyLimitOrders
        {
            get => _copyLimitOrders;
            set
            {
                SetProperty(ref _copyLimitOrders, value);
                AddOrRemoveOrderType(OrderType.Limit, value);
            }
        }

        public bool CopyStopOrders
        {
            get => _copyStopOrders;
            set
            {
                SetProperty(ref _copyStopOrders, value);
                AddOrRemoveOrderType(OrderType.Stop, value);
            }
        }

        public bool CopyStopLimitOrders
        {
            get => _copyStopLimitOrders;
            set
            {
                SetProperty(ref _copyStopLimitOrders, value);
                AddOrRemoveOrderType(OrderType.StopLimit, value);
            }
        }

        public bool ReverseTrading
        {
            get => _reverseTrading;
            set => SetProperty(ref _reverseTrading, value);
        }

        public bool SyncOpenOrders
        {
            get => _syncOpenOrders;
            set => SetProperty(ref _syncOpenOrders, value);
        }

        public bool SyncClosedOrders
        {
            get => _syncClosedOrders;
            set => SetProperty(ref _syncClosedOrders, value);
        }

        public bool CopyBuy
        {
            get => _copyBuy;
            set
            {
                SetProperty(ref _copyBuy, value);
                AddOrRemoveTradeSides(SlaveAccountTradeSide.Buy, value);
            }
        }

        public bool CopySell
        {
            get => _copySell;
            set
            {
                SetProperty(ref _copySell, value);
                AddOrRemoveTradeSides(SlaveAccountTradeSide.Sell, value);
            }
        }

        public bool IgnoreNewTrades
        {
            get => _ignoreNewTrades;
            set => SetProperty(ref _ignoreNewTrades, value);
        }

        public ObservableCollection<OrderType> OrderTypes { get; }

        private void OrderTypes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove trigger a rebuild. Clear raises Reset, which is skipped, so the
            // flags then keep their previous values.
            if (_disableOrderTypesCollectionChanged || e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Remove)
            {
                return;
            }

            // All four flags are reset and then rebuilt from the collection contents. The fields
            // are written directly so the setters do not modify the collection again.
            _copyMarketOrders = false;
            _copyLimitOrders = false;
            _copyStopOrders = false;
            _copyStopLimitOrders = false;
            foreach (var item in OrderTypes)
            {
                switch (item)
                {
                    case OrderType.Market:
                        _copyMarketOrders = true;
                        break;
                    case OrderType.Limit:
                        _copyLimitOrders = true;
                        break;
                    case OrderType.Stop:
                        _copyStopOrders = true;
                        break;
                    case OrderType.StopLimit:
                        _copyStopLimitOrders = true;
                        break;
                }
            }
        }

        private void TradeSides_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_disableTradeSidesCollectionChanged || e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Remove)
            {
                return;
            }

            // Same rebuild as for order types, over Buy and Sell.
            _copyBuy = false;
            _copySell = false;
            foreach (var item in TradeSides)
            {
                switch (item)
                {
                    case SlaveAccountTradeSide.Buy:
                        _copyBuy = true;
                        break;
                    case SlaveAccountTradeSide.Sell:
                        _copySell = true;
                        break;
                }
            }
        }

        private void AddOrRemoveOrderType(OrderType orderType, bool value)
        {
            _disableOrderTypesCollectionChanged = true;
            if (value && !OrderTypes.Contains(orderType))
            {
                OrderTypes.Add(orderType);
            }
            else if (!value && OrderTypes.Contains(orderType))
            {
                OrderTypes.Remove(orderType);
            }

            _disableOrderTypesCollectionChanged = false;

            // OrderTypes itself is a get-only property whose instance never changes; this
            // notification prompts bindings on it to refresh.
            RaisePropertyChanged(nameof(OrderTypes));
        }

        private void AddOrRemoveTradeSides(SlaveAccountTradeSide tradeSide, bool value)
        {
            _disableTradeSidesCollectionChanged = true;
            if (value && !TradeSides.Contains(tradeSide))
            {
                TradeSides.Add(tradeSide);
            }
            else if (!value && TradeSides.Contains(tradeSide))
            {
                TradeSides.Remove(tradeSide);
            }

            _disableTradeSidesCollectionChanged = false;
            RaisePropertyChanged(nameof(TradeSides));
        }

        /// <summary>
        /// With ReverseTrading, a lead Buy is checked against CopySell and a Sell against CopyBuy,
        /// the side the copy trades; otherwise each side is checked against its own switch.
        /// </summary>
        public bool IsOrderTradeSideValid(ProtoOATradeSide tradeSide)
        {
            if (ReverseTrading)
            {
                switch (tradeSide)
                {
                    case ProtoOATradeSide.Buy when CopySell:
                    case ProtoOATradeSide.Sell when CopyBuy:
                        return true;
                    default:
                        return false;
                }
            }

            switch (tradeSide)
            {
                case ProtoOATradeSide.Buy when CopyBuy:
                case ProtoOATradeSide.Sell when CopySell:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Matching is case-insensitive and the first matching entry wins when names repeat. It
        /// returns null when nothing matches.
        /// </summary>
        public ISymbolMapping GetSymbolMapping(string masterAccountSymbolName)
        {
            return SymbolMappings.FirstOrDefault(iSymbolMapping => iSymbolMapping.MasterAccountSymbolName.Equals(masterAccountSymbolName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Manual mode translates the lead symbol name through the mapping; otherwise the same name
        /// is looked up. The result is null when no symbol of that name exists or it is not a
        /// TSymbol.
        /// </summary>
        public TSymbol GetSlaveSymbol<TSymbol>(string masterAccountSymbolName)
            where TSymbol : class, ISymbol
        {
            string slaveSymbolName;
            if (SymbolMappingType == SymbolMappingType.Manual)
            {
                var symbolMapping = GetSymbolMapping(masterAccountSymbolName);
                if (symbolMapping is null)
                {
                    // A missing mapping in manual mode is reported as an exception here, while
                    // GetVolumeInLots returns null for the same case.
                    throw new NullReferenceException("Couldn't find the slave symbol for master " + masterAccountSymbolName + " symbol name in symbol mapping file");
                }

                slaveSymbolName = symbolMapping.SlaveAccountSymbolName;
            }
            else
            {
                slaveSymbolName = masterAccountSymbolName;
            }

            return Symbols.FirstOrDefault(iSymbol => iSymbol.Name.Equals(slaveSymbolName, StringComparison.OrdinalIgnoreCase)) as TSymbol;
        }

        /// <summary>
        /// Chooses the sizing parameters and delegates. Outside manual mode the mapping limits are
        /// zero, meaning no limit. In manual mode with no mapping, the result is null.
        /// </summary>
        public decimal? GetVolumeInLots(decimal masterVolumeInLots, decimal masterAccountSize, string masterSymbolName, decimal symbolMaxVolumeInLots, decimal symbolMinVolumeInLots, decimal symbolVolumeStepInLots)
        {
            var maxVolumeInLots = 0m;
            var minVolumeInLots = 0m;

            if (SymbolMappingType == SymbolMappingType.Manual)
            {
                var symbolMapping = GetSymbolMapping(masterSymbolName);
                if (symbolMapping is null)
                {
                    return null;
                }

                // A non-zero mapping VolumeAmount replaces the account's type, amount and limits
                // all at once.
                if (symbolMapping.VolumeAmount != 0)
                {
                    return GetVolumeInLots(masterVolumeInLots, masterAccountSize, symbolMaxVolumeInLots, symbolMinVolumeInLots, symbolVolumeStepInLots, symbolMapping.VolumeType, symbolMapping.VolumeAmount, symbolMapping.MaxVolumeInLots, symbolMapping.MinVolumeInLots);
                }

                // With a zero mapping amount, the account's type and amount still apply, but the
                // mapping's min and max limits are kept.
                maxVolumeInLots = symbolMapping.MaxVolumeInLots;
                minVolumeInLots = symbolMapping.MinVolumeInLots;
            }

            return GetVolumeInLots(masterVolumeInLots, masterAccountSize, symbolMaxVolumeInLots, symbolMinVolumeInLots, symbolVolumeStepInLots, VolumeType, VolumeAmount, maxVolumeInLots, minVolumeInLots);
        }

        private decimal? GetVolumeInLots(decimal masterVolumeInLots, decimal masterAccountSize, decimal symbolMaxVolumeInLots, decimal symbolMinVolumeInLots, decimal symbolVolumeStepInLots, VolumeType volumeType, decimal volumeAmount, decimal maxVolumeInLots, decimal minVolumeInLots)
        {
            // Example: AutoRiskBalance with a 1-lot lead trade, a lead size of 10000, a follower
            // Balance of 5000 and an amount of 1 gives (1/10000)*5000*1 = 0.5 lots. An unknown
            // type yields null. Null then passes through every lifted comparison below as false
            // and is returned.
            decimal? volumeInLots = volumeType switch
            {
                VolumeType.Multiplier => (masterVolumeInLots * volumeAmount),
                VolumeType.FixedLots => volumeAmount,
                VolumeType.AutoRiskEquity => ((masterVolumeInLots / masterAccountSize) * Equity) * volumeAmount,
                VolumeType.AutoRiskBalance => ((masterVolumeInLots / masterAccountSize) * Balance) * volumeAmount,
                _ => null
            };

            // Zero limits are skipped, so a mapping can leave either bound open. Mapping limits
            // are applied before the symbol's own limits, so the symbol's limits win when the two
            // conflict.
            if (maxVolumeInLots != 0 && volumeInLots > maxVolumeInLots)
            {
                volumeInLots = maxVolumeInLots;
            }

            if (minVolumeInLots != 0 && volumeInLots < minVolumeInLots)
            {
                volumeInLots = minVolumeInLots;
            }

            // Symbol limits always apply, with no zero check.
            if (volumeInLots > symbolMaxVolumeInLots)
            {
                volumeInLots = symbolMaxVolumeInLots;
            }

            if (volumeInLots < symbolMinVolumeInLots)
            {
                volumeInLots = symbolMinVolumeInLots;
            }

            if (volumeInLots.HasValue)
            {
                symbolVolumeStepInLots = DecimalNormalizer.Normalize(symbolVolumeStepInLots);
                // Rounding comes last and uses Math.Round's default round-half-to-even. Example:
                // 0.25 lots with a 0.1 step gives 2.5, which rounds to 2, so the result is 0.2
                // lots.
                volumeInLots = System.Math.Round(volumeInLots.Value / symbolVolumeStepInLots) * symbolVolumeStepInLots;
            }

            return volumeInLots;
        }
    }
}
