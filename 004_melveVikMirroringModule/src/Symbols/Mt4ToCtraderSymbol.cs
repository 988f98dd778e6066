/*
 * The concrete Mt4Symbol, adding only its own ProfileName override.
 */
namespace melveVik.MirroringModule.Symbols
{
    public class Mt4ToCtraderSymbol : Mt4Symbol
    {
        public override string ProfileName { get; set; } = null!;
    }
}
