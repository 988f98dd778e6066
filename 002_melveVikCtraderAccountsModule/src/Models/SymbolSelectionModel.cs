/*
 * A symbol model with a selection flag that raises change notifications through SetProperty.
 */
using Prism.Mvvm;

namespace melveVik.CtraderAccountsModule.Models
{
    public class SymbolSelectionModel : SymbolModel
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }
    }
}
