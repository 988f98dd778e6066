/*
 * Loads the stored trading API credentials into an editable model, saves them back to the same
 * file, and announces each save through ApiCredentialsUpdatedEvent. The view reports edits through
 * TextChangedCommand, which clears the saved flag and re-checks the save command. Saving writes
 * the file, sets the flag again and publishes the model to other listeners.
 */
using Prism.Commands;
using Prism.Events;
using melveVik.CtraderAccountsModule.Events;
using melveVik.CtraderAccountsModule.Factories;
using melveVik.CtraderAccountsModule.Settings;
using melveVik.SharedModule.Helpers;
using NetUtility;
using melveVik.CtraderAccountsModule.Models;

namespace melveVik.CtraderAccountsModule.ViewModels
{
    public class ApiConfigurationViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly AppData _appData;
        private readonly ApiSettings _apiSettings;

        /// <summary>
        /// Starts true, so the save command is disabled until the user edits a field.
        /// </summary>
        private bool _isSaved = true;

        public ApiConfigurationViewModel(
          IEventAggregator eventAggregator,
          AppData dataDirectory,
          ApiSettings apiSettings)
        {
            _eventAggregator = eventAggregator;
            _appData = dataDirectory;
            _apiSettings = apiSettings;

            // Save builds the same path again, so loading and saving always use one file in the
            // app data directory.
            var path = _appData.GetPath(_apiSettings.CredentialsFileName);
            Model = ApiCredentialsFactory.GetApiCredentials(path);

            RequestNavigateCommand = new DelegateCommand<object>(RequestNavigate);
            SaveCommand = new DelegateCommand(Save, SaveCanExecute);
            TextChangedCommand = new DelegateCommand(() =>
            {
                _isSaved = false;
                SaveCommand.RaiseCanExecuteChanged();
            });
        }

        public DelegateCommand<object> RequestNavigateCommand { get; }
        public DelegateCommand SaveCommand { get; }
        public DelegateCommand TextChangedCommand { get; }

        public ApiCredentialsModel Model { get; set; }

        public string DocumentationLink => _apiSettings.DocumentationUrl;

        private void RequestNavigate(object uriObj)
        {
            // Null or empty values are ignored, so a link with no target opens nothing.
            if (uriObj != null && !string.IsNullOrEmpty(uriObj.ToString()))
            {
                WebUrlOpener.Open(uriObj.ToString());
            }
        }

        private void Save()
        {
            var path = _appData.GetPath(_apiSettings.CredentialsFileName);
            SafeXmlSerializer.Serialize(Model, path);

            _isSaved = true;
            SaveCommand.RaiseCanExecuteChanged();

            _eventAggregator.GetEvent<ApiCredentialsUpdatedEvent>().Publish(Model);
        }

        /// <summary>
        /// This is only re-evaluated when TextChangedCommand or Save raises CanExecuteChanged, not
        /// when the model's fields change. Saving needs unsaved edits plus a non-empty client id,
        /// secret and redirect address.
        /// </summary>
        private bool SaveCanExecute() => !_isSaved && !string.IsNullOrEmpty(Model.ClientId)
                    && !string.IsNullOrEmpty(Model.Secret)
                    && !string.IsNullOrEmpty(Model.RedirectUri);
    }
}
