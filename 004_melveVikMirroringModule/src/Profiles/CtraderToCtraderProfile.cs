/*
 * A cTrader-to-cTrader profile on top of ProfileBase. The Relational properties give typed access
 * to the base's interface-typed lists and master account. Their getters build new lists, so adding
 * to a returned list leaves the profile unchanged, and an element of another type throws on cast.
 * The master getter instead yields null for another type.
 */
using System.Collections.Generic;
using System.Linq;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;

namespace melveVik.MirroringModule.Profiles;

public class CtraderToCtraderProfile : ProfileBase
{
    public List<CtraderToCtraderSlaveAccount>? RelationalSlaveAccounts
    {
        get => SlaveAccounts?.Cast<CtraderToCtraderSlaveAccount>().ToList();
        set => SlaveAccounts = value?.Cast<ISlaveAccount>().ToList();
    }

    public CtraderToCtraderMasterAccount? RelationalMasterAccount
    {
        get => MasterAccount as CtraderToCtraderMasterAccount;
        set => MasterAccount = value;
    }

    public List<CtraderToCtraderSymbol>? RelationalSymbols
    {
        get => Symbols?.Cast<CtraderToCtraderSymbol>().ToList();
        set => Symbols = value?.Cast<ISymbol>().ToList();
    }

    public CtraderToCtraderProfile()
        : base(ProfileType.CtraderToCtrader)
    {
    }

    /// <summary>
    /// The copy shares the master and slave account objects in a new list, while each symbol goes
    /// through its own Clone.
    /// </summary>
    public override IProfile Clone()
    {
        var profile = new CtraderToCtraderProfile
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
