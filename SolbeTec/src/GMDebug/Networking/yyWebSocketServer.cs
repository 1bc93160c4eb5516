using SolbeTec.Core.Utils;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Debugger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolbeTec.GMDebug.Utils;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace SolbeTec.GMDebug.Networking
{
    /// <summary>
    /// Debugger transport that waits for the game to connect through an HttpListener and then
    /// upgrades that request to a WebSocket.
    /// </summary>
    class yyWebSocketServer : SocketBase 
    {
        HttpListener hlistener = null;
        WebSocket wsocket = null;

        // We'll write to a send buffer
        // All writes to this are pending sends occur in Send()
        byte[] m_sendBuffer;
        int m_tell;

        // For id for general debug purposes
        static int ms_instID = 0;
        /// <summary>
        /// Per-instance number taken from a static counter. The counter is not synchronised.
        /// </summary>
        int m_instID;

        // Holds error code in case of socket error
        int m_errorCode = 0;

        // Constructor
        public yyWebSocketServer()
        {
            m_instID = ++ms_instID;
            m_sendBuffer = new byte[512];
        }

        // Set-asside a new client
        public override void Initialise()
        {
            // Only the existing listener is reused. CloseSocket drops it, and Connect creates a
            // new one.
            if (wsocket != null)
            {
                CloseSocket();
            }

            state = eSocketState.None;
        }

        // Shut down the socket
        void CloseSocket()
        {
            if (hlistener != null)
            {
                try
                {
                    // The listener is set to null only if Close succeeds.
                    hlistener.Close();
                    hlistener = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "Shutting down httplistener exception: {0}", e.Message);
                }
            }

            if (wsocket != null)
            {
                try
                {
                    // Abort drops the connection without a close handshake.
                    wsocket.Abort();
                    wsocket = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "Shutting down websocket server exception: {0}", e.Message);
                }

                // Only a socket that existed resets the state to None.
                state = eSocketState.None;
            }
        }

        /// <summary>
        /// Appends one complete message to buffer, reading 1024-byte frames until EndOfMessage. An
        /// exception also ends the loop and returns true.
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
                    result = await wsocket.ReceiveAsync(bytesReceived, CancellationToken.None);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    read_msg = true;
                    continue;
                }

                // CloseStatus is null for data frames. A close frame with a status has its payload
                // dropped.
                bool closed = (result.CloseStatus != WebSocketCloseStatus.Empty && result.CloseStatus.HasValue);

                if (result.EndOfMessage)
                {
                    read_msg = true;
                }

                if (!closed)
                {
                    for (int i = 0; i < result.Count; ++i)
                    {
                        buffer.Add(bytesReceived.Array[i]);
                    }
                }
            }

            return read_msg;
        }

        // Wait for the remote to connect to us
        public override eNetworkError Connect(string _targetIP, int _port, bool _bLoadGameData, bool _bLoadYYDebug)
        {
            m_connectionState = eConnectionState.Connecting;

            if (hlistener == null)
            {
                hlistener = new HttpListener();
            }

            UriBuilder uriBuilder = new UriBuilder("http", _targetIP, _port);
            try
            {
                // Listen for a connection
                hlistener.Prefixes.Add(uriBuilder.Uri.ToString());
                hlistener.Start();
                var task_request = hlistener.GetContextAsync();
                // Blocks with no timeout until the game sends a request.
                task_request.Wait();
                HttpListenerContext context = task_request.Result;

                // Let's open up:
                if (context.Request.IsWebSocketRequest)
                {
                    HttpListenerWebSocketContext socketContext = null;
                    string protocol = context.Request.Headers["Sec-WebSocket-Protocol"];
                    // The client's requested subprotocol is accepted unchanged.
                    var task_context = context.AcceptWebSocketAsync(protocol);
                    task_context.Wait();
                    socketContext = task_context.Result;
                    wsocket = socketContext.WebSocket;
                    string ip = context.Request.RemoteEndPoint.Address.ToString();
                    Console.WriteLine("Connected: IPAddress {0}", ip);
                    // This must be set before WriteCommand and Receive are used during the
                    // handshake below.
                    state = eSocketState.Connected;
                }
                else
                {
                    // A plain HTTP request is refused with 400 and the connection attempt fails.
                    // The listener is left running.
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    state = eSocketState.Error;
                    return eNetworkError.Socket_Error;
                }

                List<byte> buffer = new List<byte>();

                // Let's receive the handshake:
                ReceiveMessageAndWriteToList(buffer).Wait();
                var string_buff = System.Text.Encoding.ASCII.GetString(buffer.ToArray());

                // After accepting, the game must still send this banner as its first message.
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
                login.Size = Marshal.SizeOf<SNetworkLogin>();
                login.GameID = 296824970;
                byte[] parsedBytes = Buff.CopyStructure(login);
                ArraySegment<byte> sendMessage = new ArraySegment<byte>(parsedBytes, 0, login.Size);

                // Wait until the login is sent:
                wsocket.SendAsync(sendMessage, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();

                Console.WriteLine("Sending login of size " + login.Size);

                // Wait until the login message gets received:
                buffer.Clear();
                // The login reply is read and discarded.
                ReceiveMessageAndWriteToList(buffer).Wait();

                // Do we want to load the game structure? If not stop the connection process here
                int bytesRead;
                if (_bLoadGameData == true)
                {
                    // Load game data
                    m_connectionState = eConnectionState.LoadingGameData;
                    state = eSocketState.Connected;

                    if (_bLoadYYDebug == true)
                    {
                        state = eSocketState.Connected;

                        // Request the .yydebug file. When we get it, we'll parse it into the latest checkpoint
                        // before we get the game structure file
                        WriteCommand(eNetworkCommand.eGetYYDebug);
                        Send();

                        // Receive ignores its timeout argument.
                        bytesRead = this.Receive(10000);			// We need this in a long time, as we may need to send a LOT of data
                        bool parsed = false;
                        if (bytesRead > 0)
                        {
                            parsed = SolbeTec.GMDebug.Loading.GameLayout.ProjectDebugInfo.Load(this.Buff, bytesRead);
                        }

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

                        // The parser's out flag picks the error code that is returned.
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
                m_errorCode = se.ErrorCode;
                return eNetworkError.Socket_Error;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Unexpected exception : {0}", e.ToString());
                state = eSocketState.Error;
                return eNetworkError.General_Exception;
            }

            // Also reached when no game data is loaded.
            state = eSocketState.Connected;
            return eNetworkError.None;
        }

        // Sending - buffer send via binary type to avoid 'sender.send must be sent whole or not at all' bug
        // Marshalling to solve this is being investigated as per:
        // http://msdn.microsoft.com/en-gb/library/system.net.sockets.socket.send.aspx#Y4809
        public override bool Send()
        {
            if (m_tell == 0)
            {
                return true;
            }

            ArraySegment<byte> sendMessage = new ArraySegment<byte>(m_sendBuffer, 0, m_tell);

            // Up to 4 attempts. A result of 0 means every attempt threw.
            int progess = 4;
            while (progess > 0)
            {
                try
                {
                    wsocket.SendAsync(sendMessage, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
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
            if (state != eSocketState.Connected)
            {
                return 0;
            }

            // Ensure that we have sent the data before trying to receive
            if (m_sendBuffer != null)
            {
                // The send buffer is always allocated, so queued commands are always flushed here
                // first.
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

                // A message shorter than the header returns 0 without setting Error.
                if (buffer.Count < 8)
                {
                    return 0;
                }

                // Extract the SIG and the size:
                for (int i = 0; i < 8; ++i)
                {
                    HeaderBuff.StorageBuffer[i] = buffer[i];
                }

                packetSig = HeaderBuff.ReadU32(0);
                // The stated size includes the 8-byte header, so 108 means 100 bytes of payload.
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

                // Trailing extra bytes are ignored. Too few bytes is rejected.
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

            // A packet with an empty payload is treated as a failure.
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
            if (state == eSocketState.None)
            {
                return;
            }
            // No quit command is sent on this side. The sockets are just closed.
            Disconnect();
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
            packet.SIG = 0xbe0badde;
            packet.Size = Marshal.SizeOf(packet);
            // Both size fields are the marshalled struct size.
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
                // At least doubles the buffer, so 512 bytes becomes 1024.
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

            // A zero size queues nothing and returns false.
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
            // Unlike the client version, only the state is checked here, not whether a socket
            // object exists.
            if (state == eSocketState.Connected)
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
                // Returns the first address written with dots, meaning IPv4, or null if there is
                // none.
                if (_addresses[i].ToString().IndexOf('.') >= 0)
                {
                    return _addresses[i];
                }
            }

            return null;
        }
    }
}
