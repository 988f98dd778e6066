/*
 * Describes a follower account's copy settings: how trade volume is sized, which order kinds,
 * sides and symbols are copied, and a minimum-equity guard. It also declares lookups that turn a
 * master symbol name and volume into this account's own symbol and lots.
 */
using melveVik.CtraderAccountsModule.Enums;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Symbols;
using System.Collections.ObjectModel;
using OrderType = melveVik.CtraderAccountsModule.Enums.OrderType;

namespace melveVik.MirroringModule.SlaveAccounts;

public interface ISlaveAccount
{
    string ProfileName { get; }

    VolumeType VolumeType { get; }

    decimal VolumeAmount { get; }

    SymbolMappingType SymbolMappingType { get; }

    string? SymbolMappingFilePath { get; }

    ISymbol[] Symbols { get; set; }

    decimal Balance { get; set; }

    decimal Equity { get; set; }

    bool ReverseTrading { get; }

    bool CopyMarketOrders { get; }

    bool CopyLimitOrders { get; }

    bool CopyStopOrders { get; }

    bool CopyStopLimitOrders { get; }

    bool SyncOpenOrders { get; }

    bool SyncClosedOrders { get; }

    bool CopyBuy { get; }

    bool CopySell { get; }

    bool IgnoreNewTrades { get; }

    decimal MinEquity { get; }

    bool IsMinEquityReached { get; set; }

    ObservableCollection<OrderType> OrderTypes { get; }

    ObservableCollection<SlaveAccountTradeSide> TradeSides { get; }

    IEnumerable<ISymbolMapping>? SymbolMappings { get; set; }

    ISymbolMapping? GetSymbolMapping(string masterAccountSymbolName);

    /// <summary>
    /// Generic over the platform's symbol class; the nullable return allows null when no slave
    /// symbol matches the master name.
    /// </summary>
    TSymbol? GetSlaveSymbol<TSymbol>(string masterAccountSymbolName) where TSymbol : class, ISymbol;

    /// <summary>
    /// Combines the master's lot size and equity with the slave symbol's maximum, minimum and step
    /// limits; the nullable result lets an implementation return no volume at all.
    /// </summary>
    decimal? GetVolumeInLots(decimal masterVolumeInLots, decimal masterAccountEquity, string masterSymbolName, decimal symbolMaxVolumeInLots, decimal symbolMinVolumeInLots,
        decimal symbolVolumeStepInLots);
}
