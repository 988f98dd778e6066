/*
 * Holds the Prism region name for the popup slot of the pending orders view.
 */
namespace melveVik.CtraderAccountsModule.Regions
{
    public class AccountPendingOrdersViewRegions
    {
        public const string PopupRegion =
            "CtraderAccountsModule.AccountPendingOrdersView.PopupRegion";
    }
}
