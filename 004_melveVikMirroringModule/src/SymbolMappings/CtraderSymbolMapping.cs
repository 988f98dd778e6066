/*
 * The mapping record for cTrader followers; it uses only the base CSV columns.
 */
namespace melveVik.MirroringModule.SymbolMappings
{
    public class CtraderSymbolMapping : SymbolMappingBase
    {

    }
}
