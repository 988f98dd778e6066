/*
 * A cTrader symbol entry carrying its numeric symbol id and a SymbolModel that raises change
 * notification through SetProperty.
 */
using melveVik.CtraderAccountsModule.Models;
using Prism.Mvvm;

namespace melveVik.MirroringModule.Symbols
{
    public class CtraderSymbol : SymbolBase
    {
        private SymbolModel? _model;

        public long SymbolId { get; set; }

        public SymbolModel? Model
        {
            get => _model;
            set => SetProperty(ref _model, value);
        }

        public override string ProfileName { get; set; } = null!;
    }
}
