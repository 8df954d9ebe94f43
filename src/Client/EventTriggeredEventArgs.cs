/*
 * Wraps one platform access-control event so it can be passed through a .NET event handler.
 */
using System;
using VideoOS.Platform.AccessControl.Plugin;

namespace Norrinix.Client
{
    internal class EventTriggeredEventArgs: EventArgs
    {
        public ACEvent Event { get; private set; }

        public EventTriggeredEventArgs(ACEvent @event)
        {
            Event = @event;
        }
    }
}
