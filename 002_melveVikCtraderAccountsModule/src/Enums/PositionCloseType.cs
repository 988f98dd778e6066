/*
 * Two-value enum of Buy and Sell, with no description attributes.
 */
namespace melveVik.CtraderAccountsModule.Enums;

public enum PositionCloseType
{
    Buy,
    Sell
}
