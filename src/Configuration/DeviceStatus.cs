/*
 * Decodes a Norrinix device state bitmask into one boolean per state flag and keeps the raw mask
 * beside them. The constructor stores the mask and then sets each flag whose bit is present. Flags
 * start false and are only ever set to true there, so they are independent of one another, and one
 * mask can mark a door as both locked and normal.
 */
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Constants;

namespace Norrinix.Configuration
{
    public class DeviceStatus
    {
        public string DeviceId { get; set; }

        public string Type { get; set; }
        public bool IsOnline { get; set; }
        public bool IsMngLocked { get; set; }
        public bool IsMngUnlocked { get; set; }
        public bool IsMngNormal { get; set; }
        public bool IsOpened { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// Set only by the constructor, so later changes made through the public flag setters do
        /// not update it.
        /// </summary>
        public int StatesMask { get; }

        public IEnumerable<ACProperty> Properties { get; set; }

        public DeviceStatus(string deviceId, string type, int statesMaskedValue, IEnumerable<ACProperty> properties = null)
        {
            DeviceId = deviceId;
            Type = type;
            Properties = properties;
            StatesMask = statesMaskedValue;
            ReadMask(statesMaskedValue);
        }

        private void ReadMask(int v)
        {
            if ((v & DeviceState.STATE_CLOSED) != 0)
            {
                IsClosed = true;
            }

            if ((v & DeviceState.STATE_MNG_LOCKED) != 0)
            {
                IsMngLocked = true;
            }

            if ((v & DeviceState.STATE_MNG_NORMAL) != 0)
            {
                IsMngNormal = true;
            }

            if ((v & DeviceState.STATE_MNG_UNLOCKED) != 0)
            {
                IsMngUnlocked = true;
            }

            if ((v & DeviceState.STATE_ONLINE) != 0)
            {
                IsOnline = true;
            }

            if ((v & DeviceState.STATE_OPENED) != 0)
            {
                IsOpened = true;
            }
        }
    }
}
