/*
 * MetaTrader 5 symbol trade modes; their order fixes the CSV integer codes, from 0 to 4.
 */
namespace melveVik.MirroringModule.Enums;

public enum Mt5SymbolTradeMode
{
    Disabled,
    LongOnly,
    ShortOnly,
    CloseOnly,
    Full
}
