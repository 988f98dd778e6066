/*
 * Region name constants for the cTrader-to-MT4 profile creator view; the view-specific prefix
 * keeps them distinct from the other creators' same-named regions.
 */
namespace melveVik.MirroringModule.Regions;

public class CtraderToMt4ProfileCreatorViewRegions
{
    public const string SingleAccountSelectionViewRegion = "MirroringModule.CtraderToMt4ProfileCreatorView.SingleAccountSelectionViewRegion";
    public const string SymbolSelectionViewRegion = "MirroringModule.CtraderToMt4ProfileCreatorView.SymbolSelectionViewRegion";
    public const string SlaveAccountSelectionViewRegion = "MirroringModule.CtraderToMt4ProfileCreatorView.SlaveAccountSelectionViewRegion";
}
