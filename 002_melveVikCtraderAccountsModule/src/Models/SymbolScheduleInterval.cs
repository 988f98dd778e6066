/*
 * One trading session of a symbol, given as start and end seconds, with a key built in
 * SymbolModel.FromSymbol.
 */
using Prism.Mvvm;

namespace melveVik.CtraderAccountsModule.Models
{
    public class SymbolScheduleInterval : BindableBase
    {
        public string DatabaseId { get; set; }
        public int StartSecond { get; set; }
        public int EndSecond { get; set; }
        public string SymbolDatabaseId { get; set; }        
    }
}
