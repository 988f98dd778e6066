/*
 * Gives the About page the application info model and a command that opens whatever link is passed
 * as the command parameter.
 */
using Prism.Commands;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Models;

namespace melveVik.Shell.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public AboutViewModel(AppInfoModel model)
        {
            Model = model;
            RequestNavigateCommand = new DelegateCommand<object>(RequestNavigate);
        }

        public DelegateCommand<object> RequestNavigateCommand { get; }

        public AppInfoModel Model { get; }

        /// <summary>
        /// A null parameter or an empty ToString text is ignored; any other text is handed to
        /// WebUrlOpener.
        /// </summary>
        private void RequestNavigate(object uriObj)
        {
            if (uriObj != null && !string.IsNullOrEmpty(uriObj.ToString())) NetUtility.WebUrlOpener.Open(uriObj.ToString());
        }
    }
}
