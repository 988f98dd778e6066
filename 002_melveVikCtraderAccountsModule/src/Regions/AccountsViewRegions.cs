/*
 * Region names for the accounts screen's popup and category slots; lookups match these exact
 * strings.
 */
namespace melveVik.CtraderAccountsModule.Regions
{
    public class AccountsViewRegions
    {
        public const string PopupRegion =
            "CtraderAccountsModule.AccountsView.PopupRegion";

        public const string CategoryViewRegion =
            "CtraderAccountsModule.AccountsView.CategoryViewRegion";
    }
}
