/*
 * Concrete cTrader master account that adds only a settable ProfileName.
 */
namespace melveVik.MirroringModule.MasterAccounts;

public class CtraderToMt4MasterAccount : CtraderMasterAccount
{
    public override string ProfileName { get; set; }
}
