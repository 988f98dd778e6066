/*
 * Bindable API sign-in settings whose setters normalise input before storing it. IsConfigured
 * reports whether all three values are present, and GetApiCredentials passes on the client id and
 * secret.
 */
using System.Xml.Serialization;
using MvvmTools.Utility;
using OpenAPI.Models;
using melveVik.SharedModule.Helpers;

namespace melveVik.CtraderAccountsModule.Models
{
    public class ApiCredentialsModel : Bindable
    {
        private string _clientId;

        public string ClientId
        {
            get => _clientId;
            set
            {
                SetProperty(ref _clientId, value.RemoveStringWhitespace());
            }
        }

        private string _secret;

        public string Secret
        {
            get => _secret;
            set
            {
                SetProperty(ref _secret, value.RemoveStringWhitespace());
            }
        }

        private string _redirectUri;

        public string RedirectUri { 
            get => _redirectUri;
            set
            {
                // Trim throws NullReferenceException on null, so this setter needs a non-null
                // string.
                SetProperty(ref _redirectUri, value.Trim());
            }
        }
        
        /// <summary>
        /// Computed from the other three values, so it is left out of XML serialization.
        /// </summary>
        [XmlIgnore]
        public bool IsConfigured
        {
            get
            {
                return !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(Secret) &&
                       !string.IsNullOrEmpty(RedirectUri);
            }
        }

        public ApiCredentials GetApiCredentials()
        {
            // RedirectUri is not copied into the result.
            return new ApiCredentials()
            {
                ClientId = ClientId,
                Secret = Secret
            };
        }
    }
}
