/*
 * Stores one colour model per profile grid column as a user-scoped application setting, each read
 * and written through the settings indexer under a key equal to its property name. The constructor
 * fills in a default model only where no usable value comes back, then saves at once. A first run
 * therefore writes every default out, and later runs keep whatever the user stored.
 */
using melveVik.SharedModule.Models;
using ColorHelper;
using System.Configuration;

namespace melveVik.MirroringModule.Settings
{
    public class ProfileColumnsSettings : ApplicationSettingsBase
    {
        public ProfileColumnsSettings()
        {
            // Each ??= reads through the getter first, so a stored value wins. The default is
            // built only when the indexer yields null, which includes a stored value that is not a
            // ColumnColorModel, because the getter casts with as.
            Name ??= new ColumnColorModel()
            {
                Name = "Name",
                PropertyName = nameof(Name),
                Brush = BrushTools.GetBrushFromHex("#FFFF69B4")
            };
            Type ??= new ColumnColorModel()
            {
                Name = "Type",
                PropertyName = nameof(Type),
                Brush = BrushTools.GetBrushFromHex("#FFFF21B4")
            };
            MasterAccountNumber ??= new ColumnColorModel()
            {
                Name = "Master Account #",
                PropertyName = nameof(MasterAccountNumber),
                Brush = BrushTools.GetBrushFromHex("#FFF5DEB3")
            };
            SlaveAccountsNumber ??= new ColumnColorModel()
            {
                Name = "Slave Accounts #",
                PropertyName = nameof(SlaveAccountsNumber),
                Brush = BrushTools.GetBrushFromHex("#FF20B2AA")
            };
            StatusRunning ??= new ColumnColorModel()
            {
                Name = "Status Running",
                PropertyName = nameof(StatusRunning),
                Brush = BrushTools.GetBrushFromHex("#FF32CD32")
            };
            StatusStopped ??= new ColumnColorModel()
            {
                Name = "Status Stopped",
                PropertyName = nameof(StatusStopped),
                Brush = BrushTools.GetBrushFromHex("#FF808080")
            };
            StatusDisabled ??= new ColumnColorModel()
            {
                Name = "Status Disabled",
                PropertyName = nameof(StatusDisabled),
                Brush = BrushTools.GetBrushFromHex("#8B0000")
            };

            // Save runs on every construction, so the defaults filled in above are persisted
            // immediately, and values that were already stored are written back as they are.
            Save();
        }

        /// <summary>
        /// The indexer key string must stay equal to the property name, because
        /// ApplicationSettingsBase finds a setting by its property name. The PropertyName in each
        /// default is the same string, taken from nameof.
        /// </summary>
        [UserScopedSetting]
        public ColumnColorModel Name
        {
            get => this["Name"] as ColumnColorModel;
            set => this["Name"] = value;
        }

        [UserScopedSetting]
        public ColumnColorModel Type
        {
            get => this["Type"] as ColumnColorModel;
            set => this["Type"] = value;
        }

        [UserScopedSetting]
        public ColumnColorModel MasterAccountNumber
        {
            get => this["MasterAccountNumber"] as ColumnColorModel;
            set => this["MasterAccountNumber"] = value;
        }

        [UserScopedSetting]
        public ColumnColorModel SlaveAccountsNumber
        {
            get => this["SlaveAccountsNumber"] as ColumnColorModel;
            set => this["SlaveAccountsNumber"] = value;
        }

        [UserScopedSetting]
        public ColumnColorModel StatusRunning
        {
            get => this["StatusRunning"] as ColumnColorModel;
            set => this["StatusRunning"] = value;
        }

        [UserScopedSetting]
        public ColumnColorModel StatusStopped
        {
            get => this["StatusStopped"] as ColumnColorModel;
            set => this["StatusStopped"] = value;
        }

        [UserScopedSetting]
        public ColumnColorModel StatusDisabled
        {
            get => this["StatusDisabled"] as ColumnColorModel;
            set => this["StatusDisabled"] = value;
        }
    }
}
