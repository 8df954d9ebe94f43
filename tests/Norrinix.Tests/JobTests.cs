using System.Linq;
using System.Net;
using System.Net.Sockets;
using Norrinix.Constants;
using Norrinix.Plugin;
using Norrinix.Resources;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.TypeCategories;
using Xunit;
using static Norrinix.Tests.PluginHarness;

namespace Norrinix.Tests
{
    /// <summary>
    /// One test a job, through the plug-in as the host joins it, against the server stand-in.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Properties_AreDefinedAndAnEmptyAddressIsRefused()
        {
            var plugin = new NorrinixACPlugin();
            var definitions = plugin.GetPropertyDefinitions().ToList();
            // The order of the keys is checked too, so definitions[3] on the next line is the
            // password definition.
            Assert.Equal(new[] { "ACAddress", "ACPort", "ACUsername", "ACPassword" }, definitions.Select(d => d.Key));
            Assert.Equal(StringResources.ACPassword, definitions[3].DisplayName);

            // An address of only a space still counts as empty, and the error text is built from
            // the address's display name plus " cannot be empty.".
            var refused = plugin.ValidateProperties(Properties(" ", 3308, "x"));
            Assert.False(refused.IsValid);
            Assert.Equal("ACAddress", refused.Key);
            Assert.Equal(StringResources.ACAddress + " cannot be empty.", refused.ErrorText);
            // An empty password is accepted.
            Assert.True(plugin.ValidateProperties(Properties("127.0.0.1", 3308, "")).IsValid);
        }

        [Fact]
        public void Connection_LogsOnAndDropsAndReconnects()
        {
            using (var h = new PluginHarness())
            {
                // The harness constructor waited on States, not on Connection, so the true from
                // the log-on is still queued here; each later Connect or Disconnect then adds
                // exactly the next value.
                Assert.True(Await(h.Connection, _ => true));
                h.System.ConnectionManager.Disconnect();
                Assert.False(Await(h.Connection, _ => true));
                h.System.ConnectionManager.Connect();
                Assert.True(Await(h.Connection, _ => true));
            }
        }

        [Fact]
        public void Connection_AWrongPasswordStaysDisconnected()
        {
            using (var h = new PluginHarness("wrong"))
            {
                // A refused log-on adds nothing to Connection within three seconds, so a failed
                // log-on raises no ConnectionStateChanged.
                Assert.False(h.Connection.TryTake(out _, 3000));
                Assert.Equal("Server is not connected.", h.System.CommandManager.ExecuteCommand("DEV_1", DoorCommandId.Lock, "test").ErrorText);
            }
        }

        [Fact]
        public void Connection_DisconnectWithNoServerReturnsQuietly()
        {
            // FreePort stops its listener before returning, so nothing answers on this port; the
            // test passes if Connect, Disconnect and Close all return without throwing.
            var system = StartSystem(FreePort(), "x");
            system.ConnectionManager.Connect();
            system.ConnectionManager.Disconnect();
            system.Close();
        }

        [Fact]
        public void Connection_APeerThatClosesInsideAFrameIsConnectedAgain()
        {
            // A bare listener plays the server here, so the test controls exactly which bytes the
            // client gets.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var system = StartSystem(((IPEndPoint)listener.LocalEndpoint).Port, Password);
            system.ConnectionManager.Connect();
            using (var first = listener.AcceptTcpClient())
            {
                first.GetStream().Read(new byte[4096], 0, 4096); // the log-on request
                // Two zero bytes, after which the using block closes the socket, leaving the frame
                // that the test name refers to unfinished.
                first.GetStream().Write(new byte[] { 0, 0 }, 0, 2);
            }
            var again = listener.AcceptTcpClientAsync();
            // The plug-in must open a second connection within TimeoutMs, without any further
            // Connect call.
            Assert.True(again.Wait(TimeoutMs));
            again.Result.Close();
            listener.Stop();
            system.Close();
        }

