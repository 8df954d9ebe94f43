using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Client;
using Norrinix.Configuration;
using Norrinix.Constants;

namespace Norrinix.Managers
{
    /// <summary>
    /// Remembers the last state of the server and of each door and passes every change on to the
    /// framework.
    /// </summary>
    class NorrinixStateManager : ACStateManager
    {
        private readonly NorrinixClient _client;
        private readonly ConcurrentDictionary<string, ACState> _states = new ConcurrentDictionary<string, ACState>();

        public NorrinixStateManager(NorrinixClient client)
        {
            _client = client;
            _client.StateChanged += client_StateChanged;
            _client.Connected += client_Connected;
            _client.Disconnected += client_Disconnected;
        }

        public void Close()
        {
            _client.StateChanged -= client_StateChanged;
            _client.Connected -= client_Connected;
            _client.Disconnected -= client_Disconnected;
        }

        /// <summary>
        /// A door not heard of yet is reported as an offline door, which reads as unknown.
        /// </summary>
        public override IEnumerable<ACState> GetStates(IEnumerable<string> ids)
        {
            return ids.Select(id => _states.TryGetValue(id, out var state)
                ? state
                : NorrinixTypeConverter.ToAcState(new DeviceStatus(id, TypeId.Door, 0))).ToList();
        }

        void client_StateChanged(object sender, StateChangedEventArgs e)
        {
            ReportStates(e.States.Select(NorrinixTypeConverter.ToAcState).ToList());
        }

        /// <summary>
        /// Listing the devices raises StateChanged for every door. It waits for the server's
        /// reply, so it runs away from the thread that raised Connected.
        /// </summary>
        void client_Connected(object sender, EventArgs e)
        {
            ReportStates(new[] { new ACState(_client.ServerId, new[] { ServerStatusId.Connected }, ACBuiltInIconKeys.ServerConnected) });
            Task.Run(() =>
            {
                try
                {
                    _client.GetDevices();
                }
                catch (NorrinixClientException ex)
                {
                    ACUtil.Log(true, "Norrinix.Plugin.StateManager", "Error refreshing door states: " + ex.Message);
                }
            });
        }

        void client_Disconnected(object sender, EventArgs e)
        {
            ReportStates(new[] { new ACState(_client.ServerId, new[] { ServerStatusId.Disconnected }, ACBuiltInIconKeys.ServerDisconnected) });
        }

        private void ReportStates(IList<ACState> states)
        {
            foreach (var state in states)
            {
                _states[state.SourceId] = state;
            }
            FireStatesChanged(states);
        }
    }
}
