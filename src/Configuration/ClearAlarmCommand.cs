/*
 * Holds a device id and an event type id as two public fields, both set once by the constructor.
 */
using System;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Client;

namespace Norrinix.Configuration
{
    public class ClearAlarmCommand
    {
        public Guid DeviceId;
        public Guid EventTypeId;

        public ClearAlarmCommand(Guid deviceId, Guid eventTypeId)
        {
            DeviceId = deviceId;
            EventTypeId = eventTypeId;
        }
    }
}
