/*
 * The common base of every symbol type: a name, a database id, and a selection flag that raises
 * change notification for bindings, with ProfileName left to subclasses.
 */
using Prism.Mvvm;

namespace melveVik.MirroringModule.Symbols
{
    public abstract class SymbolBase : BindableBase, ISymbol
    {
        private bool _isSelected;

        public abstract string ProfileName { get; set; }

        public string Name { get; set; } = null!;

        /// <summary>
        /// This is used when reading the symbol from the database, mainly
        /// this is not used with master accounts as when reading a master account all
        /// it's symbols are read from the database
        /// </summary>
        public long DatabaseId { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: reference fields, such as a CtraderSymbol's Model,
        /// are shared with the original, and the copy starts with the original's IsSelected value.
        /// </summary>
        public ISymbol Clone() => (MemberwiseClone() as ISymbol)!;
    }
}
