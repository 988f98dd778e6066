/*
 * Only an IsLive value of false gives Demo; every other value gives Live.
 */
using melveVik.CtraderAccountsModule.Models;
using OpenAPI.Net.Helpers;

namespace melveVik.CtraderAccountsModule.Extensions
{
    public static class AccountExtensions
    {
        public static Mode GetMode(this AccountModel account)
        {
            if (account.IsLive == false)
            {
                return Mode.Demo;
            }

            return Mode.Live;
        }
    }
}
