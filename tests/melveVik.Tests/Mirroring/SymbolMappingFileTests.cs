/*
 * Round-trips symbol mapping CSV files through SymbolMappingsReaderWriter, using one temporary
 * file per test. One test writes a MetaTrader mapping, edits its row text, and reads it onto a
 * slave account set to manual mapping. The other writes a cTrader mapping row whose volume amount
 * is text and expects a CsvHelper exception.
 */
using CsvHelper;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.SymbolMappings;
using melveVik.MirroringModule.Utils;
using Xunit;

namespace melveVik.Tests.Mirroring;

public class SymbolMappingFileTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"melveVik-mapping-{Guid.NewGuid():N}.csv");

    public void Dispose() => File.Delete(_path);

    // The creator's sample file, edited by the user, then read onto a slave account set to manual mapping.
    [Fact]
    public void A_written_mapping_file_is_read_back_onto_a_manual_slave_account()
    {
        SymbolMappingsReaderWriter.WriteSymbolMappings<MetaTraderSymbolMapping>(_path, new ISymbolMapping[]
        {
            new MetaTraderSymbolMapping { MasterAccountSymbolName = "XAUUSD", SlaveAccountSymbolName = "XAUUSD" }
        });
        // The text replacement depends on how the writer formats the first three columns. Only the
        // slave symbol and stop-loss flag change, while the later columns keep their written
        // values, as the assertion checks.
        File.WriteAllText(_path, File.ReadAllText(_path).Replace("XAUUSD,XAUUSD,Yes", "XAUUSD,GOLD,No"));
        var slave = new CtraderToMt4SlaveAccount { SymbolMappingType = SymbolMappingType.Manual, SymbolMappingFilePath = _path };

        // SetMappings reads the slave's SymbolMappingFilePath and fills its SymbolMappings from
        // that file.
        SymbolMappingsReaderWriter.SetMappings(new ISlaveAccount[] { slave });

        var mapping = (MetaTraderSymbolMapping)Assert.Single(slave.SymbolMappings);
        Assert.Equal(("XAUUSD", "GOLD", false, true, 1), (mapping.MasterAccountSymbolName, mapping.SlaveAccountSymbolName,
            mapping.CopyStopLoss, mapping.CopyTakeProfit, mapping.MaxSlippage));
    }

    [Fact]
    public void A_mapping_file_with_a_bad_row_is_rejected()
    {
        File.WriteAllText(_path, "Master Symbol,Slave Symbol,Stop Loss,Take Profit,Volume Type,Volume Amount,Max Volume (Lots),Min Volume (Lots)\n" +
                                 "EURUSD,EURUSD.m,Yes,Yes,Multiplier,one lot,10,0.01\n");

        Assert.ThrowsAny<CsvHelperException>(() => SymbolMappingsReaderWriter.GetSymbolMappings<CtraderSymbolMapping>(_path));
    }
}
