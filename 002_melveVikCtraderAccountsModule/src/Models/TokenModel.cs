/*
 * Holds an access token, a refresh token, an expiry and a user id. Two tokens are equal when their
 * access tokens match, ignoring case. The refresh token, expiry and user id play no part in
 * equality.
 */
using Prism.Mvvm;
using System;

namespace melveVik.CtraderAccountsModule.Models
{
    public class TokenModel : BindableBase
    {

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset ExpiresIn { get; set; }
        public long UserId { get; set; }

        public static bool operator !=(TokenModel obj1, TokenModel obj2) => !Equals(obj1, obj2);

        public static bool operator ==(TokenModel obj1, TokenModel obj2) => Equals(obj1, obj2);

        public override bool Equals(object obj)
        {
            if (obj is not TokenModel)
            {
                return false;
            }

            // The type test above has already passed, so this cast can't fail.
            return Equals((TokenModel)obj);
        }

        public bool Equals(TokenModel other)
        {
            // This null test uses the overloaded operator, which returns false through
            // object.Equals without calling back into this method.
            if (other == null)
            {
                return false;
            }

            return string.Equals(AccessToken, other.AccessToken, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return 17 + 17 * 31 + (!string.IsNullOrEmpty(AccessToken) ? StringComparer.OrdinalIgnoreCase.GetHashCode(AccessToken) : 0);
        }
    }
}
