/*
 * Source and target platforms of a mirroring profile; conversions go through
 * EnumDescriptionTypeConverter, and each member carries a readable Description.
 */
using NetUtility;
using System.ComponentModel;

namespace melveVik.MirroringModule.Enums;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum ProfileType
{
    [Description("cTrader to cTrader")] CtraderToCtrader,
    [Description("cTrader to MetaTrader 4")] CtraderToMt4,
    [Description("MetaTrader 4 to cTrader")] Mt4ToCtrader,
    [Description("cTrader to MetaTrader 5")] CtraderToMt5,
    [Description("MetaTrader 5 to cTrader")] Mt5ToCtrader
}
