/*
 * The shared module: registers the column colour dialog with the dialog service. The shared
 * types the other modules inject (launcher collections, CustomDialogCoordinator, AppInfoModel) are
 * registered by the shell, because the shell window needs them before any module is loaded.
 */
using melveVik.SharedModule.Dialogs;
using Prism.Ioc;
using Prism.Modularity;

namespace melveVik.SharedModule
{
    public class Module : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterDialog<ColumnColorSettingsDialog, ColumnColorSettingsDialogViewModel>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
