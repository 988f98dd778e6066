/*
 * Stand-in for the Open API service library's trading accounts service contract.
 */
using OpenAPI.Models;

namespace OpenAPI
{
    public interface ITradingAccountsService
    {
        /// <summary>Raised, on any thread, when an execution event of a tracked account arrives.</summary>
        event Action<Account> AccountOrdersUpdated;

        void OnConnected();

        void OnDisconnected();

        /// <summary>
        /// Authorizes the accounts of the token (only accountIds when given) and returns them.
        /// Symbols are loaded when reloadSymbols is set or none are loaded yet; orders and positions
        /// are reconciled when reconcile is set or they never were.
        /// </summary>
        Task<IEnumerable<Account>> GetAccounts(string accessToken, bool reloadSymbols = true, bool reconcile = true,
            long[] accountIds = null, IProgress<double> progress = null);

        /// <summary>The tracked account with fresh balance and equity; see GetAccounts for the flags.</summary>
        Task<Account> GetAccountModelById(long accountId, bool reloadSymbols = false, bool reconcile = false);

        Task<bool> SubscribeToSpot();

        Task<bool> UnsubscribeFromSpot();

        Task<bool> UnsubscribeFromSpot(long accountId);
    }
}
