/*
 * Region names for the MT4-to-cTrader profile creator: symbol and slave account regions only, with
 * no single-account selection region.
 */
namespace melveVik.MirroringModule.Regions;

public class Mt4ToCtraderProfileCreatorViewRegions
{
    public const string SymbolSelectionViewRegion = "MirroringModule.Mt4ToCtraderProfileCreatorView.SymbolSelectionViewRegion";
    public const string SlaveAccountSelectionViewRegion = "MirroringModule.Mt4ToCtraderProfileCreatorView.SlaveAccountSelectionViewRegion";
}
