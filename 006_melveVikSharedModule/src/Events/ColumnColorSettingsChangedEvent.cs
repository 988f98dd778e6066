/*
 * Published after column colours were saved, with the type of the settings class that changed, so
 * each view reloads only its own settings.
 */
using System;
using Prism.Events;

namespace melveVik.SharedModule.Events
{
    public class ColumnColorSettingsChangedEvent : PubSubEvent<Type>
    {
    }
}
