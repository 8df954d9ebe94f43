/*
 * Builds the host's configuration from two server lists, the event types and the devices, on a
 * worker thread, and reports the outcome through FireFetchConfigurationStatusChanged. The
 * constructor fixes the server id on the shared client before any fetch. It reuses the id of the
 * ACServer element in a stored configuration, or makes a new Guid when there is none. The fetch
 * lists the fixed server, door and access point types, all event, state and command types, then
 * the server element under that id, then each device's units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using Norrinix.Client;
using Norrinix.Configuration;
using Norrinix.Constants;

namespace Norrinix.Managers
{
    /// <summary>
    /// Builds the system's configuration from the event types and devices the server lists. The
    /// server keeps the id it was stored under, so the host recognizes it across restarts.
    /// </summary>
    class NorrinixConfigurationManager : ACConfigurationManager
    {
        private readonly NorrinixSystemProperties _systemProperties;
        private readonly NorrinixClient _client;

        public NorrinixConfigurationManager(NorrinixSystemProperties systemProperties, NorrinixClient client, ACConfiguration configuration)
        {
            _systemProperties = systemProperties;
            _client = client;
            var server = configuration?.Elements.OfType<ACServer>().FirstOrDefault();
            // The id is stored on the shared client rather than here, so the state manager's
            // server connected and disconnected states use the same id as the server element built
            // at fetch time.
            _client.ServerId = server != null ? server.Id : Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns at once; the result, or an error text, arrives through
        /// FireFetchConfigurationStatusChanged.
        /// </summary>
        public override void StartFetchConfiguration()
        {
            Task.Run(() => FetchConfiguration());
        }

        private void FetchConfiguration()
        {
            try
            {
                var eventTypes = _client.GetEventTypes();
                var devices = _client.GetDevices();
                // Neither list is used unless both arrived. A null from either call is reported as
                // no reply in time, with a null configuration.
                if (eventTypes == null || devices == null)
                {
                    FireFetchConfigurationStatusChanged(null, "The Norrinix server did not reply in time.");
                    return;
                }

                // Every event type id the server lists goes to both the door type and the access
                // point type, so either kind of unit may raise any of them.
                var eventTypeIds = eventTypes.Select(e => e.EventId).ToList();
                var elements = new List<ACElement>
                {
                    ElementTypes.ServerType,
                    ElementTypes.CreateDoorType(eventTypeIds),
                    ElementTypes.CreateAccessPointType(eventTypeIds)
                };
                elements.AddRange(EventTypes.ServerEventTypes);
                elements.AddRange(eventTypes.Select(NorrinixTypeConverter.ToAcEventType));
                elements.AddRange(StateTypes.ServerStateTypes);
                elements.AddRange(StateTypes.DoorStateTypes);
                elements.AddRange(CommandTypes.DoorCommands);
                elements.AddRange(CommandTypes.ApCommands);
                // Uses the client's ServerId, so every fetch within one run describes the server
                // under the same id.
                elements.Add(NorrinixTypeConverter.CreateAcServer(_client.ServerId, _systemProperties.Address));
                // SelectMany because one device may yield more than one unit.
                elements.AddRange(devices.SelectMany(NorrinixTypeConverter.ToAcUnits));

                FireFetchConfigurationStatusChanged(new ACConfiguration(elements), null);
            }
            catch (NorrinixClientException ex)
            {
                ACUtil.Log(true, "Norrinix.Plugin.ConfigurationManager", "Error fetching configuration: " + ex.Message);
                // Failures are reported through the same event as success, with a null
                // configuration and the exception's message.
                FireFetchConfigurationStatusChanged(null, ex.Message);
            }
        }
    }
}
