/*
 * Runs at startup as an on-start scheduled task: it shows a progress dialog, awaits
 * MtEaInstaller.Install with the app data directory and application name, then closes the dialog.
 */
using System.Threading.Tasks;
using melveVik.MirroringModule.Utils;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Models;
using MahApps.Metro.Controls.Dialogs;
using NetUtility;
using ScheduledTasks;

namespace melveVik.MirroringModule.ScheduledTasks;

public class MtEaInstallerTask : IOnStartScheduledTask
{
    private readonly AppInfoModel _appInfoModel;
    private readonly AppData _appData;
    private readonly CustomDialogCoordinator _dialogCoordinator;

    public MtEaInstallerTask(CustomDialogCoordinator dialogCoordinator, AppInfoModel appInfoModel, AppData appData)
    {
        _dialogCoordinator = dialogCoordinator;
        _appInfoModel = appInfoModel;
        _appData = appData;
    }

    public async Task Execute()
    {
        var dialogController = await _dialogCoordinator.ShowProgressAsync("Installing MetaTrader EA(s)", "Please wait...");

        try
        {
            await MtEaInstaller.Install(_appData.DirectoryPath, _appInfoModel.Name);
        }
        finally
        {
            // The finally block runs even when installation throws, so the dialog is closed while
            // the exception still propagates; the IsOpen check skips closing a dialog that is
            // already closed.
            if (dialogController.IsOpen)
            {
                await dialogController.CloseAsync();
            }
        }
    }
}
