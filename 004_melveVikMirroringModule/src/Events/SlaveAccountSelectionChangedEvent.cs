/*
 * Prism pub/sub event whose payload is the current selection of ISlaveAccount objects.
 */
using melveVik.MirroringModule.SlaveAccounts;
using Prism.Events;
using System.Collections.Generic;

namespace melveVik.MirroringModule.Events
{
    public class SlaveAccountSelectionChangedEvent : PubSubEvent<IEnumerable<ISlaveAccount>>
    {
    }
}