        [Fact]
        public void Configuration_HoldsTheServerDoorsAccessPointsAndEventTypes()
        {
            using (var h = new PluginHarness())
            {
                h.System.ConfigurationManager.StartFetchConfiguration();
                var fetch = Await(h.Fetches, _ => true);
                // A null error text means the fetch delivered a configuration.
                Assert.Null(fetch.Item2);
                var elements = fetch.Item1.Elements.ToList();
                var units = elements.OfType<ACUnit>().ToList();
                // Each door is followed by its in and out access points.
                Assert.Equal(new[] { "DEV_1", "AP_IN_DEV_1", "AP_OUT_DEV_1", "DEV_2", "AP_IN_DEV_2", "AP_OUT_DEV_2", "DEV_12", "AP_IN_DEV_12", "AP_OUT_DEV_12" },
                             units.Select(u => u.Id));
                // Only the last door and its access points are checked: the door has no parent,
                // and both access points hang under DEV_12.
                Assert.Equal(new[] { null, "DEV_12", "DEV_12" }, units.Skip(6).Select(u => u.ParentItemId));
                Assert.Equal(new[] { ACBuiltInEventTypeCategories.CredentialHolderAccessGranted },
                             elements.OfType<ACEventType>().Single(e => e.Id == "EVENT_1").Categories);
                // EVENT_31 is a known event type but carries no built-in category.
                Assert.Empty(elements.OfType<ACEventType>().Single(e => e.Id == "EVENT_31").Categories);
                Assert.Contains(elements, e => e.Id == ServerEventId.Disconnected);
                Assert.Contains(elements, e => e.Id == DoorStatusId.Locked);
                Assert.Contains(elements, e => e.Id == ApCommandId.Open);
                Assert.Contains(elements, e => e.Id == TypeId.AccessPoint);
                Assert.Single(elements.OfType<ACServer>());

                h.System.ConnectionManager.Disconnect();
                h.System.ConfigurationManager.StartFetchConfiguration();
                // After Disconnect the fetch still completes, but with the error text and no
                // configuration.
                Assert.Equal("Server is not connected.", Await(h.Fetches, _ => true).Item2);
            }
        }

        [Fact]
        public void States_ComeFromTheDeviceListAndFollowALock()
        {
            using (var h = new PluginHarness())
            {
                var states = h.System.StateManager;
                // DEV_1 reports Closed and Normal together, while DEV_2 reports only Unknown.
                Assert.Equal(new[] { DoorStatusId.Closed, DoorStatusId.Normal }, states.GetStates(new[] { "DEV_1" }).Single().StateTypeIds);
                Assert.Equal(new[] { DoorStatusId.Unknown }, states.GetStates(new[] { "DEV_2" }).Single().StateTypeIds);
                // An id the server does not know still gets exactly one state, with the
                // DoorUnknown icon, rather than an empty result.
                Assert.Equal(ACBuiltInIconKeys.DoorUnknown, states.GetStates(new[] { "DEV_99" }).Single().IconKey);

                h.System.CommandManager.ExecuteCommand("DEV_1", DoorCommandId.Lock, "test");
                var locked = Await(h.States, s => s.SourceId == "DEV_1");
                // The lock replaces Normal with Locked and keeps Closed.
                Assert.Equal(new[] { DoorStatusId.Closed, DoorStatusId.Locked }, locked.StateTypeIds);
                // Assert.Same shows that GetStates returns the very state object that
                // StatesChanged pushed.
                Assert.Same(locked, states.GetStates(new[] { "DEV_1" }).Single());
            }
        }

