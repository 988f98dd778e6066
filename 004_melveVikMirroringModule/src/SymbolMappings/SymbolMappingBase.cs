/*
 * Defines the shared CSV row layout of a symbol mapping: columns 0 to 7 with headers taken from
 * the Name attributes. Each row links a master symbol to a slave symbol, with flags for copying
 * stop loss and take profit and with volume settings. Both flags are read and written through
 * BoolYesNoConverter and default to true for records created in code.
 */
using melveVik.MirroringModule.CsvConverters;
using melveVik.MirroringModule.Enums;
using CsvHelper.Configuration.Attributes;
using System;

namespace melveVik.MirroringModule.SymbolMappings
{
    public abstract class SymbolMappingBase : ISymbolMapping
    {
        [Index(0)]
        [Name("Master Symbol")]
        public string MasterAccountSymbolName { get; set; } = null!;

        [Index(1)]
        [Name("Slave Symbol")]
        public string SlaveAccountSymbolName { get; set; } = null!;

        [Index(2)]
        [Name("Stop Loss")]
        [TypeConverter(typeof(BoolYesNoConverter))]
        public bool CopyStopLoss { get; set; } = true;

        [Index(3)]
        [Name("Take Profit")]
        [TypeConverter(typeof(BoolYesNoConverter))]
        public bool CopyTakeProfit { get; set; } = true;

        [Index(4)]
        [Name("Volume Type")]
        public VolumeType VolumeType { get; set; }

        /// <summary>
        /// A zero VolumeAmount makes the slave accounts ignore this row's VolumeType and fall back
        /// to the account-wide VolumeType.
        /// </summary>
        [Index(5)]
        [Name("Volume Amount")]
        public decimal VolumeAmount { get; set; }

        [Index(6)]
        [Name("Max Volume (Lots)")]
        public decimal MaxVolumeInLots { get; set; }

        [Index(7)]
        [Name("Min Volume (Lots)")]
        public decimal MinVolumeInLots { get; set; }
    }
}
