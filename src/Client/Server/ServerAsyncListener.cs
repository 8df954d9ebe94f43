/*
 * Wraps a callback so each unsolicited server message passed to OnAsyncReceived is handed straight
 * to it.
 */
using System;

namespace Norrinix.Client.Server
{
    class ServerAsyncListener
    {
        private readonly Action<Message> _asyncAction;

        public ServerAsyncListener(Action<Message> asyncAction)
        {
            _asyncAction = asyncAction;
        }

        public void OnAsyncReceived(Message xMessage)
        {
            _asyncAction(xMessage);
        }
    }
}
