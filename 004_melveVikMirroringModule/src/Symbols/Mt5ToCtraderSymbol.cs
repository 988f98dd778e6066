/*
 * The concrete Mt5Symbol, adding only its own ProfileName override.
 */
namespace melveVik.MirroringModule.Symbols
{
    public class Mt5ToCtraderSymbol : Mt5Symbol
    {
        public override string ProfileName { get; set; } = null!;
    }
}
