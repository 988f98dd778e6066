/*
 * An MT5-to-cTrader profile on top of ProfileBase whose constructor gives every new instance a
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

public class Mt5ToCtraderProfile : ProfileBase
{
    public List<Mt5ToCtraderSlaveAccount>? RelationalSlaveAccounts
    {
        get => SlaveAccounts?.Cast<Mt5ToCtraderSlaveAccount>().ToList();
        set => SlaveAccounts = value?.Cast<ISlaveAccount>().ToList();
    }

    public Mt5ToCtraderMasterAccount? RelationalMasterAccount
    {
        get => MasterAccount as Mt5ToCtraderMasterAccount;
        set => MasterAccount = value;
    }

    public List<Mt5ToCtraderSymbol>? RelationalSymbols
    {
        get => Symbols?.Cast<Mt5ToCtraderSymbol>().ToList();
        set => Symbols = value?.Cast<ISymbol>().ToList();
    }

    public Mt5ToCtraderProfile() : base(ProfileType.Mt5ToCtrader)
    {
        // In Clone the object initializer runs after this constructor, so this default master is
        // replaced by the source's master.
        MasterAccount = new Mt5ToCtraderMasterAccount();
    }

    public override IProfile Clone()
    {
        var profile = new Mt5ToCtraderProfile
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
