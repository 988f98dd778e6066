/*
 * Bindable broker record whose identity is its name, compared ignoring case; both operators and
 * Equals(object) end in Equals(BrokerModel).
 */
using System;
using Prism.Mvvm;

namespace melveVik.CtraderAccountsModule.Models
{
    public class BrokerModel: BindableBase
    {
        private string _name;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        #region Overriding equals

        /// <summary>
        /// The object casts keep the null tests as reference checks, so they do not re-enter this
        /// operator.
        /// </summary>
        public static bool operator !=(BrokerModel obj1, BrokerModel obj2)
        {
            if ((object)obj1 == null)
                return (object)obj2 != null;

            return !obj1.Equals(obj2);
        }

        public static bool operator ==(BrokerModel obj1, BrokerModel obj2)
        {
            if ((object)obj1 == null)
                return (object)obj2 == null;

            return obj1.Equals(obj2);
        }

        public override bool Equals(object obj)
        {
            if(!(obj is BrokerModel))
                return false;
            return Equals((BrokerModel)obj);
        }

        public bool Equals(BrokerModel other)
        {
            if (other == null)
                return false;

            // Under this comparison, "ABC" and "abc" are the same broker.
            return Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Adds 544 to the name's case-insensitive hash code, or yields 544 when Name is null or empty.
            return 17 + (17 * 31 + (!string.IsNullOrEmpty(Name) ? StringComparer.OrdinalIgnoreCase.GetHashCode(Name) : 0));
        }

        #endregion

    }
}