        [Fact]
        public void Commands_ReachTheServerWithTheirDeviceAndValue()
        {
            using (var h = new PluginHarness())
            {
                // Each row is a unit, a command id and the text line the server must receive. For
                // example, Lock on DEV_12 becomes "set-mode 12 2": 12 from the unit id and 2 for
                // the lock mode.
                var commands = new[]
                {
                    new[] { "DEV_12", DoorCommandId.Lock, "set-mode 12 2" },
                    new[] { "DEV_12", DoorCommandId.Unlock, "set-mode 12 4" },
                    new[] { "DEV_12", DoorCommandId.Normal, "set-mode 12 8" },
                    new[] { "DEV_12", DoorCommandId.OpenA, "open 12 1" },
                    new[] { "DEV_12", DoorCommandId.OpenB, "open 12 2" },
                    new[] { "DEV_12", DoorCommandId.OprAllow, "operator 12 1" },
                    new[] { "DEV_12", DoorCommandId.OprDeny, "operator 12 0" },
                    new[] { "AP_IN_DEV_12", ApCommandId.Open, "open 12 2" },
                    new[] { "AP_OUT_DEV_12", ApCommandId.Open, "open 12 1" },
                };
                foreach (var command in commands)
                {
                    Assert.True(h.System.CommandManager.ExecuteCommand(command[0], command[1], "test").Success);
                    // Taking each line before the next command is sent ties every command to its
                    // own line.
                    Assert.True(h.Server.Commands.TryTake(out var received, TimeoutMs));
                    Assert.Equal(command[2], received);
                }

                var unknown = h.System.CommandManager.ExecuteCommand("DEV_12", "DC_Bogus", "test");
                Assert.False(unknown.Success);
                // An unknown command id fails, and its error text names that id.
                Assert.Contains("DC_Bogus", unknown.ErrorText);

                h.System.ConnectionManager.Disconnect();
                var dropped = h.System.CommandManager.ExecuteCommand("DEV_12", DoorCommandId.Lock, "test");
                Assert.False(dropped.Success);
                Assert.Equal("Server is not connected.", dropped.ErrorText);
            }
        }

        [Fact]
        public void Events_ArriveOnTheirSourceWithTheirHolder()
        {
            using (var h = new PluginHarness())
            {
                // This drains the events raised during the log-on up to the Connected event, so
                // the waits below see only the injected ones.
                Await(h.Events, e => e.TypeId == ServerEventId.Connected);

                // By the results below, this line gives EVENT_1 on the out access point of DEV_12
                // for holder CH_5.
                h.Server.Handle("event 12 1 1 5");
                var granted = Await(h.Events, e => e.TypeId == "EVENT_1");
                Assert.Equal("AP_OUT_DEV_12", granted.SourceId);
                Assert.Equal(new[] { "CH_5" }, granted.CredentialHolderIds);

                // With only a device and an event code, the event lands on the door itself and
                // names no holder.
                h.Server.Handle("event 2 3");
                var forced = Await(h.Events, e => e.TypeId == "EVENT_3");
                Assert.Equal("DEV_2", forced.SourceId);
                Assert.Empty(forced.CredentialHolderIds);
            }
        }

        [Fact]
        public void CredentialHolders_AreLookedUpSearchedAndInvalidated()
        {
            using (var h = new PluginHarness())
            {
                var holders = h.System.CredentialHolderManager;
                var ivan = holders.GetCredentialHolder("CH_5");
                Assert.Equal("Ivan Petrov", ivan.Name);
                Assert.Equal(4, ivan.Image.Width);
                Assert.Contains(ivan.Properties, p => p.Key == "Card Id" && p.Value == "5");
                // An unknown holder id gives null.
                Assert.Null(holders.GetCredentialHolder("CH_99"));

                // The search ignores case, since "IV" and "iv" match the same holders; with a
                // limit of 10 both CH_5 and CH_7 come back and Clipped stays false.
                var all = holders.SearchCredentialHolders("IV", 10);
                Assert.Equal(new[] { "CH_5", "CH_7" }, all.Results.Select(r => r.Id));
                Assert.False(all.Clipped);
                var clipped = holders.SearchCredentialHolders("iv", 1);
                Assert.Equal(new[] { "CH_5" }, clipped.Results.Select(r => r.Id));
                // With a limit of 1 only the first match comes back, and Clipped reports that more
                // holders matched.
                Assert.True(clipped.Clipped);

                h.Server.Handle("emp 7 Oleg Orlov");
                // Changing holder 7 invalidates exactly CH_7, and the new surname can be found
                // afterwards.
                Assert.Equal(new[] { "CH_7" }, Await(h.Invalidated, _ => true));
                Assert.Equal("CH_7", holders.SearchCredentialHolders("ORLOV", 10).Results.Single().Id);
                h.Server.Handle("del 6");
                Assert.Equal(new[] { "CH_6" }, Await(h.Invalidated, _ => true));
                // Deleting holder 6 invalidates CH_6, after which a search for "anna" finds
                // nothing.
                Assert.Empty(holders.SearchCredentialHolders("anna", 10).Results);
            }
        }
    }
}
