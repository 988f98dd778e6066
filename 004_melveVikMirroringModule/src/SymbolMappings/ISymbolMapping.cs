/*
 * Links a master symbol name to a slave symbol name, with per-symbol stop loss and take profit
 * copying, volume sizing and lot limits.
 */
using melveVik.MirroringModule.Enums;

namespace melveVik.MirroringModule.SymbolMappings;

public interface ISymbolMapping
{
    string MasterAccountSymbolName { get; }

    string SlaveAccountSymbolName { get; set; }

    bool CopyStopLoss { get; }

    bool CopyTakeProfit { get; }

    VolumeType VolumeType { get; }

    decimal VolumeAmount { get; }

    decimal MaxVolumeInLots { get; }

    decimal MinVolumeInLots { get; }
}
