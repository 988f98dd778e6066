/*
 * Email notification levels: none, errors only, or all.
 */
namespace melveVik.MirroringModule.Enums;

public enum EmailNotificationLevel
{
    None = 0,
    Errors = 1,
    All = 2
}
