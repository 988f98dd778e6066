/*
 * Opens the column colour dialog for a settings object. The callback gets OK after the colours
 * were saved, Cancel otherwise.
 */
using System;
using System.Configuration;
using melveVik.SharedModule.Dialogs;
using Prism.Services.Dialogs;

namespace melveVik.SharedModule.Extensions
{
    public static class DialogServiceExtensions
    {
        public static void ShowColumnColorSettingsDialog(this IDialogService dialogService, ApplicationSettingsBase settings,
            string title, Action<IDialogResult> callback)
        {
            dialogService.ShowDialog(nameof(ColumnColorSettingsDialog), new DialogParameters
            {
                { "Settings", settings },
                { "Title", title }
            }, callback);
        }
    }
}
