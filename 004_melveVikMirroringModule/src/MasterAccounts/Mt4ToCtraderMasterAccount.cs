/*
 * Mt4 master account whose bridge port defaults to 10000 until changed.
 */
namespace melveVik.MirroringModule.MasterAccounts;

public class Mt4ToCtraderMasterAccount : MetaTraderMasterAccount
{
    public Mt4ToCtraderMasterAccount()
    {
        Port = 10_000;
    }

    public override string ProfileName { get; set; }
}
