/*
 * Asset record for one trading account, compared by Id, TradingAccountId and case-insensitive
 * Name; DatabaseId and DisplayName play no part.
 */
using System;
using Prism.Mvvm;

namespace melveVik.CtraderAccountsModule.Models
{
    public class AssetModel: BindableBase
    {
        public string DatabaseId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public long Id { get; set; }
        public long TradingAccountId { get; set; }

        public static bool operator !=(AssetModel obj1, AssetModel obj2)
        {
            // Casting to object makes the null test a reference check instead of a recursive call
            // to this operator.
            if ((object)obj1 != null)
            {
                return !obj1.Equals(obj2);
            }
            return (object)obj2 != null;
        }

        public static bool operator ==(AssetModel obj1, AssetModel obj2)
        {
            if ((object)obj1 != null)
            {
                return obj1.Equals(obj2);
            }
            return (object)obj2 == null;
        }

        public override bool Equals(object obj)
        {
            var other = obj as AssetModel;
            return other != null && Equals(other);
        }

        public bool Equals(AssetModel other)
        {
            // Asset 15 named "EUR" on account 2001 equals asset 15 named "eur" on account 2001,
            // but not the same asset on account 2002.
            return other != null 
                   && other.Name.Equals(Name, StringComparison.OrdinalIgnoreCase) 
                   && other.Id == Id 
                   && other.TradingAccountId == TradingAccountId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty));
        }

    }
}
