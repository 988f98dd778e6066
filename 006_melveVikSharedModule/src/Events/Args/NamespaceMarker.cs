/*
 * Keeps the namespace melveVik.SharedModule.Events.Args, which module files import; no event of
 * the shared module carries an args class.
 */
namespace melveVik.SharedModule.Events.Args
{
    internal static class NamespaceMarker
    {
    }
}
