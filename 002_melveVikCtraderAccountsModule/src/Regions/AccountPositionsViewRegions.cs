/*
 * Holds the Prism region name for the popup slot of the account positions view.
 */
namespace melveVik.CtraderAccountsModule.Regions
{
    public class AccountPositionsViewRegions
    {
        public const string PopupRegion =
            "CtraderAccountsModule.AccountPositionsView.PopupRegion";
    }
}
