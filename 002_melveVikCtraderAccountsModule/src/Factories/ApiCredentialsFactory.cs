/*
 * Loads stored API credentials from an XML file. A missing file, or a read or parse failure, gives
 * a model whose only value is the default redirect URL.
 */
using melveVik.CtraderAccountsModule.Models;
using melveVik.CtraderAccountsModule.Settings;
using NetUtility;
using System;
using System.IO;
using System.Xml;

namespace melveVik.CtraderAccountsModule.Factories
{
    public static class ApiCredentialsFactory
    {
        public static ApiCredentialsModel GetApiCredentials(string filePath)
        {
            var apiSettings = new ApiSettings();
            var credentials = new ApiCredentialsModel()
            {
                RedirectUri = apiSettings.DefaultRedirectUrl,
            };

            if (File.Exists(filePath))
            {
                try
                {
                    // On success the loaded model replaces the default one entirely, so the
                    // redirect URI comes from the file.
                    credentials = SafeXmlSerializer.Deserialize<ApiCredentialsModel>(filePath);
                }
                catch (Exception ex)
                {
                    // Only these three exception types fall back to the default model; any other
                    // exception is rethrown.
                    if (ex is InvalidOperationException or IOException or XmlException)
                    {
                        return credentials;
                    }

                    throw;
                }
            }

            return credentials;
        }
    }
}
