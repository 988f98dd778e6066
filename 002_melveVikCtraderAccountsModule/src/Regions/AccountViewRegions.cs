/*
 * Region names for the five slots of one account screen: positions, pending orders, history,
 * transactions and info. Prism finds regions by exact string, so views and navigation code must
 * use these same values.
 */
namespace melveVik.CtraderAccountsModule.Regions
{
    public class AccountViewRegions
    {
        public const string AccountPositionsViewRegion = "CtraderAccountsModule.AccountView.AccountPositionsViewRegion";
        public const string AccountPendingOrdersViewRegion = "CtraderAccountsModule.AccountView.AccountPendingOrdersViewRegion";
        public const string AccountHistoryViewRegion = "CtraderAccountsModule.AccountView.AccountHistoryViewRegion";
        public const string AccountTransactionsViewRegion = "CtraderAccountsModule.AccountView.AccountTransactionsViewRegion";
        public const string AccountInfoViewRegion = "CtraderAccountsModule.AccountView.AccountInfoViewRegion";
    }
}
