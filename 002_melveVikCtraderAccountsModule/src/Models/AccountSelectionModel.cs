/*
 * Account record plus a bindable IsSelected flag; Equals(object) never matches a plain
 * AccountModel.
 */
namespace melveVik.CtraderAccountsModule.Models
{
    public class AccountSelectionModel : AccountModel
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
