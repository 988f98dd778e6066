/*
 * Names the shared module for dependency declarations: nameof(SharedModule.SharedModule) gives
 * "SharedModule", which is also this assembly's name and so the module's name in the catalog.
 */
namespace melveVik.SharedModule
{
    public static class SharedModule
    {
    }
}
