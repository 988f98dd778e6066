/*
 * MetaTrader master accounts keep a local bridge port; setting Port raises change notification.
 */
namespace melveVik.MirroringModule.MasterAccounts;

public abstract class MetaTraderMasterAccount : MasterAccountBase
{
    private int _port;

    public int Port
    {
        get => _port;
        set => SetProperty(ref _port, value);
    }
}
