/*
 * A concrete CtraderSymbol, differing from its base only by a ProfileName override.
 */
namespace melveVik.MirroringModule.Symbols
{
    public class CtraderToMt5Symbol : CtraderSymbol
    {
        public override string ProfileName { get; set; } = null!;
    }
}
