/*
 * Stores one user-scoped GridLength; with nothing saved, the string default 350 is converted to a
 * GridLength by its type converter.
 */
using System.Configuration;
using System.Windows;

namespace melveVik.CtraderAccountsModule.Settings
{
    public class AccountInfoBoxSettings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        [DefaultSettingValueAttribute("350")]
        public GridLength Width
        {
            get { return (GridLength)this["Width"]; }
            set { this["Width"] = value; }
        }
    }
}
