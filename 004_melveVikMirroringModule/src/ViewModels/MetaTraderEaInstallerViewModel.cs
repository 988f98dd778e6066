/*
 * Drives the screen that installs the MetaTrader mirroring expert advisors into local terminals
 * and opens the folder that holds them. Both commands work from the application data directory.
 * Install gives MtEaInstaller that directory and the application name and reports the outcome in
 * dialogs, while OpenFolder copies the expert files there before opening them.
 */
using melveVik.MirroringModule.Utils;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using melveVik.SharedModule.Models;
using MahApps.Metro.Controls.Dialogs;
using NetUtility;
using Prism.Commands;
using System.Diagnostics;
using System.IO;

namespace melveVik.MirroringModule.ViewModels;

public class MetaTraderEaInstallerViewModel : ViewModelBase
{
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly AppInfoModel _appInfoModel;
    private readonly AppData _appData;

    public MetaTraderEaInstallerViewModel(
        CustomDialogCoordinator dialogCoordinator,
        AppInfoModel appInfoModel,
        AppData appData)
    {
        _dialogCoordinator = dialogCoordinator;
        _appInfoModel = appInfoModel;
        _appData = appData;

        InstallCommand = new DelegateCommand(Install);
        OpenFolderCommand = new DelegateCommand(OpenFolder);
    }

    public DelegateCommand InstallCommand { get; set; }

    public DelegateCommand OpenFolderCommand { get; set; }

    private async void Install()
    {
        ProgressDialogController dialogController = await _dialogCoordinator.ShowProgressAsync("Installing MetaTrader EA(s)", "Please wait...", false);

        try
        {
            int installationResult = await MtEaInstaller.Install(_appData.DirectoryPath, _appInfoModel.Name);

            await dialogController.CloseAsync();

            // A positive result counts as success, and zero or less gets the message covering both
            // an up-to-date install and no terminal being found.
            if (installationResult > 0)
                await _dialogCoordinator.ShowMessageAsync(this, "Installation Finished", "The MetaTrader mirroring EA(s) are installed successfully on all of your MetaTrader terminals", MessageDialogStyle.Affirmative);
            else await _dialogCoordinator.ShowMessageAsync(this, "Error", "Either the current version of EA(s) are installed already on all of your MetaTrader terminals or there is no installed MetaTrader terminal on your system", MessageDialogStyle.Affirmative);
        }
        finally
        {
            // Closes the progress dialog if the install throws before the normal close, so it does
            // not stay on screen.
            if (dialogController.IsOpen) await dialogController.CloseAsync();
        }
    }

    private async void OpenFolder()
    {
        await MtEaInstaller.CopyExpertFilesToDataFolder(_appData.DirectoryPath);

        // UseShellExecute lets the system open the MtExperts folder as a folder. The copy is
        // awaited first, so the files are there when it opens.
        ProcessStartInfo startInfo = new(Path.Combine(_appData.DirectoryPath, "MtExperts")) { UseShellExecute = true };
        Process.Start(startInfo);
    }
}
