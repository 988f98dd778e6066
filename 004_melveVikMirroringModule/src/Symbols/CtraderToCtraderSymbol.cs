/*
 * A concrete CtraderSymbol whose only addition is its own ProfileName override.
 */
namespace melveVik.MirroringModule.Symbols
{
    public class CtraderToCtraderSymbol : CtraderSymbol
    {
        public override string ProfileName { get; set; } = null!;
    }
}
