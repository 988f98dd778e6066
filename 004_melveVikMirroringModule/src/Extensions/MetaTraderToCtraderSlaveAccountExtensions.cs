/*
 * Rebuilds a follower account's map of mirror orders from its live cTrader pending orders and
 * positions. FillMirrorOrders checks its arguments, fetches the account model through the accounts
 * service, and passes that model's orders and positions to two private helpers. Each helper keeps
 * only trades whose label the profile accepts. It uses the id parsed from the label to find the
 * master MetaTrader order with that ticket, then adds an entry to the account's MirrorOrders keyed
 * by that id. Pending orders are processed before positions.
 */
using System;
using System.Threading.Tasks;
using melveVik.MirroringModule.Models;
using melveVik.MirroringModule.Profiles;
using melveVik.MirroringModule.SlaveAccounts;
using OpenAPI;

namespace melveVik.MirroringModule.Extensions
{
    /// <summary>
    /// Provides extension methods for <see cref="MetaTraderToCtraderSlaveAccount"/> objects.
    /// </summary>
    public static class MetaTraderToCtraderSlaveAccountExtensions
    {
        /// <summary>
        /// Fills the mirror orders of the specified account based on the provided profile, accounts service, and master orders.
        /// </summary>
        /// <param name="account">The account to fill the mirror orders for.</param>
        /// <param name="profile">The profile.</param>
        /// <param name="accountsService">The accounts service.</param>
        /// <param name="masterOrders">The master orders.</param>
        public static async Task FillMirrorOrders(this MetaTraderToCtraderSlaveAccount account, IProfile profile,
            ITradingAccountsService accountsService, MetaTraderOrderModel[] masterOrders)
        {
            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            if (profile is null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            if (accountsService is null)
            {
                throw new NullReferenceException(nameof(accountsService));
            }

            // The orders and positions come from the model the accounts service returns for this
            // account's id, not from the account object itself.
            var accountModel = await accountsService.GetAccountModelById(account.Model.Id);
            FillMirrorPendingOrders(account, accountModel.GetOrders(), profile, masterOrders);
            FillMirrorPositions(account, accountModel.GetPositions(), profile, masterOrders);
        }

        private static void FillMirrorPendingOrders(this MetaTraderToCtraderSlaveAccount account,
            IEnumerable<OpenAPI.Models.PendingOrder> orders, IProfile profile, MetaTraderOrderModel[] masterOrders)
        {
            foreach (var order in orders)
            {
                // Trades with no parsable label, or with a label for another profile, are skipped;
                // IsLabelValid compares profile names without regard to case.
                if (!profile.IsLabelValid(order.TradeData.Label, out var orderLabel))
                {
                    continue;
                }

                // When no master ticket equals the label id, masterOrder is null and the entry is
                // still added with that null master.
                var masterOrder = masterOrders.FirstOrDefault(iOrder => iOrder.Ticket == orderLabel.Id);

                account.MirrorOrders.TryAdd(orderLabel.Id, new MetaTraderToCtraderMirrorOrderModel(order, masterOrder));
            }
        }

        private static void FillMirrorPositions(this MetaTraderToCtraderSlaveAccount account,
            IEnumerable<OpenAPI.Models.MarketOrder> positions, IProfile profile, MetaTraderOrderModel[] masterOrders)
        {
            foreach (var position in positions)
            {
                if (!profile.IsLabelValid(position.TradeData.Label, out var orderLabel))
                {
                    continue;
                }

                var masterOrder = masterOrders.FirstOrDefault(iOrder => iOrder.Ticket == orderLabel.Id);
                // A position also needs the cTrader symbol with the same id from the account's
                // symbol list.
                var symbol = account.Model.Symbols.FirstOrDefault(iSymbol => iSymbol.Id == position.TradeData.SymbolId);

                // A position whose symbol is not in that list is skipped and never recorded,
                // unlike pending orders, which need no symbol.
                if (symbol is not null)
                {
                    account.MirrorOrders.TryAdd(orderLabel.Id,
                        new MetaTraderToCtraderMirrorOrderModel(position, symbol, masterOrder));
                }
            }
        }
    }
}
