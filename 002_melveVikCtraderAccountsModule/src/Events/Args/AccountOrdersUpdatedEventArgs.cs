/*
 * Bundles one account with its positions and pending orders for event subscribers; the properties
 * are get-only, but the lists are held by reference and stay mutable.
 */
using melveVik.CtraderAccountsModule.Models;

namespace melveVik.CtraderAccountsModule.Events.Args;

public class AccountOrdersUpdatedEventArgs
{
    public AccountOrdersUpdatedEventArgs(AccountModel account, List<PositionModel> positions,
        List<PendingOrderModel> pendingOrders)
    {
        Account = account;
        Positions = positions;
        PendingOrders = pendingOrders;
    }

    public AccountModel Account { get; }
    public List<PositionModel> Positions { get; }

    public List<PendingOrderModel> PendingOrders { get; }
}
