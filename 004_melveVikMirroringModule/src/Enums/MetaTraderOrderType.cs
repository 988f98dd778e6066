/*
 * Order kinds; their declaration order fixes the CSV integer codes, from 0 to 7.
 */
namespace melveVik.MirroringModule.Enums;

public enum MetaTraderOrderType
{
    BuyMarket,
    SellMarket,
    BuyLimit,
    SellLimit,
    BuyStop,
    SellStop,
    BuyStopLimit,
    SellStopLimit
}
