/*
 * Exception type with a message-only constructor and a message-plus-inner-exception constructor,
 * both passed straight to the base Exception.
 */
namespace melveVik.CtraderAccountsModule.Exceptions;

public class AccountAuthorizationFailedException : Exception
{
    public AccountAuthorizationFailedException(string message) : base(message)
    {
    }

    public AccountAuthorizationFailedException(string message, Exception exception) : base(message, exception)
    {
    }
}
