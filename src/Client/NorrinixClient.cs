/*
 * Wraps a server communicator for an access-control plugin: it logs in when the connection comes
 * up, subscribes to live events and credential-holder updates, and offers blocking queries and
 * fire-and-forget commands. LoadServerCommunicator creates the communicator and hooks its
 * connection events. sc_onConnected then performs the login and both subscriptions, and only
 * afterwards marks the client connected and raises Connected. Each query and command checks the
 * communicator and the connected flag under _clientLock, builds a Message and sends it; queries
 * then wait outside the lock on a ServerReplyListener whose callback parses the reply into local
 * results. Unsolicited messages go through the shared _asyncListener, which decodes them and
 * raises EventTriggered, StateChanged or CredentialHolderChanged.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Norrinix.Client.Server;
using Norrinix.Configuration;
using Norrinix.Constants;
using Norrinix.Managers.Personal;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.TypeCategories;

namespace Norrinix.Client
{
    /// <summary>
    ///     Wrapper for ServerCommunicator simplifying its usage within MIP Framework.
    /// </summary>
    class NorrinixClient
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it needs no null check even when no
        /// one has subscribed.
        /// </summary>
        public event EventHandler Connected = delegate { };
        public event EventHandler Disconnected = delegate { };
        public event EventHandler<StateChangedEventArgs> StateChanged = delegate { };
        public event EventHandler<EventTriggeredEventArgs> EventTriggered = delegate { };
        public event EventHandler<CredentialHolderChangedEventArgs> CredentialHolderChanged = delegate { };

        /// <summary>
        /// Static, so it is shared by all instances, and each constructor call overwrites it with
        /// its own locale argument.
        /// </summary>
        public static int Locale { get; set; } = 1; // default locale

        /// <summary>Timeout for a server reply in milliseconds [ms].</summary>
        public static readonly int REPLY_TIMEOUT_MS = 5000;    // 5 s

        public string ServerId { get; set; }

        /// <summary>
        /// Only stores the settings and builds the async handler; no communicator exists until
        /// LoadServerCommunicator is called.
        /// </summary>
        public NorrinixClient(NorrinixSystemProperties systemProperties, int locale = 1)
        {
            _systemProperties = systemProperties;
            Locale = locale;

            // One handler serves both subscribed message kinds and switches on the message code;
            // sc_onConnected registers it once for each code.
            _asyncListener = new ServerAsyncListener(m =>
            {
                switch (m.GetICode())
                {
                    // The payload is a run of records: an action code and a holder id, plus a name
                    // and a photo timestamp for an update; a removal carries only the id, so name
                    // stays null and photoTs stays -1.
                    case MessageId.GATE_ASYNC_SUBEMPS_UPDATE:
                        try
                        {
                            // The loop ends when the next action code is neither Updated nor
                            // Removed; if the data runs out first, the EndOfBufferException caught
                            // below ends it, and records already decoded have already been raised.
                            while (true)
                            {
                                var action = m.ExtractInt();
                                if (action == CredentialHolderChangeType.Updated || action == CredentialHolderChangeType.Removed)
                                {
                                }
                                else
                                {
                                    // end of buffer
                                    break;
                                }

                                var id = m.ExtractInt();
                                string name = null;
                                var photoTs = -1;
                                if (action == CredentialHolderChangeType.Updated)
                                {
                                    name = m.ExtractStr();
                                    photoTs = m.ExtractInt();
                                }

                                // Raised once per record, so a message holding three records fires
                                // three events in turn.
                                CredentialHolderChanged(this, new CredentialHolderChangedEventArgs(new Emp(id, name, photoTs), action));
                            }
                        }
                        catch (EndOfBufferException ex)
                        {
                            ACUtil.Log(true, "NorrinixClient._asyncListener::GATE_ASYNC_SUBEMPS_UPDATE", ex.Message + "\n" + ex.StackTrace);
                        }

                        break;

                    case MessageId.GATE_ASYNC_CE:
                        try
                        {
                            // Fields are read in fixed wire order, so each Extract call must stay
                            // in step with the server's layout.
                            var time = m.ExtractDatetime();
                            var eventTypeId = m.ExtractInt();
                            var device = m.ExtractInt();
                            var eventDetail = m.ExtractInt();
                            var credentialHolderId = m.ExtractInt();
                            var flags = m.ExtractInt();
                            var unk = m.ExtractBin(8);
                            var deviceHwId = m.ExtractInt();
                            Direction direction;
                            // A flags value of 1 maps to direction A, 2 to direction B, and
                            // anything else, such as 0 or 3, to direction N; OpenDevice sends the
                            // same 1 and 2 codes.
                            switch (flags)
                            {
                                case 1:
                                    direction = Direction.DirectionA;
                                    break;
                                case 2:
                                    direction = Direction.DirectionB;
                                    break;
                                default:
                                    direction = Direction.DirectionN;
                                    break;
                            }

                            var norrinixEvent = NorrinixTypeConverter.CreateEventId(eventTypeId);
                            ACUtil.Log(true, "EVENT ASYNC", "EVENT RECEIVED WITH typeId: " + eventTypeId);
                            // Every event is raised as a door event for its device and holder,
                            // whatever its type id.
                            EventTriggered(this, new EventTriggeredEventArgs(NorrinixTypeConverter.ToAcEvent(new DoorControllerEvent(new EventDescriptor(norrinixEvent, null, TypeId.Door, null), time, direction, device, credentialHolderId))));

                            // Each of these five type ids reports the door online together with
                            // one fixed state; any other type id raises no state change.
                            if (eventTypeId == 0x1E /* sACDoorRequestExitODLevelChanged */)
                            {
                                StateChanged(this, new StateChangedEventArgs(new DeviceStatus(NorrinixTypeConverter.CreateDeviceId(device), TypeId.Door, DeviceState.STATE_ONLINE | DeviceState.STATE_MNG_NORMAL, null)));
                            }
                            else if (eventTypeId == 0x1F /* sACDoorRequestExitLevelChanged */)
                            {
                                StateChanged(this, new StateChangedEventArgs(new DeviceStatus(NorrinixTypeConverter.CreateDeviceId(device), TypeId.Door, DeviceState.STATE_ONLINE | DeviceState.STATE_MNG_LOCKED, null)));
                            }
                            else if (eventTypeId == 0x20 /* sACDoorStatusLockLevelChanged */)
                            {
                                StateChanged(this, new StateChangedEventArgs(new DeviceStatus(NorrinixTypeConverter.CreateDeviceId(device), TypeId.Door, DeviceState.STATE_ONLINE | DeviceState.STATE_MNG_UNLOCKED, null)));
                            }
                            else if (eventTypeId == 0x24 /* sACDoorModeChanged */)
                            {
                                StateChanged(this, new StateChangedEventArgs(new DeviceStatus(NorrinixTypeConverter.CreateDeviceId(device), TypeId.Door, DeviceState.STATE_ONLINE | DeviceState.STATE_CLOSED, null)));
                            }
                            else if (eventTypeId == 0x25 /* sACDoorHwTypeChanged */)
                            {
                                StateChanged(this, new StateChangedEventArgs(new DeviceStatus(NorrinixTypeConverter.CreateDeviceId(device), TypeId.Door, DeviceState.STATE_ONLINE | DeviceState.STATE_OPENED, null)));
                            }
                        }
                        catch (EndOfBufferException ex)
                        {
                            ACUtil.Log(true, "NorrinixClient._asyncListener::GATE_ASYNC_CE", ex.Message + "\n" + ex.StackTrace);
                        }

                        break;
                }
            });
        }

        /// <summary>
        /// Detaches this client's handlers before closing, so connection events the communicator
        /// raises afterwards no longer reach it. Clearing _sc makes later requests throw "Server is
        /// not connected." and lets LoadServerCommunicator build a new one; a second call does
        /// nothing.
        /// </summary>
        public void Close()
        {
            lock (_clientLock)
            {
                if (_sc != null)
                {
                    _sc.Connected -= sc_onConnected;
                    _sc.Disconnected -= sc_onDisconnected;
                    _sc.Close();
                    _sc = null;
                }
            }
        }

        /// <summary>
        /// Creates and wires a communicator only when none exists, so repeated calls do nothing
        /// until Close has cleared it.
        /// </summary>
        public void LoadServerCommunicator()
        {
            lock (_clientLock)
            {
                if (_sc == null)
                {
                    _sc = new ServerCommunicator(_systemProperties);
                    _sc.Connected += sc_onConnected;
                    _sc.Disconnected += sc_onDisconnected;
                }
            }
        }

        /// <summary>
        /// Blocking query: the request is sent under the lock, then the caller waits outside it
        /// until the reply is parsed or the listener times out. On timeout the empty timeout action
        /// leaves eventTypesResult unset, so null is returned.
        /// </summary>
        public List<EventDescriptor> GetEventTypes()
        {
            List<EventDescriptor> eventTypesResult = null;

            ServerReplyListener sr;

            lock (_clientLock)
            {
                // A communicator alone is not enough; _isConnected becomes true only after login
                // and both subscriptions have been sent.
                if (_sc == null || !_isConnected)
                {
                    throw new NorrinixClientException(@"Server is not connected.");
                }

                var m = new Message();
                m.PutRequestHeader(MessageId.GATE_GETCEINFO_REQUEST);

                sr = new ServerReplyListener(xMessage =>
                {
                    var eventTypesListResult = new List<EventDescriptor>();

                    try
                    {
                        // Records are an event type id, a flag word and a name, ended by an id of
                        // 0.
                        while (true)
                        {
                            var eventTypeId = xMessage.ExtractInt();
                            if (eventTypeId == 0)
                            {
                                // end of buffer; all events have been extracted
                                break;
                            }

                            var eventFlags = xMessage.ExtractInt();
                            var typeName = xMessage.ExtractStr();

                            // Each set flag bit adds one built-in category, so a type with both
                            // the allowed and warning bits gets two; a type with none of the four
                            // bits gets null rather than an empty list.
                            var eventCategories = new List<string>();
                            if ((eventFlags & CommonEvents.FLAG_ALLOWED) != 0)
                            {
                                eventCategories.Add(ACBuiltInEventTypeCategories.CredentialHolderAccessGranted);
                            }

                            if ((eventFlags & CommonEvents.FLAG_DENY) != 0)
                            {
                                eventCategories.Add(ACBuiltInEventTypeCategories.CredentialHolderAccessDenied);
                            }

                            if ((eventFlags & CommonEvents.FLAG_ATT) != 0)
                            {
                                eventCategories.Add(ACBuiltInEventTypeCategories.Warning);
                            }

                            if ((eventFlags & CommonEvents.FLAG_OPRBEGIN) != 0)
                            {
                                eventCategories.Add(ACBuiltInEventTypeCategories.AccessRequest);
                            }

                            eventTypesListResult.Add(new EventDescriptor(NorrinixTypeConverter.CreateEventId(eventTypeId), typeName, TypeId.Door, eventCategories.Count > 0 ? eventCategories : null));
                        }
                    }
                    catch (EndOfBufferException ex)
                    {
                        ACUtil.Log(true, "NorrinixClient.GetEventTypes()", ex.Message + "\n" + ex.StackTrace);
                    }

                    // Assigned even after a truncated reply, so a caller may get the records read
                    // so far rather than null.
                    eventTypesResult = eventTypesListResult;
                }, () => {}, REPLY_TIMEOUT_MS);

                if (!_sc.SendRequest(m, sr))
                {
                    throw new NorrinixClientException(@"SendRequest() failed.");
                }
            }

            // Waiting outside the lock keeps other calls from being held for up to
            // REPLY_TIMEOUT_MS; the reply callback writes eventTypesResult before the listener
            // signals that it is finished.
            sr.AwaitFinish();

            return eventTypesResult;
        }

        /// <summary>
        /// Same request pattern as GetEventTypes, but once the reply is in it also publishes the
        /// state of every listed door through StateChanged.
        /// </summary>
        public List<DeviceDescriptor> GetDevices()
        {
            ServerReplyListener sr = null;
            List<DeviceDescriptor> devicesResult = null;
            List<DeviceStatus> deviceStatusesResult = null;

            lock (_clientLock)
            {
                if (_sc == null || !_isConnected)
                {
                    throw new NorrinixClientException(@"Server is not connected.");
                }

                var m = new Message();
                m.PutRequestHeader(MessageId.GATE_GETAPINFO_REQUEST);

                sr = new ServerReplyListener(xMessage =>
                {
                    var devicesListResult = new List<DeviceDescriptor>();
                    var deviceStatusesListResult = new List<DeviceStatus>();

                    try
                    {
                        while (true)
                        {
                            // A device id of 0 ends the list.
                            var deviceId = xMessage.ExtractInt();
                            if (deviceId == 0)
                            {
                                // end of buffer; all devices have been extracted
                                break;
                            }

                            var readerCount = xMessage.ExtractInt();
                            var type = xMessage.ExtractInt();
                            // Only type 0 is treated as a door; other records are still read in
                            // full to keep the read position in step, but are left out of both
                            // lists.
                            var apName = type == 0 ? TypeId.Door : null;

                            var hardwareTypeId = xMessage.ExtractInt();
                            var runModeId = xMessage.ExtractInt();
                            var name = xMessage.ExtractStr();
                            // A null or empty name is shown as "?".
                            if (string.IsNullOrEmpty(name))
                            {
                                name = "?";
                            }

                            if (apName != null)
                            {
                                devicesListResult.Add(new DeviceDescriptor(readerCount, deviceId, name, apName, null, null));
                                // The run mode id is passed straight through as the device's state
                                // value.
                                deviceStatusesListResult.Add(new DeviceStatus(NorrinixTypeConverter.CreateDeviceId(deviceId), apName, runModeId, null));
                            }
                        }
                    }
                    catch (EndOfBufferException ex)
                    {
                        ACUtil.Log(true, "NorrinixClient.GetDevices()", ex.Message + "\n" + ex.StackTrace);
                    }

                    devicesResult = devicesListResult;
                    deviceStatusesResult = deviceStatusesListResult;
                }, () =>
                {
                    ACUtil.Log(true, @"NorrinixClient", "GetDevices() timeout.");
                }, REPLY_TIMEOUT_MS);

                if (!_sc.SendRequest(m, sr))
                {
                    throw new NorrinixClientException(@"SendRequest() failed.");
                }
            }

            sr.AwaitFinish();

            // Null only when no reply was parsed, so a timeout raises no state change and the
            // method returns null.
            if (deviceStatusesResult != null)
            {
                StateChanged(this, new StateChangedEventArgs(deviceStatusesResult));
            }

            return devicesResult;
        }

        /// <summary>
        /// Looks up one credential holder; returns null if the server reports it missing, the reply
        /// times out, or the data ends before the photo is read.
        /// </summary>
        public CredentialHolderDescriptor GetEmp(int id)
        {
            CredentialHolderDescriptor empResult = null;
            ServerReplyListener sr = null;

            lock (_clientLock)
            {
                if (_sc == null || !_isConnected)
                {
                    throw new NorrinixClientException(@"Server is not connected.");
                }

                var m = new Message();
                m.PutRequestHeader(MessageId.GATE_GETEMPINFO_REQUEST);
                m.PutInt(id);

                sr = new ServerReplyListener(message =>
                {
                    try
                    {
                        var idOut = message.ExtractInt();
                        // A status of 0 means the holder exists; any other value leaves the
                        // remaining fields unread.
                        var exist = message.ExtractInt() == 0;
                        if (exist)
                        {
                            var info = message.ExtractStr();
                            var photoTs = message.ExtractInt();
                            // The photo is sent as a length followed by that many bytes.
                            var photoLen = message.ExtractInt();
                            var photo = message.ExtractBin(photoLen);
                            // The id echoed by the server is used, not the requested one.
                            empResult = new CredentialHolderDescriptor(idOut, info, null, null, photo, photoTs);
                        }
                    }
                    catch (EndOfBufferException ex)
                    {
                        ACUtil.Log(true, "NorrinixClient.GetEmp()", ex.Message + "\n" + ex.StackTrace);
                    }
                }, () => {}, REPLY_TIMEOUT_MS);

                if (!_sc.SendRequest(m, sr))
                {
                    throw new NorrinixClientException(@"SendRequest() failed.");
                }
            }

            sr.AwaitFinish();


            return empResult;
        }

        /// <summary>
        /// Fire-and-forget: nothing waits for a reply, so success means only that the communicator
        /// accepted the message. The mode is written before the device id.
        /// </summary>
        public void SetDeviceMode(int norrinixApId, int targetMode)
        {
            lock (_clientLock)
            {
                if (_isConnected && _sc != null)
                {
                    var m = new Message();
                    m.PutAsyncHeader(MessageId.GATE_ASYNC_SETDEVMODE);
                    m.PutInt(targetMode);
                    m.PutInt(norrinixApId);

                    if (!_sc.SendAsync(m))
                    {
                        throw new NorrinixClientException(@"SendAsync() failed.");
                    }
                }
                else
                {
                    throw new NorrinixClientException(@"Server is not connected.");
                }
            }
        }

        /// <summary>
        /// Only directions A and B are accepted, encoded as 1 and 2; any other value is rejected
        /// before the lock is taken.
        /// </summary>
        public void OpenDevice(int norrinixApId, Direction dir)
        {
            byte direction;
            switch (dir)
            {
                case Direction.DirectionA:
                    direction = 1;
                    break;
                case Direction.DirectionB:
                    direction = 2;
                    break;
                default:
                    direction = 0;
                    break;
            }

            if (direction == 0)
            {
                throw new NorrinixClientException(@"Invalid direction.");
            }

            lock (_clientLock)
            {
                if (_isConnected && _sc != null)
                {
                    var m = new Message();
                    m.PutAsyncHeader(MessageId.GATE_ASYNC_REMOTEKD2);
                    // Field order is action code, device id, direction byte, then a trailing 0.
                    m.PutInt(2 /* open */);
                    m.PutInt(norrinixApId);
                    m.PutByte(direction);
                    m.PutInt(0);

                    if (!_sc.SendAsync(m))
                    {
                        throw new NorrinixClientException(@"SendAsync() failed.");
                    }
                }
                else
                {
                    throw new NorrinixClientException(@"Server is not connected.");
                }
            }
        }

        /// <summary>
        /// Only actions 0 and 1 are accepted; this check runs before the connection check, so a bad
        /// action throws "Invalid action." even when disconnected.
        /// </summary>
        public void SetOprAction(int deviceId, int action)
        {
            if (action != 0 && action != 1)
            {
                throw new NorrinixClientException(@"Invalid action.");
            }

            lock (_clientLock)
            {
                if (_isConnected && _sc != null)
                {
                    var m = new Message();
                    m.PutAsyncHeader(MessageId.GATE_ASYNC_OPRACTION);
                    m.PutInt(deviceId);
                    m.PutInt(action);

                    if (!_sc.SendAsync(m))
                    {
                        throw new NorrinixClientException(@"SendAsync() failed.");
                    }
                }
                else
                {
                    throw new NorrinixClientException(@"Server is not connected.");
                }
            }
        }

        /// <summary>
        /// Runs when the communicator connects: logs in as the admin user and, on success,
        /// subscribes to events and holder updates. Any failure returns quietly, leaving
        /// _isConnected false and Connected unraised.
        /// </summary>
        private void sc_onConnected(object src, EventArgs e)
        {
            var loginSuccessful = false;
            ServerReplyListener sr = null;

            lock (_clientLock)
            {
                // Close may have run between the connection and this handler.
                if (_sc == null) return;

                var m = new Message();
                m.PutRequestHeader(MessageId.GATE_LOGINV3_REQUEST);
                m.PutInt(3 /* GATE_PROTO_VER */);
                m.PutInt(0);
                m.PutStr(_systemProperties.AdminUser);
                // The password is sent as the 16-byte MD5 digest of its UTF-8 bytes rather than as
                // text.
                var md5 = MD5.Create();
                var bytes = Encoding.UTF8.GetBytes(_systemProperties.AdminPassword);
                var hash = md5.ComputeHash(bytes);
                m.PutBin(hash, 16);
                m.PutInt(1); // subscribed

                // A timeout leaves loginSuccessful false, which is handled the same way as a
                // rejected login.
                sr = new ServerReplyListener(r =>
                {
                    var result = r.ExtractInt();
                    if (result == 0 /* GATE_LOGON_OK */)
                    {
                        loginSuccessful = true;
                    }
                }, () => { }, REPLY_TIMEOUT_MS);

                if (!_sc.SendRequest(m, sr)) return;
            }
            // Waits outside the lock, so other calls are not held for up to the reply timeout.
            sr.AwaitFinish();

            if (loginSuccessful)
            {
                lock (_clientLock)
                {
                    // Checked again because Close could have run while the login reply was
                    // awaited.
                    if (_sc == null) return;

                    var m = new Message();
                    m.PutAsyncHeader(MessageId.GATE_ASYNC_SUBCE);
                    // Each listener is registered before its subscribe message is sent, so
                    // messages that follow the subscription already have a handler.
                    _sc.AddAsyncListener(MessageId.GATE_ASYNC_CE, _asyncListener);
                    if (!_sc.SendAsync(m)) return;

                    m = new Message();
                    m.PutAsyncHeader(MessageId.GATE_ASYNC_SUBEMPS_START);
                    _sc.AddAsyncListener(MessageId.GATE_ASYNC_SUBEMPS_UPDATE, _asyncListener);
                    if (!_sc.SendAsync(m)) return;

                    // Set only after both subscribe messages were sent, so requests cannot go out
                    // on a half-set-up connection.
                    _isConnected = true;
                }

                // Raised after the lock is released, so handlers run without holding _clientLock.
                Connected(this, e);

                ACUtil.Log(false, "NorrinixClient", "sc_onConnected() called.");
            }
        }

        /// <summary>
        /// Clears the flag first so requests fail with "Server is not connected." while the link is
        /// down; the communicator itself is kept, so Close is still needed to release it.
        /// </summary>
        private void sc_onDisconnected(object src, EventArgs e)
        {
            lock (_clientLock)
            {
                _isConnected = false;
            }

            Disconnected(this, e);

            ACUtil.Log(false, "NorrinixClient", "sc_onDisconnected() called.");
        }

        /// <summary>
        /// Owned by this client; created in LoadServerCommunicator and cleared in Close, both under
        /// _clientLock.
        /// </summary>
        ServerCommunicator _sc;
        readonly ServerAsyncListener _asyncListener;

        private bool _isConnected = false;
        /// <summary>
        /// Guards _sc and _isConnected; held only while building and sending messages, never while
        /// waiting for a reply.
        /// </summary>
        private readonly object _clientLock = new object();

        private readonly NorrinixSystemProperties _systemProperties;
    }
}
