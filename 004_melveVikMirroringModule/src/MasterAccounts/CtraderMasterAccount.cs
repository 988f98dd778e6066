/*
 * Shared settings for cTrader master accounts: account identifiers, broker, the login model and
 * token, and a table of CtraderOrderModel records keyed by a long id.
 */
using melveVik.CtraderAccountsModule.Models;
using melveVik.MirroringModule.Models;
using System.Collections.Concurrent;

namespace melveVik.MirroringModule.MasterAccounts;

public abstract class CtraderMasterAccount : MasterAccountBase
{
    public long AccountNumber { get; set; }

    public long AccountId { get; set; }

    public string BrokerName { get; set; }

    /// <summary>
    ///     We have to store models to log in, since when the terminal gets disconnected,
    ///     the connection object is disposed
    /// </summary>
    public AccountModel Model { get; set; }

    public TokenModel Token { get; set; }

    /// <summary>
    /// A ConcurrentDictionary lets several threads add and remove orders without extra locking.
    /// Being getter-only, the table itself is never replaced.
    /// </summary>
    public ConcurrentDictionary<long, CtraderOrderModel> Orders { get; } = new();
}
