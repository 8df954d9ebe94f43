/*
 * Carries a door controller event inside the plugin. The base class holds an event id and a
 * timestamp. The derived event adds the event type, the direction, the source device and the
 * credential holder, which NorrinixTypeConverter.ToAcEvent turns into a platform event.
 */
using System;
using Norrinix.Configuration;
using Norrinix.Constants;

namespace Norrinix.Client
{
    internal abstract class BaseEvent
    {
        public readonly Guid EventId;
        public readonly DateTime Timestamp;

        public BaseEvent(Guid eventId, DateTime timestamp)
        {
            EventId = eventId;
            Timestamp = timestamp;
        }
    }

    /// <summary>
    /// Event type issued internally by the Norrinix plugin
    /// </summary>
    internal class DoorControllerEvent : BaseEvent
    {
        public readonly EventDescriptor EventDescriptor;
        public readonly int CredentialHolderId;
        public readonly Direction Dir;
        public readonly int NorrinixSourceApId;

        /// <summary>
        /// Each construction draws a fresh Guid for the event id. A credential holder id of zero or
        /// less means the event has no holder.
        /// </summary>
        public DoorControllerEvent(
            EventDescriptor eventDescriptor,
            DateTime timestamp,
            Direction dir,
            int norrinixSourceApId,
            int credentialHolderId)
            : base(Guid.NewGuid(), timestamp)
        {
            CredentialHolderId = credentialHolderId;
            EventDescriptor = eventDescriptor;
            Dir = dir;
            NorrinixSourceApId = norrinixSourceApId;
        }
    }
}
