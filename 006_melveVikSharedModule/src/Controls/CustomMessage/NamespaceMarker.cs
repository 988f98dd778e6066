/*
 * Keeps the namespace melveVik.SharedModule.Controls.CustomMessage, which module files import;
 * messages are shown through CustomDialogCoordinator.
 */
namespace melveVik.SharedModule.Controls.CustomMessage
{
    internal static class NamespaceMarker
    {
    }
}
