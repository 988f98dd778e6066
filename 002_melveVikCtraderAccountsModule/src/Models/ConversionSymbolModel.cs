/*
 * Links a conversion symbol id to a symbol's database key, under its own key.
 */
namespace melveVik.CtraderAccountsModule.Models
{
    public class ConversionSymbolModel
    {
        public string DatabaseId { get; set; }
        public long ConversionSymbolId { get; set; }
        public string SymbolDatabaseId { get; set; }
    }
}
