/*
 * Forwards client events to the platform and turns the client's connect and disconnect
 * notifications into server events. The constructor subscribes to three client events, and Close
 * removes the same three handlers.
 */
using System;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using Norrinix.Client;
using Norrinix.Constants;

namespace Norrinix.Managers
{
    class NorrinixEventManager : ACEventManager
    {
        private readonly NorrinixClient _client;

        public NorrinixEventManager(NorrinixClient client)
        {
            _client = client;
            _client.EventTriggered += client_EventTriggered;
            _client.Connected += client_Connected;
            _client.Disconnected += client_Disconnected;
        }

        public void Close()
        {
            _client.EventTriggered -= client_EventTriggered;
            _client.Connected -= client_Connected;
            _client.Disconnected -= client_Disconnected;
        }

        void client_EventTriggered(object sender, EventTriggeredEventArgs e)
        {
            FireEventsOccurred(new[] { e.Event });
        }

        void client_Connected(object sender, EventArgs e)
        {
            FireServerEvent(EventTypes.ServerConnected);
        }

        void client_Disconnected(object sender, EventArgs e)
        {
            FireServerEvent(EventTypes.ServerDisconnected);
        }

        void FireServerEvent(ACEventType eventType)
        {
            // Each server event gets a fresh GUID as its id, along with the type's id, the
            // client's ServerId, the current UTC time and the type's name; the remaining fields
            // are empty or null.
            var evt = new ACEvent(Guid.NewGuid().ToString(), eventType.Id, _client.ServerId, DateTime.UtcNow, eventType.Name, String.Empty, null, null, null);
            FireEventsOccurred(new[] { evt });
        }

    }
}
