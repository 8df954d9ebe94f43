using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Norrinix.Plugin;
using NorrinixServer;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;

namespace Norrinix.Tests
{
    /// <summary>
    /// The server stand-in on a free loopback port and one system of the plug-in joined to it as
    /// the host joins them, with all that the managers report kept for the tests to wait on.
    /// </summary>
    sealed class PluginHarness : IDisposable
    {
        public const int TimeoutMs = 10000;
        public const string Password = "norrinix";

        public StandInServer Server { get; }
        public ACSystem System { get; }
        public BlockingCollection<bool> Connection { get; } = new BlockingCollection<bool>();
        public BlockingCollection<Tuple<ACConfiguration, string>> Fetches { get; } = new BlockingCollection<Tuple<ACConfiguration, string>>();
        public BlockingCollection<ACState> States { get; } = new BlockingCollection<ACState>();
        public BlockingCollection<ACEvent> Events { get; } = new BlockingCollection<ACEvent>();
        public BlockingCollection<IEnumerable<string>> Invalidated { get; } = new BlockingCollection<IEnumerable<string>>();

        /// <summary>
        /// With the right password it returns once the door states of the device list have
        /// arrived: the server has then taken both subscriptions, which the client sends first.
        /// </summary>
        public PluginHarness(string password = Password)
        {
            Server = new StandInServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "norrinix-data.txt"));
            Server.Start(0);
            System = StartSystem(Server.Port, password);
            System.ConnectionManager.ConnectionStateChanged += Connection.Add;
            System.ConfigurationManager.FetchConfigurationStatusChanged += (configuration, error) => Fetches.Add(Tuple.Create(configuration, error));
            System.StateManager.StatesChanged += states => { foreach (var state in states) States.Add(state); };
            System.EventManager.EventsOccurred += events => { foreach (var e in events) Events.Add(e); };
            System.CredentialHolderManager.CredentialHoldersInvalidated += Invalidated.Add;
            System.ConnectionManager.Connect();
            if (password == Password)
                Await(States, s => s.SourceId == "DEV_12");
        }

        public static ACSystem StartSystem(int port, string password)
        {
            var system = new NorrinixACPlugin().GenerateAccessControlSystem();
            system.Init(null);
            system.SetProperties(Properties("127.0.0.1", port, password));
            return system;
        }

        public static ACProperty[] Properties(string address, int port, string password)
        {
            return new[]
            {
                new ACProperty("ACAddress", address), new ACProperty("ACPort", port.ToString()),
                new ACProperty("ACUsername", "Administrator"), new ACProperty("ACPassword", password)
            };
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Takes items until one matches, for at most TimeoutMs.
        /// </summary>
        public static T Await<T>(BlockingCollection<T> items, Func<T, bool> match)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
            while (items.TryTake(out var item, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match(item))
                    return item;
            }
            throw new TimeoutException("Nothing that matched arrived in time.");
        }

        /// <summary>
        /// A close that hangs fails the test instead of the whole run.
        /// </summary>
        public void Dispose()
        {
            Server.Stop();
            if (!Task.Run(() => System.Close()).Wait(TimeoutMs))
                throw new TimeoutException("Close did not return.");
        }
    }
}
