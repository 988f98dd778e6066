/*
 * Holds the Prism region name for the category slot in the account info view.
 */
namespace melveVik.CtraderAccountsModule.Regions
{
    public class AccountInfoViewRegions
    {
        public const string CategoryViewRegion =
            "CtraderAccountsModule.AccountInfoView.CategoryViewRegion";
    }
}
