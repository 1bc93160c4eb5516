/*
 * Event arguments that carry one connection state, set in the constructor and read-only outside
 * the class.
 */
using System;
using SolbeTec.GMDebug.Networking;

namespace ConnectionEvents
{
    internal sealed class ConnectionStateEventArgs : EventArgs
    {
        public eConnectionState ConnState { get; private set; }

        public ConnectionStateEventArgs(eConnectionState _connState)
        {
            ConnState = _connState;
        }
    }
}
