/*
 * Mt5 master account whose bridge port defaults to 12000 until changed.
 */
namespace melveVik.MirroringModule.MasterAccounts;

public class Mt5ToCtraderMasterAccount : MetaTraderMasterAccount
{
    public Mt5ToCtraderMasterAccount()
    {
        Port = 12_000;
    }

    public override string ProfileName { get; set; }
}
