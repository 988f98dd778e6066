/*
 * An MT4-to-cTrader profile on top of ProfileBase whose constructor gives every new instance a
 * default master account. The Relational getters build new typed lists by casting, so changes to a
 * returned list are not stored, and a wrong element type throws. Clone shares the accounts and
 * clones each symbol.
 */
using System.Collections.Generic;
using System.Linq;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;

namespace melveVik.MirroringModule.Profiles;

public class Mt4ToCtraderProfile : ProfileBase
{
    public List<Mt4ToCtraderSlaveAccount>? RelationalSlaveAccounts
    {
        get => SlaveAccounts?.Cast<Mt4ToCtraderSlaveAccount>().ToList();
        set => SlaveAccounts = value?.Cast<ISlaveAccount>().ToList();
    }

    public Mt4ToCtraderMasterAccount? RelationalMasterAccount
    {
        get => MasterAccount as Mt4ToCtraderMasterAccount;
        set => MasterAccount = value;
    }

    public List<Mt4ToCtraderSymbol>? RelationalSymbols
    {
        get => Symbols?.Cast<Mt4ToCtraderSymbol>().ToList();
        set => Symbols = value?.Cast<ISymbol>().ToList();
    }

    public Mt4ToCtraderProfile() : base(ProfileType.Mt4ToCtrader)
    {
        // In Clone the object initializer runs after this constructor, so this default master is
        // replaced by the source's master.
        MasterAccount = new Mt4ToCtraderMasterAccount();
    }

    public override IProfile Clone()
    {
        var profile = new Mt4ToCtraderProfile
        {
            Name = Name,
            MasterAccount = MasterAccount,
            SlaveAccounts = new List<ISlaveAccount>(SlaveAccounts!),
            Description = Description,
            Status = Status
        };
        profile.Symbols!.AddRange(GetSymbols());
        return profile;
    }
}
