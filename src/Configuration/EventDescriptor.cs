/*
 * Describes one event type. EventId serves as the platform event type id in both ToAcEventType and
 * ToAcEvent, EventMessage gives its text, and Categories may be null when none are given.
 */
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;

namespace Norrinix.Configuration
{
    public class EventDescriptor
    {
        public string EventId { get; set; }

        public string EventMessage { get; set; }

        public string SourceType { get; set; }

        public IEnumerable<string> Categories { get; set; }

        public EventDescriptor(string eventId, string eventMessage, string sourceType, IEnumerable<string> categories = null)
        {
            EventId = eventId;
            EventMessage = eventMessage;
            SourceType = sourceType;
            Categories = categories;
        }
    }
}
