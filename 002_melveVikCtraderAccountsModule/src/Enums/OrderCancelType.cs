/*
 * Choices combining the Buy and Sell sides with pending kinds; StopLimit has a spaced Description.
 */
using System.ComponentModel;
using NetUtility;

namespace melveVik.CtraderAccountsModule.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum OrderCancelType
{
    Buy,
    Sell,
    Limit,
    Stop,
    [Description("Stop Limit")] StopLimit
}
