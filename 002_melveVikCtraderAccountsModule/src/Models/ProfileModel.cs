/*
 * Identifies a user profile by UserId alone. Token plays no part in equality or hashing, so two
 * profiles with the same user but different tokens compare equal.
 */
using System;

namespace melveVik.CtraderAccountsModule.Models
{
    public class ProfileModel
    {
        public long UserId { get; set; }
        public TokenModel Token { get; set; }

        #region Overriding equals

        /// <summary>
        /// The object casts keep the null tests as reference checks instead of recursive calls to
        /// these operators.
        /// </summary>
        public static bool operator !=(ProfileModel obj1, ProfileModel obj2)
        {
            if ((object)obj1 == null)
                return (object)obj2 != null;

            return !obj1.Equals(obj2);
        }

        public static bool operator ==(ProfileModel obj1, ProfileModel obj2)
        {
            if ((object)obj1 == null)
                return (object)obj2 == null;

            return obj1.Equals(obj2);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ProfileModel))
                return false;
            return Equals((ProfileModel)obj);
        }

        public bool Equals(ProfileModel other)
        {
            if (other == null)
                return false;

            return UserId == other.UserId;
        }

        public override int GetHashCode()
        {
            // UserId 42 hashes to 544 + 42 = 586.
            return 17 + (17 * 31 + UserId.GetHashCode());
        }

        #endregion

    }
}
