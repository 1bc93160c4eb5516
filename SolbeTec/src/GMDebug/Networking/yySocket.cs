/*
 * Carries debugger commands and replies between this side and a running game over TCP. Initialise
 * creates a fresh IPv4 stream socket. Connect resolves the host, opens the socket, checks a text
 * greeting and sends a login structure, and can then fetch debug info and the game layout.
 * WriteCommand and WriteBuffer append to an in-memory batch that Send transmits in one call.
 * Receive flushes that batch and then reads one message, an 8-byte header followed by a body, into
 * the inherited Buff. Initialise must run before Connect, because Connect uses the socket it
 * creates, and Quit or Disconnect closes that socket.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using SolbeTec.GMDebug.Utils;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.Core.Utils;

namespace SolbeTec.GMDebug.Networking
{
    sealed class yySocket : SocketBase
    {
        /// <summary>
        /// Cached endpoint and the host text it was resolved from, so a reconnect to the same host
        /// and port skips the DNS lookup.
        /// </summary>
        private IPEndPoint m_remoteEP = null;
        private string m_remoteHost = null;
        private Socket sender = null;
        /// <summary>
        /// Pending outgoing bytes; m_tell counts the filled part, and every Send resets it to zero.
        /// </summary>
        byte[] m_sendBuffer = new byte[512];
        int m_tell = 0;

        /// <summary>
        /// Shared counter that gives each instance a distinct number, starting at 1 for the first
        /// one built.
        /// </summary>
        static int ms_instID = 0;
        int m_instID = 0;
        /// <summary>
        /// Holds the code of the last SocketException raised while connecting.
        /// </summary>
        int m_errorCode;

        public yySocket()
        {
            m_instID = ++ms_instID;
        }

        public override void Initialise()
        {
            // Any earlier socket is shut down and closed first, so Initialise can be called again
            // for a new attempt.
            if (sender != null)
                CloseSocket();
            sender = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            state = eSocketState.None;
        }

        void CloseSocket()
        {
            if (sender != null)
            {
                try
                {
                    // Shutdown is tried only on a connected socket, and each step has its own
                    // catch, so a failed shutdown still lets Close run.
                    if (sender != null && sender.Connected)
                    {
                        sender.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(eLog.Critical | eLog.Default, "sender.shutdown exception: {0}", ex.Message);
                }

                try
                {
                    sender.Close();
                }
                catch (Exception ex)
                {
                    Log.WriteLine(eLog.Critical | eLog.Default, "sender.close exception: {0}", ex.Message);
                }

                sender = null;
                state = eSocketState.None;
            }
        }
        public override eNetworkError Connect(string _targetIP, int _port, bool _bLoadGameData, bool _bLoadYYDebug)
        {
            m_connectionState = eConnectionState.Connecting;
            // The lookup runs again only when the port or host text differs from the cached
            // endpoint; m_remoteEP is cleared first, so a failed lookup leaves it null.
            if (m_remoteEP == null || m_remoteEP.Port != _port || m_remoteHost != _targetIP)
            {
                m_remoteEP = null;
                try
                {
                    IPAddress[] addresslist;
                    addresslist = Dns.GetHostAddresses(_targetIP);

                    // GetLocalIP picks the first IPv4 address. If there is none, the null address
                    // makes the endpoint constructor throw, the catch logs it, and m_remoteEP
                    // stays null, giving LoginError below.
                    IPAddress ipAddress = GetLocalIP(addresslist);

                    m_remoteEP = new IPEndPoint(ipAddress, _port);
                    m_remoteHost = _targetIP;
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical | eLog.Default, "debugger connect exception: " + e.Message);
                }
            }
            if (m_remoteEP == null)
                return eNetworkError.LoginError;

            const string SENDTXT_ASCII = "GM:Studio-Connect"; // ASCII!
            try
            {
                sender.SendTimeout = 1000;
                sender.ReceiveTimeout = 30000;

                sender.Connect(m_remoteEP);

                // The peer speaks first with a greeting. Its final byte is dropped before
                // comparing, so an 18-byte greeting is compared as 17 characters against the
                // expected text.
                int recSize = sender.Receive(Buff.StorageBuffer);
                string recvStr = Encoding.ASCII.GetString(Buff.StorageBuffer, 0, recSize - 1);
                if (recvStr != SENDTXT_ASCII)
                {
                    state = eSocketState.Error;
                    return eNetworkError.LoginError;
                }

                m_connectionState = eConnectionState.LoggingIn;
                GotSocketConnection = true;
                // Handshake
                SNetworkLogin login = new SNetworkLogin();
                login.SIG1 = 0xCAFEBABE;
                login.SIG2 = 0xDEADB00B;
                // Size tells the peer the length of the marshalled structure, and exactly that
                // many bytes are sent.
                login.Size = Marshal.SizeOf(login);
                login.GameID = 296824970;

                byte[] writeBytes = Buff.CopyStructure(login);
                sender.Send(writeBytes, 0, login.Size, SocketFlags.None);
                // The reply to the login is read into Buff, but its contents are not checked.
                recSize = sender.Receive(Buff.StorageBuffer);

                // request the game layout
                if (_bLoadGameData)
                {
                    m_connectionState = eConnectionState.LoadingGameData;
                    // WriteCommand refuses to queue anything unless the state is Connected.
                    state = eSocketState.Connected; // need this to be able to write commands
                    if (_bLoadYYDebug)
                    {
                        state = eSocketState.Connected;
                        WriteCommand(eNetworkCommand.eGetYYDebug);
                        Send();
                        // Debug info gets a longer 10-second wait than the game layout request
                        // below.
                        recSize = Receive(10000);
                        bool debugLoaded = false;
                        if (recSize > 0)
                            debugLoaded = GameLayout.ProjectDebugInfo.Load(Buff, recSize);
                        // A missing or unreadable reply ends the connect with an error state.
                        if (!debugLoaded)
                        {
                            Log.WriteLine(eLog.Critical | eLog.Default, "ERROR - failed to load yydebug data");                            
                            state = eSocketState.Error;
                            return eNetworkError.NULL_Argument;
                        }
                    }

                    WriteCommand(eNetworkCommand.eGetGameData);
                    Send();
                    recSize = Receive(kDefaultTimeout);

                    if (recSize <= 0)
                    {
                        state = eSocketState.Error;
                        return eNetworkError.NULL_Argument;
                    }

                    bool versionError = false;
                    // The parser sets versionError to tell a version mismatch apart from malformed
                    // layout data.
                    if (GameLayout.ParseGameLayout(Buff, recSize, ref versionError) == false)
                    {
                        Log.WriteLine(eLog.Critical | eLog.Default, "ERROR - Game structure data invalid");
                        state = eSocketState.Error;
                        return versionError ? eNetworkError.VersionError : eNetworkError.InvalidGameStructure;
                    }
                }
            }
            catch (ArgumentNullException ane)
            {
                Log.WriteLine(eLog.Critical | eLog.Default, "ArgumentNullException : {0}", ane.ToString());
                state = eSocketState.Error;
                return eNetworkError.NULL_Argument;
            }
            catch (SocketException se)
            {
                state = eSocketState.Error;
                m_connectionState = eConnectionState.Error;
                // The socket's error code is kept, and both the socket state and the connection
                // state are marked as failed.
                m_errorCode = se.ErrorCode;
                return eNetworkError.Socket_Error;
            }
            catch (Exception e)
            {
                if (sender != null) Log.WriteLine(eLog.Critical | eLog.Default, "Unexpected exception : {0}", e.ToString());
                state = eSocketState.Error;
                return eNetworkError.General_Exception;
            }

            state = eSocketState.Connected;
            return eNetworkError.None;
        }

        public override bool Send()
        {
            // The whole batch is sent in one call and retried up to four times. A success sets
            // count to -1 to leave the loop, so count reaches 0 only after four failures.
            int count = 4;
            while (count > 0)
            {
                try
                {
                    sender.Send(m_sendBuffer, 0, m_tell, SocketFlags.None);
                    count = -1;
                }
                catch
                {
                    count--;
                }
            }
            if (count == 0)
            {
                // The batch is dropped whether or not sending succeeded, so a later Send does not
                // retry it.
                m_tell = 0;
                Log.WriteLine(eLog.Critical | eLog.Default, "Send Failed");
                return false;
            }

            m_tell = 0;
            return true;
        }

        public override int Receive(int _receiveTimeout = 5000)
        {
            if (state != eSocketState.Connected)
                return 0;

            // Flushing pending commands first means each request goes out before its reply is
            // awaited.
            if (m_sendBuffer != null)
            {
                Send();
            }
                        
            int received = 0;
            int cnt = 0;
            int msgSize = 0;
            uint msgSIG = 0;
            
            try
            {
                // The timeout applies to each blocking read below, not to the whole message.
                sender.ReceiveTimeout = (_receiveTimeout);
                cnt = sender.Receive(HeaderBuff.StorageBuffer, 0, 8, SocketFlags.None);
                msgSIG = HeaderBuff.ReadU32(0);
                // The header holds a signature and the total length including itself, so the body
                // size leaves out the 8 header bytes; e.g. a header size of 108 leaves a body of
                // 100.
                msgSize = (int)HeaderBuff.ReadU32(4) - 8;
                if (cnt != 8)
                {
                    Log.WriteLine(eLog.Critical | eLog.Default, "Failed to read packet header; read {0} bytes", cnt);
                    state = eSocketState.Error;
                    return 0;
                }

                if (msgSIG != 0xBE11C0DE)
                {
                    Log.WriteLine(eLog.Critical | eLog.Default, "Socket receive: invalid SIG");
                    state = eSocketState.Error;
                    return 0;
                }

                // Buff grows only when needed, so it keeps the largest size seen so far.
                if (msgSize > Buff.BufferSize)
                {
                    Log.WriteLine(eLog.Critical | eLog.Default, "Resize buffer for {0} bytes", msgSize);
                    Buff.Resize(msgSize);
                }

                while (received < msgSize)
                {
                    // TCP can deliver the body in pieces, so reads continue at the offset already
                    // filled until the whole body sits in Buff from index 0.
                    cnt = sender.Receive(Buff.StorageBuffer, received, (msgSize - received), SocketFlags.None);
                    received += cnt;

                    // A read of 0 means the peer closed the connection before the body was
                    // complete.
                    if (cnt <= 0)
                    {
                        Log.WriteLine(eLog.Critical | eLog.Default, "got 0 bytes, received {0}/{1}", received, msgSize);
                        state = eSocketState.Error;
                        return 0;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical | eLog.Default, "Socket Receive exception: " + e.Message);
                // A timeout or any other failure while reading makes this call report no data.
                received = 0;
            }
            // Tell is reset so callers read the body from its start; unlike the file transport,
            // the header is not kept in Buff.
            if (Buff != null)
                Buff.Tell = 0;

            if (received > 0)
                return received;

            // A zero-length body also ends up here and marks the socket as failed.
            state = eSocketState.Error;
            return 0;
        }

        public override void Quit()
        {
            // Nothing is sent when the socket never connected or was already closed.
            if (state == eSocketState.None)
                return;
            if (sender != null)
            {
                Log.WriteLine(eLog.Critical | eLog.Default, "Closing debugger socket");
                try
                {
                    // The quit command is queued only while the state is Connected, and it is sent
                    // before the socket is closed.
                    WriteCommand(eNetworkCommand.eQuitDebugger);
                    Send();
                    Disconnect();
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical | eLog.Default, "Exception closing debugger socket:{0}", e.Message);
                }
            }

            state = eSocketState.None;
        }

        public override bool WriteCommand(eNetworkCommand _cmd, params int[] list)
        {
            if (state != eSocketState.Connected)
                return false;

            SNetwork_Packet pkt = new SNetwork_Packet();
            pkt.SIG = 0xBE11C0DE;
            pkt.Size = Marshal.SizeOf(pkt);
            // PacketSize repeats the structure size, and unused arguments are set to 0 explicitly.
            pkt.PacketSize = pkt.Size;
            pkt.Command = _cmd;
            pkt.Arg1 = list.Length > 0 ? (uint)list[0] : 0;
            pkt.Arg2 = list.Length > 1 ? (uint)list[1] : 0;
            pkt.Arg3 = list.Length > 2 ? (uint)list[2] : 0;
            pkt.Arg4 = list.Length > 3 ? (uint)list[3] : 0;
            pkt.Arg5 = list.Length > 4 ? (uint)list[4] : 0;
            pkt.Arg6 = list.Length > 5 ? (uint)list[5] : 0;
            pkt.Arg7 = list.Length > 6 ? (uint)list[6] : 0;

            byte[] temp = Buff.CopyStructure(pkt);
            if (m_tell + pkt.Size > m_sendBuffer.Length)
            {
                Array.Resize(ref m_sendBuffer, Math.Max(m_tell + pkt.Size, m_sendBuffer.Length * 2));
            }
            
            Array.Copy(temp, 0, m_sendBuffer, m_tell, pkt.Size);
            m_tell += pkt.Size;
            return true;
        }

        public override bool WriteBuffer(DataBuffer _buff, int _size)
        {
            if (state != eSocketState.Connected || _size == 0)
                return false;

            YYDebug.Assert(_size <= _buff.StorageBuffer.Length);

            // The buffer at least doubles when it overflows, e.g. m_tell 0 and a 3000-byte buffer
            // against 512 bytes give max(3000, 1024) = 3000.
            if (m_tell + _size > m_sendBuffer.Length)
            {
                Array.Resize(ref m_sendBuffer, Math.Max(m_tell + _size, m_sendBuffer.Length * 2));
            }

            Array.Copy(_buff.StorageBuffer, 0, m_sendBuffer, m_tell, _size);
            m_tell += _size;
            return true;
        }

        public override void Disconnect()
        {
            CloseSocket();
        }

        public override bool IsSenderConnected()
        {
            // All three must hold: a socket exists, the socket reports itself connected, and
            // Connect finished successfully.
            return sender != null && sender.Connected && state == eSocketState.Connected;
        }

        IPAddress GetLocalIP(IPAddress[] _addresses)
        {            
            // An address whose text contains a dot is taken as IPv4, matching the InterNetwork
            // socket created in Initialise; null is returned when there is none.
            for (int i = 0; i < _addresses.Length; i++)
            {
                if (_addresses[i].ToString().IndexOf('.') >= 0)
                    return _addresses[i];
            }

            return null;
        }
    }
}
