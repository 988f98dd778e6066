/*
 * Bindable category with a name and a selection flag, identified by a nonzero Id; operators and
 * Equals(object) all end in Equals(CategoryModel).
 */
using System;
using Prism.Mvvm;

namespace melveVik.CtraderAccountsModule.Models
{
    public class CategoryModel : BindableBase
    {
        /// <summary>
        /// Plain property: changing it raises no notice and alters the hash.
        /// </summary>
        public int Id { get; set; }

        private string _name;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        #region Overriding equals

        public static bool operator !=(CategoryModel obj1, CategoryModel obj2)
        {
            if ((object)obj1 == null)
                return (object)obj2 != null;

            return !obj1.Equals(obj2);
        }

        public static bool operator ==(CategoryModel obj1, CategoryModel obj2)
        {
            if ((object)obj1 == null)
                return (object)obj2 == null;

            return obj1.Equals(obj2);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is CategoryModel))
                return false;
            return Equals((CategoryModel)obj);
        }

        public bool Equals(CategoryModel other)
        {
            // Id 0 marks a category that equals nothing, not even itself, so c == c is false for a
            // category with Id 0.
            if (other == null || Id == 0 || other.Id == 0)
                return false;

            return Id == other.Id;
        }

        public override int GetHashCode()
        {
            // Id 5 hashes to 17 + 527 + 5 = 549, and every Id-0 category shares 544.
            return 17 + (17 * 31 + Id.GetHashCode());
        }

        #endregion

    }
}
