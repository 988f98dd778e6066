/*
 * Outcome of an account update for one user. The success constructor sets IsSuccessful and fills
 * AuthorizedAccounts, while every failure constructor sets Error and leaves AuthorizedAccounts
 * null, so readers must check IsSuccessful before using the accounts.
 */
using melveVik.CtraderAccountsModule.Models;

namespace melveVik.CtraderAccountsModule.Events.Args;

public class AccountsUpdatedEventArgs
{
    /// <summary>
    /// On success, Error stays null and DisableNotAuthorizedAccounts stays false.
    /// </summary>
    public AccountsUpdatedEventArgs(long userId, AccountModel[] authorizedAccounts, long[] notAuthorizedAccountIds)
    {
        AuthorizedAccounts = authorizedAccounts;
        NotAuthorizedAccountIds = notAuthorizedAccountIds;
        UserId = userId;
        IsSuccessful = true;
    }

    /// <summary>
    /// This failure carries no account IDs, so NotAuthorizedAccountIds stays null and consumers
    /// must null-check it before iterating.
    /// </summary>
    public AccountsUpdatedEventArgs(long userId, string error, bool disableNotAuthorizedAccounts)
    {
        UserId = userId;
        Error = error;
        IsSuccessful = false;
        //we do not need list in this case
        NotAuthorizedAccountIds = null;
        DisableNotAuthorizedAccounts = disableNotAuthorizedAccounts;
    }

    /// <summary>
    /// Delegates to the four-argument constructor with DisableNotAuthorizedAccounts set to false.
    /// </summary>
    public AccountsUpdatedEventArgs(long userId, string error, long[] notAuthorizedAccounts) : this(userId, error,
        notAuthorizedAccounts, false)
    {
    }

    public AccountsUpdatedEventArgs(long userId, string error, long[] notAuthorizedAccountIds,
        bool disableNotAuthorizedAccounts)
    {
        UserId = userId;
        Error = error;
        IsSuccessful = false;
        NotAuthorizedAccountIds = notAuthorizedAccountIds;
        DisableNotAuthorizedAccounts = disableNotAuthorizedAccounts;
    }

    public AccountModel[] AuthorizedAccounts { get; }
    public long[] NotAuthorizedAccountIds { get; }
    public long UserId { get; }
    public bool IsSuccessful { get; }
    public string Error { get; }
    public bool DisableNotAuthorizedAccounts { get; }
}
