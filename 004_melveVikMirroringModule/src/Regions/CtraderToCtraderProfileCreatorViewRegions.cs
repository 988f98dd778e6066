/*
 * Region name constants for the cTrader-to-cTrader profile creator view, prefixed with module and
 * view name so they differ from other creators' same-named regions.
 */
namespace melveVik.MirroringModule.Regions;

public class CtraderToCtraderProfileCreatorViewRegions
{
    public const string SingleAccountSelectionViewRegion = "MirroringModule.CtraderToCtraderProfileCreatorView.SingleAccountSelectionViewRegion";
    public const string SymbolSelectionViewRegion = "MirroringModule.CtraderToCtraderProfileCreatorView.SymbolSelectionViewRegion";
    public const string SlaveAccountSelectionViewRegion = "MirroringModule.CtraderToCtraderProfileCreatorView.SlaveAccountSelectionViewRegion";
}
