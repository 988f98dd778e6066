/*
 * Answers per-follower questions during copying: which symbol name to use on either side of a
 * symbol mapping, whether a given order type may be copied, and whether stop loss and take profit
 * are copied for a master symbol. In Auto mapping mode, names pass through unchanged and both
 * levels are copied; in Manual mode the account's symbol mappings decide. The order-type checks
 * pair each kind of order with the account's CopyMarketOrders, CopyLimitOrders, CopyStopOrders or
 * CopyStopLimitOrders switch.
 */
using System;
using System.Linq;
using melveVik.CtraderAccountsModule.Extensions;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.SymbolMappings;

namespace melveVik.MirroringModule.Extensions;

public static class SlaveAccountExtensions
{
    /// <summary>
    /// Gets the master symbol mapping for a given slave account.
    /// </summary>
    /// <param name="account">The slave account.</param>
    /// <param name="slaveAccountSymbolName">The symbol name of the slave account.</param>
    /// <returns>The corresponding master symbol mapping.</returns>
    public static ISymbolMapping? GetMasterSymbolMapping(this ISlaveAccount account, string slaveAccountSymbolName)
    {
        // Looks up from the follower's side. It returns the first mapping whose slave symbol name
        // matches, ignoring case, or null when none does; with duplicate mappings, the earliest
        // one wins.
        return account.SymbolMappings.FirstOrDefault(iSymbolMapping =>
            iSymbolMapping.SlaveAccountSymbolName.Equals(slaveAccountSymbolName, StringComparison.OrdinalIgnoreCase));
    }


    /// <summary>
    /// Gets the symbol for the specified slave account.
    /// </summary>
    /// <param name="account">The slave account.</param>
    /// <param name="symbolName">The name of the symbol.</param>
    /// <param name="slave">Indicates whether the symbol is a slave symbol or a master symbol.</param>
    /// <returns>The symbol name.</returns>
    public static string GetSymbol(this ISlaveAccount account, string symbolName, bool slave = true)
    {
        // Callers get an empty string when manual mapping finds no mapping for the name.
        var symbol = string.Empty;
        if (account.SymbolMappingType == SymbolMappingType.Auto)
            symbol = symbolName;
        else
        {
            // With slave set, symbolName is a master name looked up through GetSymbolMapping, and
            // the slave name is returned; with slave false, it is a slave name and the master name
            // is returned. Example: a mapping from EURUSD to EURUSD.m turns GetSymbol("EURUSD")
            // into "EURUSD.m" and GetSymbol("EURUSD.m", false) into "EURUSD".
            var symbolMapping = slave
                ? account.GetSymbolMapping(symbolName)
                : account.GetMasterSymbolMapping(symbolName);
            if (symbolMapping != null)
                symbol = slave ? symbolMapping.SlaveAccountSymbolName : symbolMapping.MasterAccountSymbolName;
        }

        return symbol;
    }

    /// <summary>
    /// Checks if the specified order type is valid for the given slave account.
    /// </summary>
    /// <param name="account">The slave account.</param>
    /// <param name="order">The protocol order.</param>
    /// <returns>True if the order type is valid, false otherwise.</returns>
    public static bool IsOrderTypeValid(this ISlaveAccount account, ProtoOAOrder order)
    {
        // An open position or a filled order counts as a market copy whatever its order type, so a
        // filled limit order needs CopyMarketOrders, not CopyLimitOrders. Because && binds tighter
        // than ||, each kind is paired with its own switch.
        return
            (order.IsPosition() || order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled) ? account.CopyMarketOrders :
            order.OrderType == ProtoOAOrderType.Limit && account.CopyLimitOrders ||
            order.OrderType == ProtoOAOrderType.Stop && account.CopyStopOrders ||
            order.OrderType == ProtoOAOrderType.StopLimit && account.CopyStopLimitOrders;
    }

    /// <summary>
    /// Checks if the provided order type is valid based on the settings of the specified slave account.
    /// </summary>
    /// <param name="account">The slave account to check the order type against.</param>
    /// <param name="orderType">The order type to validate.</param>
    /// <returns>True if the order type is valid; otherwise, false.</returns>
    public static bool IsOrderTypeValid(this ISlaveAccount account, ProtoOAOrderType orderType)
    {
        // MarketRange counts as a market order here; any other unlisted type, such as
        // StopLossTakeProfit, is never valid.
        return
            (orderType == ProtoOAOrderType.MarketRange || orderType == ProtoOAOrderType.Market) &&
            account.CopyMarketOrders ||
            orderType == ProtoOAOrderType.Limit && account.CopyLimitOrders ||
            orderType == ProtoOAOrderType.Stop && account.CopyStopOrders ||
            orderType == ProtoOAOrderType.StopLimit && account.CopyStopLimitOrders;
    }

    /// <summary>
    /// Checks if the specified order type is valid for the given slave account.
    /// </summary>
    /// <param name="account">The slave account.</param>
    /// <param name="orderType">The type of the order.</param>
    /// <returns>True if the order type is valid, otherwise false.</returns>
    public static bool IsOrderTypeValid(this ISlaveAccount account, MetaTraderOrderType orderType)
    {
        // Buy and sell variants share one switch per kind; types not listed return false.
        return
            (orderType == MetaTraderOrderType.BuyMarket || orderType == MetaTraderOrderType.SellMarket) &&
            account.CopyMarketOrders ||
            (orderType == MetaTraderOrderType.BuyLimit || orderType == MetaTraderOrderType.SellLimit) &&
            account.CopyLimitOrders ||
            (orderType == MetaTraderOrderType.BuyStop || orderType == MetaTraderOrderType.SellStop) &&
            account.CopyStopOrders ||
            (orderType == MetaTraderOrderType.BuyStopLimit || orderType == MetaTraderOrderType.SellStopLimit) &&
            account.CopyStopLimitOrders;
    }

    /// <summary>
    /// Returns a tuple containing the stop and target settings for the given slave account and master symbol name.
    /// </summary>
    /// <param name="account">The slave account.</param>
    /// <param name="masterSymbolName">The master symbol name.</param>
    /// <returns>A tuple containing the stop and target settings.</returns>
    public static Tuple<bool, bool> GetStopAndTargetSettings(this ISlaveAccount account, string masterSymbolName)
    {
        // Both levels default to copied, which is also the result in Auto mode and when manual
        // mode has no mapping for the symbol.
        var copyStopLoss = true;
        var copyTakeProfit = true;
        if (account.SymbolMappingType == SymbolMappingType.Manual)
        {
            var symbolMapping = account.GetSymbolMapping(masterSymbolName);
            if (symbolMapping != null)
            {
                copyStopLoss = symbolMapping.CopyStopLoss;
                copyTakeProfit = symbolMapping.CopyTakeProfit;
            }
        }

        // Item1 says whether to copy the stop loss and Item2 whether to copy the take profit.
        return new Tuple<bool, bool>(copyStopLoss, copyTakeProfit);
    }
}
