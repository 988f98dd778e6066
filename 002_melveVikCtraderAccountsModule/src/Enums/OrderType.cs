/*
 * Four order kinds, market plus three pending; StopLimit carries a spaced Description attribute.
 */
using System.ComponentModel;
using NetUtility;

namespace melveVik.CtraderAccountsModule.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum OrderType
{
    Market,
    Limit,
    Stop,
    [Description("Stop Limit")] StopLimit
}
