/*
 * Exposes four read-only, application-scoped strings, each returning the configured value or, when
 * the config has none, its attribute default. Because they are application-scoped and have no
 * setters, user code cannot change and save them per user.
 */
using System.Configuration;

namespace melveVik.CtraderAccountsModule.Settings
{
    public class ApiSettings : ApplicationSettingsBase
    {
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://api.raltato.com/redirects/")]
        public string DefaultRedirectUrl => (string)this["DefaultRedirectUrl"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://docs.raltato.com/melvevik/ctrader/open-api-configuration/")]
        public string DocumentationUrl => (string)this["DocumentationUrl"];

        /// <summary>
        /// Only a bare file name is held here; any directory is chosen by whoever uses it.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("open_api_credentials")]
        public string CredentialsFileName => (string)this["CredentialsFileName"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("ctrader.com")]
        public string CookiesSiteUrl => (string)this["CookiesSiteUrl"];
    }
}
