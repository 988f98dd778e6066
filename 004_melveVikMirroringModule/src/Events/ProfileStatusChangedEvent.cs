using melveVik.MirroringModule.Profiles;
using Prism.Events;

namespace melveVik.MirroringModule.Events;
/// <summary>
/// Represents an event that is raised when the status of a profile changes.
/// </summary>
public class ProfileStatusChangedEvent : PubSubEvent<IProfile>
{
}
