/*
 * Describes a mirroring profile: one master account feeding a list of slave accounts, with its
 * symbols, platform pairing and a run status that callers can change.
 */
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;
using System.ComponentModel;

namespace melveVik.MirroringModule.Profiles;

public interface IProfile : IEquatable<IProfile>
{
    string Name { get; }

    string Description { get; }

    ProfileStatus Status { get; set; }

    List<ISlaveAccount> SlaveAccounts { get; }

    IMasterAccount MasterAccount { get; }

    List<ISymbol> Symbols { get; }

    ProfileType Type { get; }

    IProfile Clone();
}
