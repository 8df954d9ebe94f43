/*
 * Carries one or more device statuses, stored as an array, for a state-change notification.
 */
using System;
using System.Linq;
using Norrinix.Configuration;
using System.Collections.Generic;

namespace Norrinix.Client
{
    internal class StateChangedEventArgs : EventArgs
    {
        private DeviceStatus[] _states = null;
        public DeviceStatus[] States
        {
            get
            {
                return _states;
            }

            private set
            {
                _states = value;
            }
        }

        public StateChangedEventArgs(IEnumerable<DeviceStatus> states)
        {
            // The sequence is copied into an array once, here, so later changes to the source are
            // not seen; a null sequence throws.
            _states = states.ToArray();
        }

        public StateChangedEventArgs(DeviceStatus state)
        {
            _states = new DeviceStatus[] { state };
        }
    }
}
