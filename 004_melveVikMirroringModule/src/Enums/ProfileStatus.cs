/*
 * Run state of a profile: stopped, running or disabled.
 */
namespace melveVik.MirroringModule.Enums;

public enum ProfileStatus
{
    Stopped,
    Running,
    Disabled
}
