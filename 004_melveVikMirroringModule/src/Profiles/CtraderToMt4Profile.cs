/*
 * A cTrader-to-MT4 profile on top of ProfileBase, with a Port setting. The Relational getters
 * build new typed lists by casting, so edits to a returned list are not stored and a wrong element
 * type throws. The master getter yields null for another type. Clone copies Port, shares the
 * account objects and clones each symbol.
 */
using System.Collections.Generic;
using System.Linq;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;

namespace melveVik.MirroringModule.Profiles;

public class CtraderToMt4Profile : ProfileBase
{
    /// <summary>
    /// Defaults to 9000 for new profiles; Clone carries the current value over.
    /// </summary>
    public int Port { get; set; } = 9000;

    public List<CtraderToMt4SlaveAccount>? RelationalSlaveAccounts
    {
        get => SlaveAccounts?.Cast<CtraderToMt4SlaveAccount>().ToList();
        set => SlaveAccounts = value?.Cast<ISlaveAccount>().ToList();
    }

    public CtraderToMt4MasterAccount? RelationalMasterAccount
    {
        get => MasterAccount as CtraderToMt4MasterAccount;
        set => MasterAccount = value;
    }

    public List<CtraderToMt4Symbol>? RelationalSymbols
    {
        get => Symbols?.Cast<CtraderToMt4Symbol>().ToList();
        set => Symbols = value?.Cast<ISymbol>().ToList();
    }

    public CtraderToMt4Profile() : base(ProfileType.CtraderToMt4)
    {
    }

    public override IProfile Clone()
    {
        var profile = new CtraderToMt4Profile
        {
            Name = Name,
            MasterAccount = MasterAccount,
            SlaveAccounts = new List<ISlaveAccount>(SlaveAccounts!),
            Port = Port,
            Description = Description,
            Status = Status
        };
        profile.Symbols!.AddRange(GetSymbols());
        return profile;
    }
}
