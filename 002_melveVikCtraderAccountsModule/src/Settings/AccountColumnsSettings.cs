/*
 * Keeps one user-scoped colour entry for each account table column, with separate entries for the
 * yes and no states of the swap-free, live and active values and for the hedged, netted and
 * spread-betting types. Every property reads and writes the inherited settings indexer under a key
 * equal to its own name, so a stored user value is returned when one exists. The constructor fills
 * each entry that reads as null with a default display name, property name and brush, then saves.
 * As a result, no instance it hands out has a null entry.
 */
using System.Configuration;
using melveVik.SharedModule.Models;
using ColorHelper;

namespace melveVik.CtraderAccountsModule.Settings
{
    /// <summary>
    /// Each instance reads its values through ApplicationSettingsBase, and the constructor below is
    /// the first place those values are read.
    /// </summary>
    public class AccountColumnsSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// UserScopedSetting makes each property writable and saved per Windows user. The indexer
        /// throws for a key that matches no attributed property, so a key and its property name
        /// must always be renamed together.
        /// </summary>
        [UserScopedSetting]
        public ColumnColorModel HedgedType
        {
            // The as cast yields null instead of throwing when the stored object is not a
            // ColumnColorModel. The constructor treats any null as a missing entry.
            get { return this["HedgedType"] as ColumnColorModel; } 
            set { this["HedgedType"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel NettedType
        {
            get { return this["NettedType"] as ColumnColorModel; }
            set { this["NettedType"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel SpreadBettingType
        {
            get { return this["SpreadBettingType"] as ColumnColorModel; }
            set { this["SpreadBettingType"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel Id
        {
            get { return this["Id"] as ColumnColorModel; } 
            set { this["Id"] = value; } 
        }

        [UserScopedSetting]
        public ColumnColorModel Number
        {
            get { return this["Number"] as ColumnColorModel; }
            set { this["Number"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel Broker
        {
            get { return this["Broker"] as ColumnColorModel; } 
            set { this["Broker"] = value; } 
        }

        [UserScopedSetting]
        public ColumnColorModel Category
        {
            get { return this["Category"] as ColumnColorModel; } 
            set { this["Category"] = value; } 
        }

        [UserScopedSetting]
        public ColumnColorModel Balance
        {
            get { return this["Balance"] as ColumnColorModel; } 
            set { this["Balance"] = value; } 
        }

        [UserScopedSetting]
        public ColumnColorModel ProfileId
        {
            get { return this["ProfileId"] as ColumnColorModel; } 
            set { this["ProfileId"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel Leverage
        {
            get { return this["Leverage"] as ColumnColorModel; }
            set { this["Leverage"] = value; }
        }

        /// <summary>
        /// SwapFree, Live and Active each have a Yes and a No entry, so the two values of those
        /// columns can be coloured independently.
        /// </summary>
        [UserScopedSetting]
        public ColumnColorModel SwapFreeYes
        {
            get { return this["SwapFreeYes"] as ColumnColorModel; }
            set { this["SwapFreeYes"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel SwapFreeNo
        {
            get { return this["SwapFreeNo"] as ColumnColorModel; }
            set { this["SwapFreeNo"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel LiveYes
        {
            get { return this["LiveYes"] as ColumnColorModel; }
            set { this["LiveYes"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel ActiveYes
        {
            get { return this["ActiveYes"] as ColumnColorModel; }
            set { this["ActiveYes"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel ActiveNo
        {
            get { return this["ActiveNo"] as ColumnColorModel; }
            set { this["ActiveNo"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel LiveNo
        {
            get { return this["LiveNo"] as ColumnColorModel; }
            set { this["LiveNo"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel RegistrationTime
        {
            get { return this["RegistrationTime"] as ColumnColorModel; }
            set { this["RegistrationTime"] = value; }
        }

        [UserScopedSetting]
        public ColumnColorModel DepositAsset
        {
            get { return this["DepositAsset"] as ColumnColorModel; }
            set { this["DepositAsset"] = value; }
        }

        /// <summary>
        /// Entries already holding a value are left untouched; only those that read as null get a
        /// default, and each check is independent of the others.
        /// </summary>
        public AccountColumnsSettings()
        {
            if (Id == null)
                Id = new ColumnColorModel { Name = "ID", PropertyName = "Id", Brush = BrushTools.GetBrushFromHex("#FFF5DEB3") };
            if (Number == null)
                Number = new ColumnColorModel { Name = "Number", PropertyName = "Number", Brush = BrushTools.GetBrushFromHex("#FF20B2AA") };
            if (ProfileId == null)
                ProfileId = new ColumnColorModel { Name = "Profile ID", PropertyName = "ProfileId", Brush = BrushTools.GetBrushFromHex("#FFFF6347") };
            if (Broker == null)
                Broker = new ColumnColorModel { Name = "Broker", PropertyName = "Broker", Brush = BrushTools.GetBrushFromHex("#FFFF69B4") };
            // Name and PropertyName are separate strings. They differ here and for entries such as
            // ProfileId, while PropertyName always equals the settings key, so matching code
            // should use PropertyName.
            if (HedgedType == null)
                HedgedType = new ColumnColorModel { Name = "Hedged Live", PropertyName = "HedgedType", Brush = BrushTools.GetBrushFromHex("#FF32CD32") };
            if (NettedType == null)
                NettedType = new ColumnColorModel { Name = "Netted Type", PropertyName = "NettedType", Brush = BrushTools.GetBrushFromHex("#FF5F9EA0") };
            if (SpreadBettingType == null)
                SpreadBettingType = new ColumnColorModel { Name = "Spread Betting Type", PropertyName = "SpreadBettingType", Brush = BrushTools.GetBrushFromHex("#FF5F3EA0") };
            if (Category == null)
                Category = new ColumnColorModel { Name = "Category", PropertyName = "Category", Brush = BrushTools.GetBrushFromHex("#FFFFFACD") };
            if (DepositAsset == null)
                DepositAsset = new ColumnColorModel { Name = "Deposit Asset", PropertyName = "DepositAsset", Brush = BrushTools.GetBrushFromHex("#FFFFD700") };
            if (RegistrationTime == null)
                RegistrationTime = new ColumnColorModel { Name = "Registration Time", PropertyName = "RegistrationTime", Brush = BrushTools.GetBrushFromHex("#FFFA8072") };
            if (Leverage == null)
                Leverage = new ColumnColorModel { Name = "Leverage", PropertyName = "Leverage", Brush = BrushTools.GetBrushFromHex("#FF40E0D0") };
            // HedgedType and the three Yes entries share one default hex value, and the three No
            // entries share another. By default, those states therefore look the same across
            // columns.
            if (SwapFreeYes == null)
                SwapFreeYes = new ColumnColorModel { Name = "Swap Free Yes", PropertyName = "SwapFreeYes", Brush = BrushTools.GetBrushFromHex("#FF32CD32") };
            if (SwapFreeNo == null)
                SwapFreeNo = new ColumnColorModel { Name = "Swap Free No", PropertyName = "SwapFreeNo", Brush = BrushTools.GetBrushFromHex("#FF808080") };
            if (LiveYes == null)
                LiveYes = new ColumnColorModel { Name = "Live Yes", PropertyName = "LiveYes", Brush = BrushTools.GetBrushFromHex("#FF32CD32") };
            if (LiveNo == null)
                LiveNo = new ColumnColorModel { Name = "Live No", PropertyName = "LiveNo", Brush = BrushTools.GetBrushFromHex("#FF808080") };
            if (ActiveYes == null)
                ActiveYes = new ColumnColorModel { Name = "Active Yes", PropertyName = "ActiveYes", Brush = BrushTools.GetBrushFromHex("#FF32CD32") };
            if (ActiveNo == null)
                ActiveNo = new ColumnColorModel { Name = "Active No", PropertyName = "ActiveNo", Brush = BrushTools.GetBrushFromHex("#FF808080") };
            if (Balance == null)
                Balance = new ColumnColorModel { Name = "Balance", PropertyName = "Balance", Brush = BrushTools.GetBrushFromHex("#00FFFFFF") };
            // Save runs on every construction, even when nothing was filled in. It writes all
            // user-scoped values back, so newly assigned defaults are kept for later runs.
            Save();
        }
    }
}
