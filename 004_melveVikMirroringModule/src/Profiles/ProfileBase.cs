/*
 * Shared state and identity for all copy profiles. Name, Description, Status and MasterAccount
 * raise change notifications through SetProperty. Profiles are equal only when both names are
 * non-empty, match ignoring case, and the types match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using melveVik.MirroringModule.Enums;
using melveVik.MirroringModule.MasterAccounts;
using melveVik.MirroringModule.SlaveAccounts;
using melveVik.MirroringModule.Symbols;

namespace melveVik.MirroringModule.Profiles;

public abstract class ProfileBase : BindableBase, IProfile, IEquatable<IProfile>
{
    private ProfileStatus _status;
    private string _name = null!;
    private IMasterAccount? _masterAccount;
    private string? _description;

    /// <summary>
    /// Plain auto-properties: replacing or editing these lists raises no change notification,
    /// unlike the properties below.
    /// </summary>
    public List<ISlaveAccount>? SlaveAccounts { get; set; } = new();
    public List<ISymbol>? Symbols { get; set; } = new();

    protected ProfileBase(ProfileType type)
    {
        Type = type;
    }

    public override string ToString() => Name;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public ProfileStatus Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public IMasterAccount? MasterAccount
    {
        get => _masterAccount;
        set => SetProperty(ref _masterAccount, value);
    }

    public ProfileType Type { get; }

    public abstract IProfile Clone();

    /// <summary>
    /// The list is copied to an array before each element's Clone is called.
    /// </summary>
    protected ISymbol[] GetSymbols() =>
        Symbols!
            .ToArray()
            .Select(symbol => symbol.Clone())
            .ToArray();

    /// <summary>
    /// The object casts turn the null tests into reference comparisons; without them the test would
    /// call this operator again and recurse.
    /// </summary>
    public static bool operator !=(ProfileBase left, ProfileBase right) =>
        (object) left == null ? (object) right != null : !left.Equals(right);

    public static bool operator ==(ProfileBase left, ProfileBase right) =>
        (object) left == null ? (object) right == null : left.Equals(right);

    public override bool Equals(object? obj)
    {
        if(!(obj is ProfileBase))
        {
            return false;
        }

        return Equals((ProfileBase) obj);
    }

    /// <summary>
    /// other != null goes through the overloaded operator, which calls Equals(null) once; that
    /// inner call compares two nulls by reference and ends the chain.
    /// </summary>
    public bool Equals(ProfileBase? other)
    {
        return other != null
               && !string.IsNullOrEmpty(other.Name)
               && !string.IsNullOrEmpty(Name)
               && Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase)
               && Type == other.Type;
    }

    /// <summary>
    /// Routes through Equals(object), so an IProfile that is not a ProfileBase is never equal.
    /// </summary>
    public bool Equals(IProfile? other) => Equals((object?) other);

    /// <summary>
    /// The added constant never varies, so the hash depends only on Name ignoring case, as Equals
    /// requires; a profile with no name yet hashes as an empty name.
    /// </summary>
    public override int GetHashCode() => 17 + (17 * 31) + StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty);
}
