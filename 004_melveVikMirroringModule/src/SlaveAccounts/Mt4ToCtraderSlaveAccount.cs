/*
 * Concrete follower type that supplies its own ProfileName storage.
 */
#nullable disable

namespace melveVik.MirroringModule.SlaveAccounts
{
    public class Mt4ToCtraderSlaveAccount : MetaTraderToCtraderSlaveAccount
    {
        public override string ProfileName { get; set; }
    }
}
