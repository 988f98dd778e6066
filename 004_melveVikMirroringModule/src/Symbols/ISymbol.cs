/*
 * A tradable symbol tied to a profile, selectable and cloneable.
 */
namespace melveVik.MirroringModule.Symbols;

public interface ISymbol
{
    long DatabaseId { get; }

    string Name { get; }

    string ProfileName { get; }

    bool IsSelected { get; set; }

    ISymbol Clone();
}
