/*
 * Closing a progress dialog that is already closed (or was never opened) throws, so callers that
 * cannot know its state close it through CloseSafeAsync.
 */
using System.Threading.Tasks;
using MahApps.Metro.Controls.Dialogs;

namespace melveVik.SharedModule.Extensions
{
    public static class ProgressDialogControllerExtensions
    {
        public static async Task CloseSafeAsync(this ProgressDialogController controller)
        {
            if (controller != null && controller.IsOpen)
            {
                await controller.CloseAsync();
            }
        }
    }
}
