/*
 * Lets a caller block until a request's reply or its timeout has been handled. Either callback
 * runs its action first, then sets Finished and signals the event, so anything the action writes
 * is in place once waiting ends.
 */
using System;
using System.Threading;

namespace Norrinix.Client.Server
{
    class ServerReplyListener
    {
        private readonly Action<Message> _replyAction;
        private readonly Action _timeoutAction;
        private readonly ManualResetEvent _finishedWaitHandle;

        public int TimeoutMs { get; private set; }
        public bool Finished { get; private set; }

        public ServerReplyListener(Action<Message> replyAction, Action timeoutAction, int timeoutMs)
        {
            _replyAction = replyAction;
            _timeoutAction = timeoutAction;
            TimeoutMs = timeoutMs;
            Finished = false;
            _finishedWaitHandle = new ManualResetEvent(false);
        }

        public void OnReplyReceived(Message xMessage)
        {
            _replyAction(xMessage);
            Finished = true;
            _finishedWaitHandle.Set();
        }

        public void OnReplyTimeout()
        {
            _timeoutAction();
            Finished = true;
            _finishedWaitHandle.Set();
        }

        /// <summary>
        /// Has no limit of its own; it returns only after OnReplyReceived or OnReplyTimeout has
        /// run.
        /// </summary>
        public void AwaitFinish()
        {
            while (!Finished)
            {
                _finishedWaitHandle.WaitOne();
            }
        }

        /// <summary>
        /// Returns true if the reply finished, or false if the other handle was signalled first.
        /// </summary>
        public bool AwaitFinish(WaitHandle waitHandle)
        {
            WaitHandle.WaitAny(new WaitHandle[] { _finishedWaitHandle, waitHandle });

            return _finishedWaitHandle.WaitOne(0);
        }
    }
}
