/*
 * Ways to size slave volume; Multiplier alone has no Description attribute.
 */
using NetUtility;
using System.ComponentModel;

namespace melveVik.MirroringModule.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum VolumeType
{
    Multiplier,
    [Description("Auto Risk Balance")] AutoRiskBalance,
    [Description("Auto Risk Equity")] AutoRiskEquity,
    [Description("Fixed (Lots)")] FixedLots
}
