/*
 * Prism event published after a new theme is applied, carrying its ThemeModel.
 */
using Prism.Events;
using melveVik.Shell.Models;

namespace melveVik.Shell.Events;

public class ThemeChangedEvent : PubSubEvent<ThemeModel>
{
}
