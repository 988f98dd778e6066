/*
 * Chooses the maximum slippage used to copy one master symbol to a MetaTrader follower account.
 */
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.SymbolMappings;

namespace melveVik.MirroringModule.Extensions;

/// <summary>
/// Provides extension methods for <see cref="MetaTraderSlaveAccount"/> objects.
/// </summary>
public static class Mt4SlaveAccountExtensions
{
    /// <summary>
    /// Gets the slippage value of the Metatrader specific to the mapping settings of a symbol (only if the symbol mapping mode is set to manual)
    /// </summary>
    /// <param name="account">The account.</param>
    /// <param name="masterSymbolName">Name of the master symbol.</param>
    /// <returns>The maximum slippage.</returns>
    public static int GetSlippage(this MetaTraderSlaveAccount account, string masterSymbolName)
    {
        // In Auto mapping mode, the account-wide MaxSlippage applies to every symbol, and the
        // mappings are not consulted.
        if (account.SymbolMappingType == Enums.SymbolMappingType.Auto) return account.MaxSlippage;

        var symbolMapping = account.GetSymbolMapping(masterSymbolName);
        // With manual mapping and no mapping for this master symbol, a slippage of 1 is returned
        // instead of the account-wide value.
        if (symbolMapping == null) return 1;

        if (symbolMapping is MetaTraderSymbolMapping mt4SymbolMapping)
        {
            return mt4SymbolMapping.MaxSlippage;
        }

        // A mapping of any type other than MetaTraderSymbolMapping ends the call with an
        // InvalidOperationException rather than a default value.
        throw new InvalidOperationException("The symbol mapping isn't of type Mt4SymbolMapping");
    }
}
