/*
 * Trade direction, buy or sell, that a slave account may copy.
 */
namespace melveVik.MirroringModule.Enums;

public enum SlaveAccountTradeSide
{
    Buy,
    Sell
}
