using SolbeTec.Core.Utils;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Debugger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolbeTec.GMDebug.Utils;
using System.Text;
using System.Net.WebSockets;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace SolbeTec.GMDebug.Networking
{
    /// <summary>
    /// Debugger transport that dials out to the game over a WebSocket. Commands are queued in
    /// m_sendBuffer and go out as one binary message per Send().
    /// </summary>
    class yyWebSocket : SocketBase 
    {
        // ClientWebSockets don't allow multiple asynchronous client requests, but do support multiple concurrent
        // read and write operations.
        // We'll keep our client open for the whole time
        ClientWebSocket sender = null;

        // We'll write to a send buffer
        // All writes to this are pending sends occur in Send()
        byte[] m_sendBuffer;
        /// <summary>
        /// Number of queued bytes in m_sendBuffer. It is reset to zero after every Send, whether
        /// the send succeeded or failed.
        /// </summary>
        int m_tell;

        // For id for general debug purposes
        static int ms_instID = 0;
        /// <summary>
        /// Per-instance number taken from a static counter. The counter is not synchronised, so
        /// instances created concurrently could get the same number.
        /// </summary>
        int m_instID;

        // Holds error code in case of socket error
        int m_errorCode = 0;

        // Constructor
        public yyWebSocket()
        {
            // The first instance gets 1, the second gets 2, and so on.
            m_instID = ++ms_instID;
            // Starts at 512 bytes. WriteCommand and WriteBuffer grow it when needed, and it never
            // shrinks.
            m_sendBuffer = new byte[512];
        }

        // Set-asside a new client
        public override void Initialise()
        {
            // Reuse discards the old client, because CloseSocket sets sender to null so that a
            // fresh client is created below.
            if (sender != null)
            {
                CloseSocket();
            }

            if (sender == null)
            {
                sender = new ClientWebSocket();
            }

            // The state is None until Connect succeeds, so WriteCommand, WriteBuffer and Receive
            // all refuse to act before then.
            state = eSocketState.None;
        }

        // Shut down the socket
        void CloseSocket()
        {
            if (sender != null)
            {
                try
                {
                    // The close task is not awaited, so failures that happen later are not caught
                    // here. Only exceptions thrown synchronously reach the catch.
                    sender.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "sender.shutdown exception: {0}", e.Message);
                }
                // The reference is dropped even if the close threw, so the client is not reused
                // after a failed close.
                sender = null;
                state = eSocketState.None;
            }
        }

        /// <summary>
        /// Appends one complete WebSocket message to buffer by reading 1024-byte frames until
        /// EndOfMessage. It returns true once the loop ends, including after an exception. On an
        /// exception the buffer may be empty or hold only part of the message.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> ReceiveMessageAndWriteToList(List<byte> buffer)
        {
            bool read_msg = false;
            ArraySegment<byte> bytesReceived = new ArraySegment<byte>(new byte[1024]);

            while (!read_msg)
            {
                WebSocketReceiveResult result;

                try
                {
                    result = await sender.ReceiveAsync(bytesReceived, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        Console.WriteLine("Binary message received");
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        Console.WriteLine("Text message received");
                    }
                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Console.WriteLine("Close message received");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    read_msg = true;
                    continue;
                }

                // CloseStatus is null for data frames, so closed is true only for a close frame
                // that carries a status. That frame's payload is dropped.
                bool closed = (result.CloseStatus != WebSocketCloseStatus.Empty && result.CloseStatus.HasValue);

                if (result.EndOfMessage)
                {
                    read_msg = true;
                }

                if (!closed)
                {
                    Console.WriteLine("Receiving " + result.Count + " bytes");
                    // Only the first result.Count bytes of the scratch array are valid for this
                    // frame. Later frames overwrite the same array.
                    for (int i = 0; i < result.Count; ++i)
                    {
                        buffer.Add(bytesReceived.Array[i]);
                    }
                }
             }

            return read_msg;
        }

        // Connect sender to remote
        // This version used is achieved by connecting directly to the socket object
        // (Means we can avoid opening listener sockets in firewalls)
        public override eNetworkError Connect(string _targetIP, int _port, bool _bLoadGameData, bool _bLoadYYDebug)
        {
            m_connectionState = eConnectionState.Connecting;

            var uriBuilder = new UriBuilder("ws", _targetIP, _port);

            try
            {
                // Let's open up:
                sender.ConnectAsync(uriBuilder.Uri, CancellationToken.None).Wait();

                List<byte> buffer = new List<byte>();

                // Let's receive the handshake:
                ReceiveMessageAndWriteToList(buffer).Wait();
                var string_buff = System.Text.Encoding.ASCII.GetString(buffer.ToArray());

                // The game speaks first. Its first message must start with this ASCII banner, or
                // the login is aborted before anything is sent.
                if (string_buff.StartsWith("GM:Studio-Connect") == false)
                {
                    state = eSocketState.Error;
                    return eNetworkError.LoginError;
                }

                m_connectionState = eConnectionState.LoggingIn;
                GotSocketConnection = true;

                // Now we are connected, we'll build a login packet
                SNetworkLogin login = new SNetworkLogin();
                login.SIG1 = 0xcafebabe;
                login.SIG2 = 0xdeadb00b;
                // The message is sized from the marshalled layout of SNetworkLogin, so changing
                // that struct changes what goes out on the wire.
                login.Size = Marshal.SizeOf<SNetworkLogin>();
                login.GameID = 296824970;
                byte[] parsedBytes = Buff.CopyStructure(login);
                ArraySegment<byte> sendMessage = new ArraySegment<byte>(parsedBytes, 0, login.Size);

                // Wait until the login is sent:
                sender.SendAsync(sendMessage, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();

                Console.WriteLine("Sending login of size " + login.Size);

                // Wait until the login message gets received:
                buffer.Clear();
                // The reply to the login is read and discarded. It only has to arrive before any
                // commands are sent.
                ReceiveMessageAndWriteToList(buffer).Wait();

                // Do we want to load the game structure? If not stop the connection process here
                int bytesRead;
                if (_bLoadGameData == true)
                {
                    // Load game data
                    m_connectionState = eConnectionState.LoadingGameData;
                    // This must be set before WriteCommand and Receive run, because both do
                    // nothing unless the state is Connected.
                    state = eSocketState.Connected;

                    if (_bLoadYYDebug == true)
                    {
                        state = eSocketState.Connected;

                        // Request the .yydebug file. When we get it, we'll parse it into the latest checkpoint
                        // before we get the game structure file
                        WriteCommand(eNetworkCommand.eGetYYDebug);
                        // The send is explicit here, although Receive would also flush the queue
                        // itself.
                        Send();

                        // The timeout argument is not used by Receive. The read blocks until a
                        // message arrives or the socket fails.
                        bytesRead = this.Receive(10000);			// We need this in a long time, as we may need to send a LOT of data
                        bool parsed = false;
                        if (bytesRead > 0)
                        {
                            parsed = SolbeTec.GMDebug.Loading.GameLayout.ProjectDebugInfo.Load(this.Buff, bytesRead);
                        }

                        // An empty reply and a reply that fails to parse both abort the
                        // connection.
                        if (parsed == false)
                        {
                            Log.WriteLine(eLog.Critical, "ERROR - failed to load yydebug data");
                            state = eSocketState.Error;
                            return eNetworkError.NULL_Argument;
                        }
                    }

                    // Time to grab - and parse - the game structure file
                    WriteCommand(eNetworkCommand.eGetGameData);
                    Send();

                    // Receive the binary (and read returned byte count as it may just be a parsing error message)
                    bytesRead = this.Receive(kDefaultTimeout);
                    if (bytesRead <= 0)
                    {
                        state = eSocketState.Error;
                        return eNetworkError.NULL_Argument;
                    }

                    // We've got data, we can assume we're actually connected		
                    bool buildTypeWarning = false;
                    if (GameLayout.ParseGameLayout(this.Buff, bytesRead, ref buildTypeWarning) == false)
                    {
                        Log.WriteLine(eLog.Critical, "ERROR - Game structure data invalid");
                        state = eSocketState.Error;

                        // The parser's out flag picks which error code is returned when parsing
                        // fails.
                        return buildTypeWarning ? eNetworkError.RunnerScriptsError : eNetworkError.InvalidNetworkMsg;
                    }
                }
            }
            catch (ArgumentNullException ae)
            {
                Log.WriteLine(eLog.Critical, "ArgumentNullException : {0}", ae.ToString());
                state = eSocketState.Error;
                return eNetworkError.NULL_Argument;
            }
            catch (WebSocketException se)
            {
                state = eSocketState.Error;
                m_connectionState = eConnectionState.Error;
                // This is kept for diagnostics only. Other failures leave m_errorCode unchanged.
                m_errorCode = se.ErrorCode;
                return eNetworkError.Socket_Error;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Unexpected exception : {0}", e.ToString());
                state = eSocketState.Error;
                return eNetworkError.General_Exception;
            }

            // Also reached when _bLoadGameData is false, so the socket is Connected after the
            // handshake alone.
            state = eSocketState.Connected;
            return eNetworkError.None;
        }

        // Sending - buffer send via binary type to avoid 'sender.send must be sent whole or not at all' bug
        // Marshalling to solve this is being investigated as per:
        // http://msdn.microsoft.com/en-gb/library/system.net.sockets.socket.send.aspx#Y4809
        public override bool Send()
        {
            // An empty queue counts as sent, and no empty frame goes on the wire.
            if (m_tell == 0)
            {
                return true;
            }

            ArraySegment<byte> sendMessage = new ArraySegment<byte>(m_sendBuffer, 0, m_tell);
            Console.WriteLine("Sending " + m_tell + " bytes");

            // Up to 4 attempts. On success progess is set to -1, so a result of 0 means all 4
            // attempts threw.
            int progess = 4;
            while (progess > 0)
            {
                try
                {
                    sender.SendAsync(sendMessage, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
                    progess = -1;
                }
                catch
                {
                    // Retry a few times to force sending whole thing or not at all
                    progess--;
                }
            }

            if (progess == 0)
            {
                // Queued data is dropped on failure. The caller has to queue the commands again.
                m_tell = 0;
                Log.WriteLine(eLog.Critical, "Send Failed");
                return false;
            }

            m_tell = 0;
            return true;
        }

        // Receives a message into Buff, return the size
        public override int Receive(int _receiveTimeout = 5000)
        {
            // Returns 0 without changing state when not Connected.
            if (state != eSocketState.Connected)
            {
                return 0;
            }

            // Ensure that we have sent the data before trying to receive
            if (m_sendBuffer != null)
            {
                // The send buffer is never null after construction, so this always flushes the
                // queued commands. Requests therefore reach the game before the reply is awaited.
                Send();
            }

            // Replicate logic whereby Buff is now DataBuffer type
            int result = 0;
            int nBytesReceived = 0;
            int payload = 0;
            uint packetSig = 0;

            List<byte> buffer = new List<byte>();
            try
            {
                ReceiveMessageAndWriteToList(buffer).Wait();

                nBytesReceived = buffer.Count;
                Console.WriteLine("Receive() received " + nBytesReceived + " bytes");

                // A message shorter than the 8-byte header returns 0 here and sets state to
                // Error, like the later header checks.
                if (buffer.Count < 8)
                {
                    Log.WriteLine(eLog.Critical, "Failed to read packet header; read {0} bytes", nBytesReceived);
                    state = eSocketState.Error;
                    return 0;
                }

                // Extract the SIG and the size:
                for (int i = 0; i < 8; ++i)
                {
                    HeaderBuff.StorageBuffer[i] = buffer[i];
                }

                packetSig = HeaderBuff.ReadU32(0);
                // The header size includes its own 8 bytes. For example, a stated size of 108
                // means 100 bytes of payload.
                payload = (int)HeaderBuff.ReadU32(4) - 8;

                // Validate the packet header
                if (nBytesReceived < 8)
                {
                    Log.WriteLine(eLog.Critical, "Failed to read packet header; read {0} bytes", nBytesReceived);
                    state = eSocketState.Error;
                    return 0;
                }

                if (packetSig != 0xbe0badde)
                {
                    Log.WriteLine(eLog.Critical, "Socket receive: invalid SIG");
                    state = eSocketState.Error;
                    return 0;
                }

                // Extra bytes after the stated payload are allowed and ignored. A payload larger
                // than what arrived is rejected.
                if (payload < 0 || payload > nBytesReceived - 8)
                {
                    Log.WriteLine(eLog.Critical, "Socket receive: packet size {0} does not match {1} bytes read", payload, nBytesReceived);
                    state = eSocketState.Error;
                    return 0;
                }

                // Do we need to expand buffer to fit new data?
                if (payload > Buff.BufferSize)
                {
                    Log.WriteLine(eLog.Critical, "Resize buffer for {0} bytes", payload);
                    Buff.Resize(payload);
                }

                // Read the data payload
                for (int i = 8; i < payload + 8; ++i)
                {
                    // The payload is copied to the start of Buff, dropping the 8-byte header.
                    Buff.StorageBuffer[i - 8] = buffer[i];
                }

                // Success
                result = payload;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Socket Receive exception: " + e.Message);
                result = 0;
            }

            // Ensure the reading is back from start
            Buff.Tell = 0;

            // A valid packet with an empty payload gives 0 and falls through to the failure path,
            // which sets state to Error.
            if (result > 0)
            {
                return result;
            }

            // Failure: close connection
            state = eSocketState.Error;

            return 0;
        }

        // Quits the debugger - also means general disconnect
        public override void Quit()
        {
            // This check makes Quit a no-op on a socket that never connected or was already shut
            // down.
            if (state == eSocketState.None)
            {
                return;
            }

            if (sender != null)
            {
                Log.WriteLine(eLog.Critical, "Closing debugger socket");

                // Send a quit signal
                try
                {
                    // The quit command is only queued if state is still Connected. Otherwise only
                    // the socket is closed.
                    WriteCommand(eNetworkCommand.eQuitDebugger);
                    Send();
                    Disconnect();
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "Exception closing debugger socket:{0}", e.Message);
                }
            }

            state = eSocketState.None;
        }

        // Writes a command to the send buffer, use Send() to post it.
        public override bool WriteCommand(eNetworkCommand _cmd, params int[] list)
        {
            if (state != eSocketState.Connected)
            {
                // Socket is shut down
                return false;
            }

            // Create a network packet
            SNetwork_Packet packet = new SNetwork_Packet();
            // Sets the same signature that Receive checks on incoming packets.
            packet.SIG = 0xbe0badde;
            packet.Size = Marshal.SizeOf(packet);
            // Both size fields hold the marshalled struct size, so a command packet carries no
            // extra payload.
            packet.PacketSize = packet.Size;
            packet.Command = _cmd;

            // Add parameters
            if (list.Length >= 1) { packet.Arg1 = (uint)list[0]; }
            if (list.Length >= 2) { packet.Arg2 = (uint)list[1]; }
            if (list.Length >= 3) { packet.Arg3 = (uint)list[2]; }
            if (list.Length >= 4) { packet.Arg4 = (uint)list[3]; }
            if (list.Length >= 5) { packet.Arg5 = (uint)list[4]; }
            if (list.Length >= 6) { packet.Arg6 = (uint)list[5]; }
            if (list.Length >= 7) { packet.Arg7 = (uint)list[6]; }

            // Copy to our send buffer
            byte[] headerBytes = Buff.CopyStructure(packet);

            // Reset buffer if it collides with the final packet ready for sending
            if ((m_tell + packet.Size) > m_sendBuffer.Length)
            {
                // At least doubles the buffer. For example, 500 queued bytes plus a 40-byte packet
                // on a 512-byte buffer grows it to 1024.
                Array.Resize(ref m_sendBuffer, Math.Max(m_tell + packet.Size, m_sendBuffer.Length * 2));
            }

            Array.Copy(headerBytes, 0, m_sendBuffer, m_tell, packet.Size);

            m_tell += packet.Size;
            return true;
        }

        // Writes a buffer to the send buffer, use Send() to post it.
        public override bool WriteBuffer(DataBuffer _buff, int _size)
        {
            if (state != eSocketState.Connected)
            {
                // Socket is shut down
                return false;
            }

            // A zero size is rejected and nothing is queued.
            if (_size == 0)
            {
                return false;
            }

            // Reset buffer if it collides with the final packet ready for sending
            if ((m_tell + _size) > (m_sendBuffer.Length))
            {
                Array.Resize(ref m_sendBuffer, Math.Max(m_tell + _size, m_sendBuffer.Length * 2));
            }

            // Add
            Array.Copy(_buff.StorageBuffer, 0, m_sendBuffer, m_tell, _size);

            m_tell += _size;
            return true;
        }

        // Force a disconnect
        public override void Disconnect()
        {
            CloseSocket();
        }

        // Checks if our sender is connected
        public override bool IsSenderConnected()
        {
            // Requires both a live client object and the Connected state.
            if ((sender != null) && (state == eSocketState.Connected))
            {
                return true;
            }

            return false;
        }

        // Get a local IPv4 IP address
        IPAddress GetLocalIP(IPAddress[] _addresses)
        {
            for (int i = 0; i < _addresses.Length; ++i)
            {
                // Picks the first address whose text contains a dot, which is how IPv4 addresses
                // are written. Returns null if there is none.
                if (_addresses[i].ToString().IndexOf('.') >= 0)
                {
                    return _addresses[i];
                }
            }

            return null;
        }
    }
}
