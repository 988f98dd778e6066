/*
 * Identifies a master account by database id and profile name.
 */
namespace melveVik.MirroringModule.MasterAccounts;

public interface IMasterAccount
{
    long DatabaseId { get; }

    string ProfileName { get; }
}
