/*
 * Region name constants for the cTrader-to-MT5 profile creator view; the view-specific prefix
 * keeps them distinct from the other creators' same-named regions.
 */
namespace melveVik.MirroringModule.Regions;

public class CtraderToMt5ProfileCreatorViewRegions
{
    public const string SingleAccountSelectionViewRegion = "MirroringModule.CtraderToMt5ProfileCreatorView.SingleAccountSelectionViewRegion";
    public const string SymbolSelectionViewRegion = "MirroringModule.CtraderToMt5ProfileCreatorView.SymbolSelectionViewRegion";
    public const string SlaveAccountSelectionViewRegion = "MirroringModule.CtraderToMt5ProfileCreatorView.SlaveAccountSelectionViewRegion";
}
