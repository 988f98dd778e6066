/*
 * Symbol mapping mode: automatic or manual.
 */
namespace melveVik.MirroringModule.Enums;

public enum SymbolMappingType
{
    Auto,
    Manual
}
