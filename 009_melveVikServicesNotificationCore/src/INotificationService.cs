/*
 * Sends a notification message of a given level to whatever channel an implementation targets.
 */
using System.Threading.Tasks;

namespace melveVik.Services.Notification.Core;

public interface INotificationService
{
    Task Send(string message, NotificationLevel level);
}
