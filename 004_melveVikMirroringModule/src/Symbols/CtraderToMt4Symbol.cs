/*
 * A concrete CtraderSymbol that adds nothing but its own ProfileName override.
 */
namespace melveVik.MirroringModule.Symbols
{
    public class CtraderToMt4Symbol : CtraderSymbol
    {
        public override string ProfileName { get; set; } = null!;
    }
}
