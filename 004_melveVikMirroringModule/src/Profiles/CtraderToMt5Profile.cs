/*
 * A cTrader-to-MT5 profile on top of ProfileBase, with a Port setting. The Relational getters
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

public class CtraderToMt5Profile : ProfileBase
{
    /// <summary>
    /// Defaults to 11000, unlike the MT4 profile's 9000; Clone carries the current value over.
    /// </summary>
    public int Port { get; set; } = 11000;

    public List<CtraderToMt5SlaveAccount>? RelationalSlaveAccounts
    {
        get => SlaveAccounts?.Cast<CtraderToMt5SlaveAccount>().ToList();
        set => SlaveAccounts = value?.Cast<ISlaveAccount>().ToList();
    }

    public CtraderToMt5MasterAccount? RelationalMasterAccount
    {
        get => MasterAccount as CtraderToMt5MasterAccount;
        set => MasterAccount = value;
    }

    public List<CtraderToMt5Symbol>? RelationalSymbols
    {
        get => Symbols?.Cast<CtraderToMt5Symbol>().ToList();
        set => Symbols = value?.Cast<ISymbol>().ToList();
    }

    public CtraderToMt5Profile()
        : base(ProfileType.CtraderToMt5)
    {
    }

    public override IProfile Clone()
    {
        var profile = new CtraderToMt5Profile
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
