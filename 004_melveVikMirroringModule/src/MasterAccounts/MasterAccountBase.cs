/*
 * Common base for master accounts: an abstract profile name plus a database id, with Prism change
 * notification.
 */
using Prism.Mvvm;

namespace melveVik.MirroringModule.MasterAccounts;

public abstract class MasterAccountBase : BindableBase, IMasterAccount
{
    public abstract string ProfileName { get; set; }

    public long DatabaseId { get; set; }
}
