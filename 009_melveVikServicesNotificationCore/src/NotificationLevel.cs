/*
 * Severity of a notification; the user picks which levels are sent.
 */
namespace melveVik.Services.Notification.Core;

public enum NotificationLevel
{
    Info,
    Warning,
    Error
}
