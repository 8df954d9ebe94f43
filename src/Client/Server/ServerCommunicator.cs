/*
 * Keeps one TCP link at a time to the configured server address and port, and reconnects in a loop
 * on a background task that the constructor starts. Each link gets new inbound and outbound
 * queues, a map of reply listeners keyed by transaction id, and one stop event. A receiver thread,
 * a sender thread, a dispatcher task and a ping task all share that event; any of them setting it,
 * or Close cancelling, tears the link down. Callers queue work through SendAsync and SendRequest,
 * which succeed only while the current link's queues are published under _connectionLock. Incoming
 * frames go from the receiver to the dispatcher, which routes them to async or reply listeners.
 * Connected and Disconnected are raised around each link's lifetime.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Configuration;
using Norrinix.Constants;

namespace Norrinix.Client.Server
{
    internal class ServerCommunicator
    {
        /// <summary>
        /// Upper bound on the length field of an incoming frame: 32 * 1024 * 1024 = 33,554,432
        /// bytes. A larger value stops the link rather than allocating the buffer.
        /// </summary>
        public static readonly int MaxIncomingMsgLength = 32 * 1024 * 1024;

        /// <summary>
        /// Target spacing between the starts of two pings. The time spent waiting for the reply is
        /// subtracted from the following sleep.
        /// </summary>
        public static readonly int PING_FREQUENCY_MS = 15 * 1000; // ping server every
        /// <summary>
        /// Idle wait of every worker loop, and the delay between failed connect attempts.
        /// </summary>
        public static readonly int SLEEP_MS = 100;                // iteration every
        /// <summary>
        /// Used both as the limit on a connect attempt and as the ping reply timeout.
        /// </summary>
        public static readonly int REPLY_TIMEOUT_MS = 5 * 1000;   // to wait for reply

        /// <summary>
        /// The ping loop stops the link once this many pings in a row have timed out; any reply
        /// resets the count to zero.
        /// </summary>
        public static readonly int PING_TIMEOUT_THRESHOLD = 2;    // for PING requests

        // events
        public event EventHandler Connected = delegate { };
        /// <summary>
        /// Both events start out holding an empty delegate, so MainTask can raise them without a
        /// null check.
        /// </summary>
        public event EventHandler Disconnected = delegate { };

        // lock object for working with connection
        private readonly object _connectionLock = new object();

        // lock object for cancellation token source
        private readonly object _ctsLock = new object();

        // lock object for async listeners
        private readonly object _asyncListenersLock = new object();

        // inbound/outbound queues
        private ConcurrentQueue<Message> _messagesFromServer = null;
        /// <summary>
        /// These stay null while no link is up. MainTask points them at the current link's objects
        /// under _connectionLock, and the send methods test them for null to refuse work.
        /// </summary>
        private ConcurrentQueue<Message> _messagesToServer = null;

        // reply listeners
        private ConcurrentDictionary<int, KeyValuePair<ServerReplyListener, DateTime>> _replyListeners = null;

        // async listeners
        private Dictionary<int, List<ServerAsyncListener>> _asyncListeners = null;

        // system properties
        private readonly NorrinixSystemProperties _systemProperties;

        // worker threads
        private Thread _receiverThread = null;
        private Thread _senderThread = null;
        /// <summary>
        /// Also read by DispatchMessagesAsync for its log tag, so it must be assigned before that
        /// task runs.
        /// </summary>
        private Task _dispatcherTask = null;
        private Task _pingTask = null;

        // main task
        private Task _mainTask = null;
        /// <summary>
        /// Created once in the constructor and cancelled by Close; there is no way to restart it.
        /// </summary>
        private CancellationTokenSource _mainTaskCts = null;

        /// <summary>
        /// Construction alone starts connecting; no separate start call exists.
        /// </summary>
        public ServerCommunicator(NorrinixSystemProperties systemProperties)
        {
            _systemProperties = systemProperties;
            _asyncListeners = new Dictionary<int, List<ServerAsyncListener>>();

            CancellationToken mainCt;

            // start main task
            lock (_ctsLock)
            {
                if (_mainTaskCts == null)
                    _mainTaskCts = new CancellationTokenSource();
                mainCt = _mainTaskCts.Token;
            }
            // The main loop runs on the thread pool until Close cancels mainCt.
            _mainTask = Task.Run(() => { MainTask(mainCt); });
        }

        /// <summary>
        /// Registers a listener for one code, which is the third int of an incoming ASYNC message.
        /// Adding the same listener twice under one code is ignored, but one listener may sit under
        /// several codes. Registrations live outside the per-link objects, so they survive
        /// reconnects.
        /// </summary>
        public void AddAsyncListener(int icode, ServerAsyncListener listener) // thread-safe
        {
            if (listener == null)
                throw new ArgumentNullException();

            lock (_asyncListenersLock)
            {
                if (_asyncListeners.ContainsKey(icode))
                {
                    if (!_asyncListeners[icode].Contains(listener))
                        _asyncListeners[icode].Add(listener);
                }
                else
                {
                    List<ServerAsyncListener> list = new List<ServerAsyncListener>();
                    list.Add(listener);
                    _asyncListeners.Add(icode, list);
                }
            }
        }
        /// <summary>
        /// With icode 0 or above, the listener is removed from that code only. Any negative value,
        /// including the default -1, removes it from every code. Returns true if it was removed
        /// anywhere. A list left empty is dropped from the map.
        /// </summary>
        public bool RemoveAsyncListener(ServerAsyncListener listener, int icode = -1) // thread-safe
        {
            if (listener == null)
                throw new ArgumentNullException();

            lock (_asyncListenersLock)
            {
                if (icode > -1)
                {
                    if (_asyncListeners.ContainsKey(icode) && _asyncListeners[icode].Remove(listener))
                    {
                        if (_asyncListeners[icode].Count == 0)
                        {
                            _asyncListeners[icode] = null;
                            _asyncListeners.Remove(icode);
                        }
                        return true;
                    }
                }
                else
                {
                    // Matches are collected first because the dictionary cannot be modified while
                    // it is being enumerated.
                    Dictionary<int, ServerAsyncListener> pairsToRemoved = new Dictionary<int, ServerAsyncListener>();
                    foreach (var pair in _asyncListeners)
                        if (pair.Value.Contains(listener))
                            pairsToRemoved.Add(pair.Key, listener);

                    if (pairsToRemoved.Count > 0)
                    {
                        foreach (var pair in pairsToRemoved)
                        {
                            _asyncListeners[pair.Key].Remove(pair.Value);
                            if (_asyncListeners[pair.Key].Count == 0)
                            {
                                _asyncListeners[pair.Key] = null;
                                _asyncListeners.Remove(pair.Key);

                            }
                        }
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Fire-and-forget send. It returns false while no link is up. A queued message belongs to
        /// the current link only: anything still unsent when the link drops is discarded along with
        /// the queue.
        /// </summary>
        public bool SendAsync(Message m) // thread-safe for writing, not thread-safe for reading
        {
            if (m == null)
                throw new ArgumentNullException();
            
            lock (_connectionLock)
            {
                if (_messagesToServer == null)
                    return false;
                else
                    _messagesToServer.Enqueue(m);
            }

            return true;
        }
        /// <summary>
        /// Registers replyListener under the message's transaction id, then queues the message. It
        /// returns false while no link is up. The message is queued only if that transaction id is
        /// not already awaiting a reply.
        /// </summary>
        public bool SendRequest(Message m, ServerReplyListener replyListener) // thread-safe for writing, not thread-safe for reading
        {
            if (m == null || replyListener == null)
                throw new ArgumentNullException();

            lock (_connectionLock)
            {
                if (_messagesToServer == null || _replyListeners == null)
                    return false;

                int trid = m.GetTrId();
                // For example, a TimeoutMs of 5000 makes the request due 5 s after registration.
                // The dispatcher's sweep then calls OnReplyTimeout on its next pass after that.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(replyListener.TimeoutMs);

                try
                {
                    // The listener is registered before the message is queued, so even an
                    // immediate reply finds it.
                    if (_replyListeners.TryAdd(trid, new KeyValuePair<ServerReplyListener, DateTime>(replyListener, deadline)))
                        _messagesToServer.Enqueue(m);
                }
                catch (OverflowException) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Closes any previous client and opens a new one. If the connect has not completed within
        /// REPLY_TIMEOUT_MS, the Wait result is ignored, but GetStream then throws on the
        /// unconnected client; the catch turns that, and any connect failure, into false with the
        /// client closed.
        /// </summary>
        private bool TryConnectAc(ref TcpClient tcpClient)
        {
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }

                tcpClient = new TcpClient();
                tcpClient.ConnectAsync(_systemProperties.Address, _systemProperties.Port).Wait(REPLY_TIMEOUT_MS);
                // Reads and writes that block for more than one second throw. The worker that hit
                // the timeout then catches the exception and stops the link.
                tcpClient.GetStream().WriteTimeout = 1000;
                tcpClient.GetStream().ReadTimeout = 1000;

                return true;
            }
            catch (Exception)
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
                return false;
            }
        }
        /// <summary>
        /// Blocks until the main loop has torn down the current link and returned. It must not be
        /// called from a Connected or Disconnected handler, because those handlers run on the very
        /// task it waits for.
        /// </summary>
        public void Close()
        {
            _mainTaskCts.Cancel();
            _mainTask.Wait();
        }

        /// <summary>
        /// Runs on its own thread until the stop event is set. Each message's first three ints are
        /// read in order as message type, transaction id and code. Every listener callback runs on
        /// this thread, so a slow callback delays all dispatching and the timeout sweep.
        /// </summary>
        private void DispatchMessagesAsync(
            ManualResetEvent mrEvent, 
            ConcurrentQueue<Message> incomingQueue, 
            ConcurrentDictionary<int, KeyValuePair<ServerReplyListener, DateTime>> replyListeners)
        {
            if (mrEvent == null || incomingQueue == null || replyListeners == null)
                throw new ArgumentNullException();

            ACUtil.Log(false, "DISPATCH_TASK_" + _dispatcherTask.Id.ToString(), "Started.");
            while (!mrEvent.WaitOne(0))
            {
                try
                {
                    // The queue is drained completely before the timeout sweep runs.
                    while (!incomingQueue.IsEmpty)
                    {
                        Message message;
                        if (!incomingQueue.TryDequeue(out message))
                            continue;

                        int msgType = message.ExtractInt();
                        int trid = message.ExtractInt();
                        int icode = message.ExtractInt();

                        // Messages of any other type, such as MSGTYPE_REQUEST, are dropped without
                        // logging.
                        if (msgType == MessageId.MSGTYPE_ASYNC)
                        {
                            Dictionary<int, List<ServerAsyncListener>> asyncListenersClone;
                            // Listeners are called on a copy of the map and its lists taken under
                            // the lock, so callbacks may add or remove listeners without deadlock
                            // or enumeration errors.
                            lock (_asyncListenersLock)
                            {
                                // clone under lock
                                asyncListenersClone = _asyncListeners.ToDictionary(p => p.Key, p => new List<ServerAsyncListener>(p.Value));
                            }

                            // No entry means no listener, because RemoveAsyncListener drops empty
                            // lists.
                            if (asyncListenersClone.ContainsKey(icode))
                            {
                                ACUtil.Log(true, "DISPATCH_TASK_" + _dispatcherTask.Id.ToString(), "DispatchMessagesAsync - dispatched ASYNC: " + message);
                                
                                // dispatch after clone
                                foreach (ServerAsyncListener asyncListener in asyncListenersClone[icode])
                                    asyncListener.OnAsyncReceived(message);
                            }
                            else
                            {
                                ACUtil.Log(true, "DISPATCH_TASK_" + _dispatcherTask.Id.ToString(), "DispatchMessagesAsync - got ASYNC with no listeners: " + message);
                            }
                        }
                        else if (msgType == MessageId.MSGTYPE_REPLY)
                        {
                            // The listener is removed only after OnReplyReceived returns.
                            if (replyListeners.ContainsKey(trid))
                            {
                                ACUtil.Log(true, "DISPATCH_TASK_" + _dispatcherTask.Id.ToString(),"DispatchMessagesAsync - dispatched REPLY: " + message);
                                // dispatch
                                replyListeners[trid].Key.OnReplyReceived(message);
                                KeyValuePair<ServerReplyListener, DateTime> tryPopServerReplyListener;
                                replyListeners.TryRemove(trid, out tryPopServerReplyListener);
                            }
                            else
                            {
                                ACUtil.Log(true, "DISPATCH_TASK_" + _dispatcherTask.Id.ToString(),"DispatchMessagesAsync - got REPLY with no listeners: " + message);
                            }
                        }
                    }

                    // clean up old replyListeners
                    {
                        // Expired transaction ids are collected first and removed afterwards.
                        // Deadlines use UtcNow, as in SendRequest, so the comparison stays
                        // consistent. The sweep runs about every SLEEP_MS plus the dispatch time.
                        List<int> trToRemove = new List<int>();
                        foreach (var pair in replyListeners)
                        {
                            ServerReplyListener replyListener = pair.Value.Key;
                            DateTime timeout = pair.Value.Value;

                            if (timeout < DateTime.UtcNow)
                            {
                                replyListener.OnReplyTimeout();
                                trToRemove.Add(pair.Key);
                            }
                        }

                        foreach (int key in trToRemove)
                        {
                            KeyValuePair<ServerReplyListener, DateTime> tryPopReplyListener;
                            replyListeners.TryRemove(key, out tryPopReplyListener);
                        }
                    }

                    // Waits up to SLEEP_MS, but wakes at once when the stop event is set.
                    mrEvent.WaitOne(SLEEP_MS);
                }
                catch (Exception ex)
                {
                    // An exception from parsing or from a callback is only logged. The loop
                    // continues with the rest of the queue, and only the stop event ends it.
                    ACUtil.Log(true, "DISPATCH_TASK_" + _dispatcherTask.Id.ToString(), ex.Message + "\n" + ex.StackTrace);
                }
            }
            // A stopped link answers nothing more, so requests still waiting are released now as
            // timed out: the main loop may itself be waiting on one in a Connected handler.
            foreach (var pair in replyListeners)
            {
                KeyValuePair<ServerReplyListener, DateTime> released;
                // Removing entries from a ConcurrentDictionary while enumerating it is allowed.
                // TryRemove ensures each listener is released here at most once.
                if (replyListeners.TryRemove(pair.Key, out released))
                    released.Key.OnReplyTimeout();
            }
            ACUtil.Log(false, "DISPATCH_TASK_" + _dispatcherTask.Id.ToString(), "Finished.");
        }
        /// <summary>
        /// Sends one ping at a time: it registers a listener, queues the request, waits with
        /// AwaitFinish, checks the timeout count, then sleeps out the rest of the period. Any
        /// exception, including the threshold TimeoutException, sets the stop event and ends the
        /// link.
        /// </summary>
        private void PingServerAsync(
            ManualResetEvent mrEvent, 
            ConcurrentQueue<Message> outgoingQueue,
            ConcurrentDictionary<int, KeyValuePair<ServerReplyListener, DateTime>> replyListeners)
        {
            if (mrEvent == null || outgoingQueue == null || replyListeners == null)
                throw new ArgumentNullException();
            
            try
            {
                ACUtil.Log(false, "PING_TASK", "Started.");
                int pingTimeouts = 0;

                // implicit synchronous ping of server
                while (!mrEvent.WaitOne(0))
                {
                    // Start time of this round, used to keep ping starts PING_FREQUENCY_MS apart.
                    DateTime pingSw = DateTime.UtcNow;

                    // create message
                    Message pingReq = new Message();
                    pingReq.PutRequestHeader(MessageId.GATE_PING_REQUEST);
                    pingReq.PutInt(666);

                    // create listener
                    ServerReplyListener pingListener = new ServerReplyListener(
                        m => { pingTimeouts = 0; },                 // onReply
                        () => { pingTimeouts++; },                  // onTimeout
                        REPLY_TIMEOUT_MS
                    );

                    // The ping is registered directly on this link's map with a REPLY_TIMEOUT_MS
                    // deadline, bypassing SendRequest.
                    int trid = pingReq.GetTrId();
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(pingListener.TimeoutMs);
                    try
                    {
                        // try to add a new request pair to replyListeners
                        if (replyListeners.TryAdd(trid, new KeyValuePair<ServerReplyListener, DateTime>(pingListener, deadline)))
                        {
                            // enqueue message
                            outgoingQueue.Enqueue(pingReq);

                            // wait for reply from the server
                            if (pingListener.AwaitFinish(mrEvent))
                            {
                                // if listener detected an error
                                if (pingTimeouts >= ServerCommunicator.PING_TIMEOUT_THRESHOLD)
                                    throw new TimeoutException("Ping timeout threshold exceeded");

                                // try to wait if the ping query time was shorter than the ping frequency
                                int sleepMs = PING_FREQUENCY_MS - (int)(DateTime.UtcNow - pingSw).TotalMilliseconds;
                                // Example: if the reply arrives after 1200 ms, sleepMs is 15000 -
                                // 1200 = 13800. If 16000 ms have passed, the result is negative
                                // and the next ping starts at once. The sleep also ends when the
                                // stop event is set.
                                if (sleepMs > 0)
                                    mrEvent.WaitOne(sleepMs);
                            }
                        }
                    }
                    catch (OverflowException) { }
                    
                }
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "PING_TASK", ex.Message + "\n" + ex.StackTrace);
                // Setting the event stops the whole link, not just pinging.
                mrEvent.Set();
            }
            ACUtil.Log(false, "PING_TASK", "Finished.");
        }

        /// <summary>
        /// Reads frames made of a 4-byte length, decoded by Message.GetInt and counting the header
        /// itself, followed by the body. The whole frame, header included, is handed to Message.
        /// </summary>
        private Thread StartReceiverThread(
            ManualResetEvent mrEvent,
            NetworkStream networkStream,
            ConcurrentQueue<Message> incomingQueue)
        {
            if (mrEvent == null || networkStream == null || incomingQueue == null)
                throw new ArgumentNullException();

            Thread thread = new Thread(() =>
            {
                try
                {
                    ACUtil.Log(false, "RECEIVER_THREAD", "Started.");
                    while (!mrEvent.WaitOne(0))
                    {
                        // Polls instead of blocking on Read, so the stop event is checked at least
                        // every SLEEP_MS.
                        if (networkStream.DataAvailable)
                        {
                            // receive header (4 bytes)
                            byte[] header = new byte[4];
                            int bytesDone;
                            int bytesTotal = 0;
                            bytesDone = networkStream.Read(header, bytesTotal, 4 - bytesTotal);
                            // A read of zero bytes means the peer closed the connection, so the
                            // link is stopped.
                            if (bytesDone == 0)
                            {
                                mrEvent.Set();
                                break;
                            }
                            bytesTotal += bytesDone;
                            // The header may arrive in pieces, so reading goes on until all 4
                            // bytes are in; a peer that closes midway ends the link.
                            while (bytesTotal < 4)
                            {
                                bytesDone = networkStream.Read(header, bytesTotal, 4 - bytesTotal);
                                if (bytesDone == 0)
                                    throw new EndOfStreamException("Connection closed inside a message header.");
                                bytesTotal += bytesDone;
                            }

                            // get total message length
                            int totalLengthInBytes = Message.GetInt(header, 0);

                            // an invalid length loses the framing, so the link is stopped
                            // server answer length is limited to 32 MB
                            if (totalLengthInBytes < 4 || totalLengthInBytes > MaxIncomingMsgLength)
                            {
                                // The minimum is 4 because the length includes the header. A
                                // length of exactly 4 yields a header-only message, and the read
                                // loop below does not run.
                                mrEvent.Set();
                                break;
                            }

                            // allocate message and copy header data
                            // read the rest of message
                            byte[] buffer = new byte[totalLengthInBytes];
                            // The header is copied so the buffer holds the full frame. Reading
                            // then resumes at offset 4; for example, a length of 20 reads 16 more
                            // bytes.
                            Array.Copy(header, 0, buffer, 0, 4);
                            while (bytesTotal < totalLengthInBytes)
                            {
                                bytesDone = networkStream.Read(buffer, bytesTotal, totalLengthInBytes - bytesTotal);
                                if (bytesDone == 0)
                                    throw new EndOfStreamException("Connection closed inside a message.");
                                bytesTotal += bytesDone;
                            }

                            // enqueue a new incoming message
                            Message message = new Message(buffer, false);
                            // Hands the message to the dispatcher, which is the only consumer of
                            // this queue.
                            incomingQueue.Enqueue(message);
                        }
                        else
                            // nothing to read - sleep a bit
                            mrEvent.WaitOne(SLEEP_MS);
                    }
                }
                catch (Exception ex)
                {
                    ACUtil.Log(true, "RECEIVER_THREAD", ex.Message + "\n" + ex.StackTrace);
                    // This includes read timeouts inside a message: the link is stopped because
                    // the framing can no longer be trusted.
                    mrEvent.Set();
                }
                ACUtil.Log(false, "RECEIVER_THREAD", "Finished.");
            });
                       
            thread.Start();
            return thread;
        }
        /// <summary>
        /// The message is peeked, written, and only then dequeued. This thread is the only
        /// consumer, so the dequeue removes the message that was just written. If Write throws, the
        /// message stays in the queue, which is dropped with the link.
        /// </summary>
        private Thread StartSenderThread(
            ManualResetEvent mrEvent,
            NetworkStream networkStream,
            ConcurrentQueue<Message> outgoingQueue)
        {
            if (mrEvent == null || networkStream == null || outgoingQueue == null)
                throw new ArgumentNullException();

            Thread thread = new Thread(() =>
            {
                try
                {
                    ACUtil.Log(false, "SENDER_THREAD", "Started.");
                    while (!mrEvent.WaitOne(0))
                    {
                        // there is data to send and it is possible to write something
                        if (!outgoingQueue.IsEmpty && networkStream.CanWrite)
                        {
                            Message message;
                            if (outgoingQueue.TryPeek(out message))
                            {
                                // Only GetMsgLen bytes of Buffer are sent, not necessarily the
                                // whole array.
                                networkStream.Write(message.Buffer, 0, message.GetMsgLen());
                                ACUtil.Log(true, "SENDER_THREAD", "Message sent: " + message);
                                outgoingQueue.TryDequeue(out message);
                            }
                        }
                        else
                            // nothing to send or unable to send - sleep a bit
                            mrEvent.WaitOne(SLEEP_MS);
                    }
                }
                catch (Exception ex)
                {
                    ACUtil.Log(true, "SENDER_THREAD", ex.Message + "\n" + ex.StackTrace);
                    mrEvent.Set();
                }
                ACUtil.Log(false, "SENDER_THREAD", "Finished.");
            });

            thread.Start();
            return thread;
        }
        /// <summary>
        /// Each pass builds one link: connect, create the per-link objects, start the four workers,
        /// publish the queues and raise Connected. It then waits for cancellation or the stop
        /// event, joins every worker, closes the socket, unpublishes, raises Disconnected, and
        /// loops back to reconnect.
        /// </summary>
        private void MainTask(CancellationToken mainCt)
        {
            ACUtil.Log(false, "ServerCommunicator", "MainTask started.");

            TcpClient tcpClient = null;

            while (!mainCt.IsCancellationRequested)
            {
                // try to connect to server
                if (!TryConnectAc(ref tcpClient))
                {
                    // sleep
                    mainCt.WaitHandle.WaitOne(SLEEP_MS);
                    // Waits SLEEP_MS before retrying, but cancellation wakes it at once.
                    continue;
                }

                // create queues
                ConcurrentQueue<Message> messagesFromServer = new ConcurrentQueue<Message>();
                // New objects for every link, so no message or listener from an earlier link
                // reaches a later one.
                ConcurrentQueue<Message> messagesToServer = new ConcurrentQueue<Message>();

                // create updict
                ConcurrentDictionary<int, KeyValuePair<ServerReplyListener, DateTime>> replyListeners
                    = new ConcurrentDictionary<int, KeyValuePair<ServerReplyListener, DateTime>>();

                // create manual reset event
                ManualResetEvent jobsEvent = new ManualResetEvent(false);

                // start dispatcher; it and the ping loop run for the link's whole life, so each
                // gets a thread of its own: the Connected handlers block a pool thread until the
                // dispatcher hands them their replies. The task is assigned before it starts
                // because the dispatcher logs its id.
                _dispatcherTask = new Task(() =>
                {
                    DispatchMessagesAsync(jobsEvent, messagesFromServer, replyListeners);
                }, TaskCreationOptions.LongRunning);
                _dispatcherTask.Start();

                // start sender and receiver
                _receiverThread = StartReceiverThread(jobsEvent, tcpClient.GetStream(), messagesFromServer);
                // One NetworkStream is shared, with one thread only reading and one only writing,
                // which NetworkStream supports.
                _senderThread = StartSenderThread(jobsEvent, tcpClient.GetStream(), messagesToServer);

                // start ping
                _pingTask = Task.Factory.StartNew(() =>
                {
                    PingServerAsync(jobsEvent, messagesToServer, replyListeners);
                }, TaskCreationOptions.LongRunning);

                // set connection works to indicate that it can receive events
                lock (_connectionLock)
                {
                    // The queues are published only once every worker is running, and before
                    // Connected is raised, so handlers can send right away.
                    _messagesToServer = messagesToServer;
                    _messagesFromServer = messagesFromServer;
                    _replyListeners = replyListeners;
                }

                // raise connected event
                Connected(this, null);

                // wait for cancellation
                WaitHandle.WaitAny(new WaitHandle[] { mainCt.WaitHandle, jobsEvent });
                // Whichever handle fired, setting the event tells all four workers to stop.
                jobsEvent.Set(); // cancellation raised

                // wait for ping
                _pingTask.Wait();

                // wait for sender and receiver
                _senderThread.Join();
                // The receiver may still be inside a frame read, which can block for up to the
                // one-second read timeout.
                _receiverThread.Join();

                // wait for dispatcher
                _dispatcherTask.Wait();

                // release TCP client and the stop event, which no worker uses any more
                tcpClient.Close();
                tcpClient = null;
                jobsEvent.Dispose();

                // set connection lost to indicate that it cannot receive events
                lock (_connectionLock)
                {
                    // The queues are unpublished before Disconnected is raised, so sends made from
                    // its handlers return false.
                    _messagesToServer = null;
                    _messagesFromServer = null;
                    // The dispatcher has already released pending requests on exit; the loop below
                    // times out any SendRequest registered after that but before this point.
                    _replyListeners = null;
                }

                // raise disconnected event
                Disconnected(this, null);

                // raise onTimeout for all reply listeners
                foreach (var pair in replyListeners)
                    pair.Value.Key.OnReplyTimeout();
            }

            ACUtil.Log(false, "ServerCommunicator", "MainTask finished.");
        }

    }
}
