/*
 * Tests the rules beneath the jobs: the byte layout and read-back of a Message, how a device
 * status mask maps to state ids and an icon, the id and direction parsers, when the employee cache
 * reports a change, listener dispatch through a live ServerCommunicator, and property validation.
 * The dispatch test starts a StandInServer on a free port and connects to it with properties built
 * by PluginHarness. Each test arranges its objects, then checks only returned values or thrown
 * exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Norrinix.Client.Server;
using Norrinix.Configuration;
using Norrinix.Constants;
using Norrinix.Managers.Personal;
using NorrinixServer;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace Norrinix.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Message_FramesWhatItPutsAndStopsAtTheEndOfTheBuffer()
        {
            var m = new Message();
            m.PutRequestHeader(MessageId.GATE_PING_REQUEST);
            m.PutInt(300);
            m.PutStr("Дверь");
            m.PutDatetime(new DateTime(2024, 5, 6, 7, 8, 9));
            m.PutStr("Door");
            m.PutBin(Encoding.ASCII.GetBytes("Gate"));
            // Per the expected length, a Unicode string costs its UTF-8 bytes plus one end byte, a
            // date 7 bytes, and the binary block just its 4 raw bytes: 16 + 4 + 11 + 7 + 5 + 4 =
            // 47.
            Assert.Equal(16 + 4 + Encoding.UTF8.GetByteCount("Дверь") + 1 + 7 + 5 + 4, m.GetMsgLen());
            // The int 300 is 0x12C, so it follows the 16-byte header in big-endian order as 00 00
            // 01 2C.
            Assert.Equal(new byte[] { 0, 0, 1, 0x2C }, m.Buffer.Skip(16).Take(4));

            // Only the first GetMsgLen bytes are copied, so the reader sees exactly the framed
            // message and nothing after it.
            var read = new Message(m.Buffer.Take(m.GetMsgLen()).ToArray(), false);
            Assert.Equal(MessageId.MSGTYPE_REQUEST, read.ExtractInt());
            Assert.Equal(m.GetTrId(), read.ExtractInt());
            Assert.Equal(MessageId.GATE_PING_REQUEST, read.ExtractInt());
            Assert.Equal(300, read.ExtractInt());
            Assert.Equal("Дверь", read.ExtractStr());
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), read.ExtractDatetime());
            Assert.Equal("Door", read.ExtractNonUnicodeStr());
            // Bytes put with PutBin carry no length or end byte, so the reader must be told to
            // take 4.
            Assert.Equal("Gate", read.ExtractFixedLenStr(4));
            // Once every field is read, a further read throws rather than returning zero.
            Assert.Throws<EndOfBufferException>(() => read.ExtractInt());

            var closed = new MemoryStream();
            closed.Dispose();
            // Writing to a disposed stream is reported as false instead of an exception.
            Assert.False(m.Write(closed));

            var unterminated = new Message(new byte[] { 0, 0, 0, 7, 0x41, 0x42, 0x43 }, false);
            // A string with no end byte before the buffer runs out throws EndOfBufferException.
            Assert.Throws<EndOfBufferException>(() => unterminated.ExtractStr());
            // An all-zero date field decodes to default(DateTime) rather than throwing.
            Assert.Equal(default(DateTime), new Message(new byte[11], false).ExtractDatetime());
        }

        /// <summary>
        /// Each row gives a device type, a status mask, the expected state ids separated by spaces,
        /// and the expected icon key.
        /// </summary>
        [Theory]
        [InlineData(TypeId.Door, 0x00, "DS_Unknown", ACBuiltInIconKeys.DoorUnknown)]
        [InlineData(TypeId.Door, 0x23, "DS_Closed DS_Locked", ACBuiltInIconKeys.DoorClosedLocked)]
        [InlineData(TypeId.Door, 0x19, "DS_Open DS_Normal", ACBuiltInIconKeys.DoorOpenLocked)]
        [InlineData(TypeId.Door, 0x11, "DS_Open DS_Unlocked", ACBuiltInIconKeys.DoorOpenUnlocked)]
        [InlineData(TypeId.Door, 0x25, "DS_Closed DS_Unlocked", ACBuiltInIconKeys.DoorClosedUnlocked)]
        [InlineData(TypeId.AccessPoint, 0x01, "CS_Unknown", "CS_Unknown")]
        public void StateMask_GivesTheStatesAndTheIcon(string type, int mask, string states, string icon)
        {
            var state = NorrinixTypeConverter.ToAcState(new DeviceStatus("DEV_1", type, mask));
            // The split ids are compared in order, so the converter must list states in this
            // order.
            Assert.Equal(states.Split(' '), state.StateTypeIds);
            Assert.Equal(icon, state.IconKey);
        }

        [Fact]
        public void IdParsers_ReadWholeNumbersAndDirections()
        {
            Assert.Equal(123, DeviceDescriptor.ParseNorrinixApId("DEV_123"));
            // An access point id made from DEV_12 must still parse back to 12.
            Assert.Equal(12, DeviceDescriptor.ParseNorrinixApId(NorrinixTypeConverter.CreateAccessPointId("DEV_12", Direction.DirectionA)));
            Assert.Throws<FormatException>(() => DeviceDescriptor.ParseNorrinixApId("DEV_"));

            Assert.Equal(Direction.DirectionA, NorrinixTypeConverter.ParseApDirection("AP_OUT_DEV_1"));
            Assert.Equal(Direction.DirectionB, NorrinixTypeConverter.ParseApDirection("AP_IN_DEV_1"));
            // An id with neither the OUT nor the IN prefix has no direction and is refused.
            Assert.Throws<ArgumentException>(() => NorrinixTypeConverter.ParseApDirection("DEV_1"));

            Assert.Equal(15, NorrinixTypeConverter.ParseEmpId("CH_15"));
            // Unlike ParseNorrinixApId, a missing number here gives -1 instead of an exception.
            Assert.Equal(-1, NorrinixTypeConverter.ParseEmpId("CH_"));
        }

        [Fact]
        public void EmpCache_ReportsOnlyReplacementsRemovalsAndPhotoChanges()
        {
            var cache = new EmpCache();
            var first = new Emp(5, "Ivan", 10);
            // A new entry and an identical repeat both report false; only replacing an id with
            // different data reports true.
            Assert.False(cache.Update(first));
            Assert.False(cache.Update(first));
            Assert.True(cache.Update(new Emp(5, "Ivan Petrov", 11)));
            Assert.Equal("Ivan Petrov", cache.Entries.Single().Name);

            Assert.True(cache.HasPhotoChanged(new Emp(5, "Ivan Petrov", 12)));
            Assert.False(cache.HasPhotoChanged(new Emp(5, "Ivan Petrov", 11)));
            // An id the cache does not hold never counts as a photo change.
            Assert.False(cache.HasPhotoChanged(new Emp(6, "Anna", 1)));

            Assert.True(cache.Remove(5));
            Assert.False(cache.Remove(5));
            Assert.Empty(cache.Entries);

            cache.Update(new Emp(6, "Anna", 1));
            cache.Update(new Emp(7, "Oleg", 1));
            // Removing entries while looping over Entries must neither throw nor skip any, leaving
            // the cache empty.
            foreach (var entry in cache.Entries)
                cache.Remove(entry.Id);
            Assert.Empty(cache.Entries);
        }

        [Fact]
        public void Dispatch_GoesOnToTheNextListenerWhenOneRemovesItself()
        {
            var server = new StandInServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "norrinix-data.txt"));
            server.Start(0);
            var properties = new NorrinixSystemProperties();
            properties.UpdateProperties(PluginHarness.Properties("127.0.0.1", server.Port, PluginHarness.Password));
            var sc = new ServerCommunicator(properties);
            var calls = new BlockingCollection<string>();
            ServerAsyncListener first = null;
            // The first listener removes itself from inside its own callback, which is the case
            // dispatch must survive.
            first = new ServerAsyncListener(m => { calls.Add("first"); sc.RemoveAsyncListener(first); });
            sc.AddAsyncListener(0x10F, first);
            sc.AddAsyncListener(0x10F, new ServerAsyncListener(m => calls.Add("second")));

            var subscribe = new Message();
            subscribe.PutAsyncHeader(0x10E);
            var ping = new Message();
            ping.PutRequestHeader(MessageId.GATE_PING_REQUEST);
            var pong = new ServerReplyListener(m => { }, () => { }, PluginHarness.TimeoutMs);
            // SendAsync fails until the connection is up, so it is retried up to 100 times, 50 ms
            // apart.
            for (var i = 0; i < 100 && !sc.SendAsync(subscribe); i++)
                Thread.Sleep(50);
            // The ping is answered after the subscription ahead of it has been taken.
            Assert.True(sc.SendRequest(ping, pong));
            pong.AwaitFinish();
            server.Handle("event 1 1");

            Assert.True(calls.TryTake(out var call, PluginHarness.TimeoutMs));
            Assert.Equal("first", call);
            Assert.True(calls.TryTake(out call, PluginHarness.TimeoutMs));
            Assert.Equal("second", call);
            server.Stop();
            sc.Close();
        }

        [Fact]
        public void Properties_AreValidatedAndAppliedKeyByKey()
        {
            // The empty username is the refused key; an unknown key is not checked at all.
            var refused = NorrinixSystemProperties.ValidateProperties(new[] { new ACProperty("ACAddress", "host"), new ACProperty("ACUsername", "") });
            Assert.Equal("ACUsername", refused.Key);
            Assert.True(NorrinixSystemProperties.ValidateProperties(new[] { new ACProperty("Other", "") }).IsValid);

            var properties = new NorrinixSystemProperties();
            properties.UpdateProperties(new[] { new ACProperty("ACAddress", "host"), new ACProperty("ACPort", "3308") });
            // A port that does not parse leaves 3308 in place, while the password from the same
            // call is still applied.
            properties.UpdateProperties(new[] { new ACProperty("ACPort", "many"), new ACProperty("ACPassword", "secret") });
            Assert.Equal("host", properties.Address);
            Assert.Equal(3308, properties.Port);
            Assert.Equal("secret", properties.AdminPassword);
        }
    }
}
