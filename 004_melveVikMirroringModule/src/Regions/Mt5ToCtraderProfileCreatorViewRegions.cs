/*
 * Region names for the MT5-to-cTrader profile creator: symbol and slave account regions only, with
 * no single-account selection region.
 */
namespace melveVik.MirroringModule.Regions;

public class Mt5ToCtraderProfileCreatorViewRegions
{
    public const string SymbolSelectionViewRegion = "MirroringModule.Mt5ToCtraderProfileCreatorView.SymbolSelectionViewRegion";
    public const string SlaveAccountSelectionViewRegion = "MirroringModule.Mt5ToCtraderProfileCreatorView.SlaveAccountSelectionViewRegion";
}
