/*
 * Bindable record for one trading account, built from an API Account by FromAccount and then
 * edited by the screens. Most display properties raise change notices through SetProperty, while
 * Id, IsLive, UserId and the lists are plain. Categories drives CategoriesString, a comma-joined
 * name list rebuilt when the collection changes. Equality and hashing use only Id, but
 * Equals(object) and the operators also demand the exact runtime type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OpenAPI.Models;
using Prism.Mvvm;
using Mode = OpenAPI.Net.Helpers.Mode;
using ProtoOAAccountType = OpenAPI.Net.ProtoOAAccountType;

namespace melveVik.CtraderAccountsModule.Models
{
    public class AccountModel : BindableBase, IEquatable<AccountModel>
    {
        private long _depositAssetId;
        private long _maxLeverage;
        private long _leverageInCents;
        private long _number;
        private BrokerModel _brokerModel;
        private ProfileModel _profileModel;
        /// <summary>
        /// Set on the field directly, so this first collection gets no CollectionChanged handler
        /// and CategoriesString stays null until the Categories setter runs.
        /// </summary>
        private ObservableCollection<CategoryModel> _categories = new ObservableCollection<CategoryModel>();
        private string _categoriesString;
        private string _status;
        private string _brokerName;
        private string _depositAssetDatabaseId;
        private string _alias;
        private bool _isDeleted;
        private bool _isActive;
        private bool _swapFree;
        private decimal _balance;
        private ProtoOAAccountType _type;
        public long Id { get; set; }

        public long Number
        {
            get => _number;
            set => SetProperty(ref _number, value);
        }

        public string Alias
        {
            get => _alias;
            set => SetProperty(ref _alias, value);
        }

        public bool IsLive { get; set; }
        public DateTimeOffset RegistrationTime { get; set; }

        public long MaxLeverage
        {
            get => _maxLeverage;
            set => SetProperty(ref _maxLeverage, value);
        }

        public long LeverageInCents
        {
            get => _leverageInCents;
            set => SetProperty(ref _leverageInCents, value);
        }

        public decimal Balance
        {
            get => _balance;
            set => SetProperty(ref _balance, value);
        }

        public bool IsDeleted
        {
            get => _isDeleted;
            set => SetProperty(ref _isDeleted, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public bool SwapFree
        {
            get => _swapFree;
            set => SetProperty(ref _swapFree, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public string BrokerName
        {
            get => _brokerName;
            set => SetProperty(ref _brokerName, value);
        }

        public string DepositAssetDatabaseId
        {
            get => _depositAssetDatabaseId;
            set => SetProperty(ref _depositAssetDatabaseId, value);
        }

        public ProtoOAAccountType Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public long UserId { get; set; }
        public List<SymbolModel> Symbols { get; set; }
        public List<HistoricalTradeModel> Trades { get; set; } = new List<HistoricalTradeModel>();
        public List<AssetModel> Assets { get; set; }

        public long DepositAssetId
        {
            get => _depositAssetId;
            set => SetProperty(ref _depositAssetId, value);
        }

        public List<TransactionModel> Transactions { get; set; } = new List<TransactionModel>();

        /// <summary>
        /// SetProperty compares through BrokerModel.Equals, so assigning another broker with the
        /// same name in any case keeps the old instance and raises nothing.
        /// </summary>
        public BrokerModel BrokerModel
        {
            set => SetProperty(ref _brokerModel, value);
            get => _brokerModel;
        }

        /// <summary>
        /// Same rule as BrokerModel: an assigned profile with the same UserId counts as unchanged,
        /// and the old instance stays.
        /// </summary>
        public ProfileModel ProfileModel
        {
            set => SetProperty(ref _profileModel, value);
            get => _profileModel;
        }

        public ObservableCollection<CategoryModel> Categories
        {
            set
            {
                SetProperty(ref _categories, value);

                // Assigning null leaves CategoriesString at its last text.
                if (_categories == null) return;

                SetCategoriesString();
                // Adds and removals now rebuild CategoriesString; renaming an item inside the
                // collection does not fire this event.
                _categories.CollectionChanged += (sender, args) => SetCategoriesString();
            }
            get => _categories;
        }

        public string CategoriesString
        {
            set => SetProperty(ref _categoriesString, value);
            get => _categoriesString;
        }

        /// <summary>
        /// Recomputed on each read from IsLive, which raises no change notice.
        /// </summary>
        public Mode Mode => IsLive ? Mode.Live : Mode.Demo;

        /// <summary>
        /// Finds the asset whose Id equals DepositAssetId and gives null when none matches; Assets
        /// must be non-null, or LINQ throws ArgumentNullException.
        /// </summary>
        public AssetModel DepositAssetModel => Assets.FirstOrDefault(iAsset => iAsset.Id == DepositAssetId);

        public void SetCategoriesString()
        {
            // Categories named "FX" and "Gold" give "FX, Gold"; an empty collection gives an empty
            // string.
            CategoriesString = string.Join(", ", _categories.Select(iCategory => iCategory.Name));
        }

        public void ChangeCategoryName(CategoryModel category)
        {
            // Matches by CategoryModel equality, that is by nonzero Id, so the passed object may
            // be a separate copy; First throws InvalidOperationException when nothing matches,
            // including for Id 0.
            var accountCategory = Categories.First(iCategory => iCategory == category);
            accountCategory.Name = category.Name;
            // This notice is for Categories; CategoriesString is rebuilt only by
            // SetCategoriesString or a collection change.
            RaisePropertyChanged(nameof(Categories));
        }

        /// <summary>
        /// Typed comparison by Id with no type check, so an AccountSelectionModel with the same Id
        /// compares equal here.
        /// </summary>
        public bool Equals(AccountModel? other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Id == other.Id;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Exact type test: an AccountModel and an AccountSelectionModel, both with Id 5, are
            // unequal through this overload and through ==, though Equals(AccountModel) says true.
            if (obj.GetType() != GetType())
                return false;

            return Equals((AccountModel)obj);
        }

        public override int GetHashCode() => Id.GetHashCode();

        public static bool operator ==(AccountModel left, AccountModel right) => Equals(left, right);

        public static bool operator !=(AccountModel left, AccountModel right) => !Equals(left, right);

        public static AccountModel FromAccount(Account account, ProfileModel profile)
        {
            // Every account built here starts with IsActive set, and BrokerModel and BrokerName
            // both take the trader's broker name. Each asset gets DatabaseId "{AssetId}_{account
            // Id}", so asset 15 on account 2001 becomes "15_2001".
            var accountModel = new AccountModel
            {
                UserId = profile.UserId,
                ProfileModel = profile,
                Id = account.Id,
                Number = account.Trader.TraderLogin,
                Assets = account.Assets.Select(asset => new AssetModel
                    {
                        DatabaseId = $"{asset.AssetId}_{account.Id}",
                        Name = asset.Name,
                        DisplayName = asset.DisplayName,
                        Id = asset.AssetId,
                        TradingAccountId = account.Id
                    }
                ).ToList(),
                IsLive = account.IsLive,
                RegistrationTime = account.RegistrationTime,
                MaxLeverage = account.Trader.MaxLeverage,
                SwapFree = account.Trader.SwapFree,
                DepositAssetId = account.DepositAsset.AssetId,
                LeverageInCents = account.Trader.LeverageInCents,
                BrokerModel = new BrokerModel { Name = account.Trader.BrokerName },
                Type = account.Trader.AccountType,
                BrokerName = account.Trader.BrokerName,
                Balance = account.Balance,
                IsActive = true
            };

            // Built after the initializer because each symbol needs accountModel.Assets, which
            // exists only once the object is created.
            accountModel.Symbols = account.Symbols
                .Select(symbol => SymbolModel.FromSymbol(symbol, account.Id, accountModel.Assets))
                .ToList();

            return accountModel;
        }
    }
}
