/*
 * Runs a WebSocket server on a local address that accepts one debugger client and exchanges binary
 * command packets with it. Connect drives the session: it listens, accepts, answers the HTTP
 * upgrade, reads a text greeting, and sends a login structure. When asked, it also fetches debug
 * info and game layout data and hands them to GameLayout. WriteCommand and WriteBuffer queue
 * outgoing bytes in m_sendBuffer at position m_tell, and Send wraps the whole queue in a single
 * frame. Receive flushes that queue, decodes incoming frames and copies the packet body into Buff;
 * the state field decides which of these calls do anything.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SolbeTec.Core.Utils;

using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Utils;
using SolbeTec.GMDebug.Loading;

#endregion

namespace SolbeTec.GMDebug.Networking
{
    #region WebSocket Server 

    internal class yyWebSocketServer2 : SocketBase
    {
        /// <summary>
        /// Created lazily by the first Connect and reused by later calls; it is nulled only by
        /// CloseSocket or by Connect's handshake and Buff failure paths, which forces a fresh
        /// listener next time.
        /// </summary>
        TcpListener tcplistener = null;
        /// <summary>
        /// The single accepted connection and its stream; both are set by Connect and used by every
        /// send and receive.
        /// </summary>
        TcpClient client;
        NetworkStream stream;

        /// <summary>
        /// Number of bytes queued in m_sendBuffer and not yet sent; Send resets it to zero whether
        /// the send succeeds or fails.
        /// </summary>
        int m_tell = 0;

        /// <summary>
        /// Grows on demand in WriteCommand and WriteBuffer to either the exact size needed or
        /// double its current length, whichever is larger.
        /// </summary>
        byte[] m_sendBuffer = new byte[512];

        /// <summary>
        /// Shared counter that gives each new instance the next number, so the first instance gets
        /// 1.
        /// </summary>
        static int ms_instID;
        int m_instID;

        /// <summary>
        /// Holds the ErrorCode of the last WebSocketException or SocketException caught by Connect.
        /// </summary>
        int m_errorCode = 0;

        public yyWebSocketServer2()
        {
            m_instID = ++ms_instID;
        }

        /// <summary>
        /// Only resets state; the listener, client and queued bytes are left as they are.
        /// </summary>
        public override void Initialise()
        {
            state = eSocketState.None;
        }

        /// <summary>
        /// Stops the listener and drops the reference so the next Connect builds a new one; if Stop
        /// throws, the failure is logged and the reference is kept.
        /// </summary>
        private void CloseSocket()
        {
            if (tcplistener != null)
            {
                try
                {
                    tcplistener.Stop();
                    tcplistener = null;
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "Shutting down httplistener exception: {0}", e.Message);
                }
            }

        }

        /// <summary>
        /// Spins until at least three bytes are waiting, then drains everything available into
        /// buffer. It walks the WebSocket frames found there, unmasking each masked payload and
        /// packing the decoded bytes at the front of the list. Frame headers are then trimmed away,
        /// so the list ends up holding only payload bytes. Returns true if at least one non-empty
        /// masked frame was decoded.
        /// </summary>
        private bool ReceiveMessageAndWriteToList(List<byte> buffer)
        {
            bool bNewBytes = false;

            while (!stream.DataAvailable) ;
            while (client.Available < 3) ;

            int nSize = client.Available;
            do
            {
                // Available is read again on each pass so bytes that arrive while copying are
                // picked up before leaving the loop.
                nSize = client.Available;
                {
                    byte[] bytes = new byte[nSize];

                    stream.Read(bytes, 0, nSize);
                    
                    for (int i = 0;i < nSize;++i)
                    {
                        buffer.Add(bytes[i]);
                    }
                }

            } while (client.Available > 0); 

            bool fin = false;
            bool mask = false;
            int opcode;
            int offset;

            fin = false;
            mask = false;
            offset = 0;
            int sizeWithoutPackets = 0;
            // Stops after the frame carrying the FIN bit, or when the offset runs past the bytes
            // collected.
            while (!fin && offset < buffer.Count)
            {
                // The first header byte holds FIN in its high bit and the opcode in its low bits;
                // the second holds the mask bit in its high bit and a seven-bit length.
                fin = (buffer[offset] & 0x80) != 0;
                mask = (buffer[offset + 1] & 0x80) != 0;

                opcode = buffer[offset] & 0x7f;

                int msglen = buffer[offset + 1] & 0x7f;
                int offset_data = 2;
                // A length of 126 means the real length follows as two big-endian bytes; they are
                // swapped for BitConverter on a little-endian machine, so 0x01 0x2C gives 300.
                if (msglen == 126)
                {
                    msglen = BitConverter.ToUInt16(new byte[] { buffer[offset + 3], buffer[offset + 2] }, 0);
                    offset_data = 4;
                }
                else if (msglen == 127)
                {
                    // A length of 127 means an eight-byte big-endian length follows, reversed the
                    // same way before conversion.
                    ulong msglen64 = BitConverter.ToUInt64(new byte[] { buffer[offset + 9], buffer[offset + 8], buffer[offset + 7], buffer[offset + 6], buffer[offset + 5],buffer[offset + 4],buffer[offset + 3], buffer[offset + 2]}, 0);
                    // Lengths beyond int range are rejected because the list and arrays below are
                    // indexed by int.
                    if (msglen64 > int.MaxValue)
                        throw new InvalidDataException("WebSocket frame length exceeds received data");
                    msglen = (int)msglen64;
                    offset_data = 10;
                }

                if (msglen == 0)
                {
                    Console.WriteLine("msglen == 0");
                }
                else if (mask)
                {
                    // Keeps reading until the list holds the header, the four-byte mask key and
                    // the whole payload for this frame.
                    while (msglen > buffer.Count - (offset + offset_data + 4))
                    {
                        while (client.Available == 0) ;
                        byte[] more = new byte[client.Available];
                        int nRead = stream.Read(more, 0, more.Length);
                        for (int k = 0; k < nRead; ++k)
                            buffer.Add(more[k]);
                    }

                    byte[] decoded = new byte[msglen];
                    // The mask key sits right after the length field; payload byte i is XORed with
                    // key byte i % 4, so byte 5 uses masks[1].
                    byte[] masks = new byte[4] { buffer[offset + offset_data], buffer[offset + offset_data + 1], buffer[offset + offset_data + 2], buffer[offset + offset_data + 3] };
                    offset_data += 4;

                    for (int i = 0; i < msglen; ++i)
                        decoded[i] = (byte)(buffer[offset + offset_data + i] ^ masks[i % 4]);

                    // The decoded copy is taken first, so overwriting the front of the list cannot
                    // disturb the payload bytes being read.
                    for (int i = 0; i < msglen; ++i)
                        buffer[sizeWithoutPackets++] = (decoded[i]);

                    bNewBytes = true;
                    }
                    else
                        Console.WriteLine("mask bit not set");

                    // Moves to the next frame: for a masked 5-byte payload, offset_data is 2 + 4 =
                    // 6, so the offset advances by 11.
                    offset += msglen + offset_data;
            }


            // Drops everything after the packed payload bytes, including every raw frame header.
            buffer.RemoveRange(sizeWithoutPackets, buffer.Count - sizeWithoutPackets);

            return bNewBytes;
         }



        /// <summary>
        /// Blocks until a client connects, then runs the handshake, greeting, login and optional
        /// data loads in that fixed order. Any step that fails returns an error code and sets state
        /// to Error. Exceptions are mapped to error codes instead of being thrown to the caller.
        /// </summary>
        public override eNetworkError Connect(string _targetIP, int _port, bool _bLoadGameData, bool _bLoadYYDebug)
        {
            m_connectionState = eConnectionState.Connecting;
            try
            {
                if (tcplistener == null)
                {
                    // Resolves localhost and prefers its first IPv4 address, falling back to the
                    // first address of any family.
                    IPHostEntry host = Dns.GetHostEntry("localhost");
                    IPAddress ip = host.AddressList[0];
                    foreach (IPAddress address in host.AddressList)
                    {
                        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ip = address;
                            break;
                        }
                    }

                    tcplistener = new TcpListener(ip, _port);
                }


                tcplistener.Start();
                // AcceptTcpClient blocks until a client arrives; only one client is served.
                client = tcplistener.AcceptTcpClient();
                Console.WriteLine("A client connected.");

                stream = client.GetStream();


                while (!stream.DataAvailable) ;
                while (client.Available < 3) ;

                {
                    // Whatever bytes are waiting at this point are treated as the complete HTTP
                    // upgrade request.
                    byte[] bytes = new byte[client.Available];
                    stream.Read(bytes, 0, client.Available);
                    {
                        string request = Encoding.UTF8.GetString(bytes);
                        if (Regex.IsMatch(request, @"^GET", RegexOptions.IgnoreCase))
                        {
                            Console.WriteLine("=====Handshaking from client=====\n{0}",
                                              request);
                            // 1. Obtain the value of the "Sec-WebSocket-Key" request header without any leading or trailing whitespace
                            // 2. Concatenate it with "258EAFA5-E914-47DA-95CA-C5AB0DC85B11" (a special GUID specified by RFC 6455)
                            // 3. Compute SHA-1 and Base64 hash of the new value
                            // 4. Write the hash back as the value of "Sec-WebSocket-Accept" response header in an HTTP response
                            string swk = Regex.Match(request, "Sec-WebSocket-Key: (.*)").Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                            string swkAndSalt = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(swk)));
                            // The blank line after the accept header ends the HTTP response; the
                            // client also sees "binary" offered as the subprotocol.
                            byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\n" + "Connection: Upgrade\r\n" + "Upgrade: websocket\r\n" + "Sec-WebSocket-Protocol: binary\r\n" + "Sec-WebSocket-Accept: " + swkAndSalt + "\r\n\r\n");
                            stream.Write(response, 0, response.Length);
                            var resp = Encoding.UTF8.GetString(response);
                            Console.WriteLine("Response sent {0}\n", resp);

                            // Setting Connected here is what lets the check below pass and lets
                            // WriteCommand and Receive work later in this method.
                            state = eSocketState.Connected;

                        }
                        else
                        {
                            Console.WriteLine("Unexpected data attempting to connect to debugger");
                        }


                        // A request that does not start with GET leaves state untouched, so the
                        // session is abandoned unless state was already Connected.
                        if (state != eSocketState.Connected)
                        {
                            tcplistener = null;
                            state = eSocketState.Error;
                            return eNetworkError.Socket_Error;
                        }

                        // Buff must exist because the login structure is serialised through it and
                        // Receive copies packet bodies into it.
                        if (Buff == null)
                        {
                            tcplistener = null;
                            state = eSocketState.Error;
                            return eNetworkError.Socket_Error;
                        }

                        // The first WebSocket message after the upgrade must be ASCII text
                        // starting with GM:Studio-Connect; anything else ends the attempt with
                        // LoginError.
                        List<byte> Buffer = new List<byte>();
                        ReceiveMessageAndWriteToList(Buffer);
                        byte[] s = Buffer.ToArray();
                        string str = System.Text.ASCIIEncoding.ASCII.GetString(s);

                        if (!str.StartsWith("GM:Studio-Connect"))
                        {
                            state = eSocketState.Error;
                            return eNetworkError.LoginError;
                        }

                        // send back login stuff    
                        m_connectionState = eConnectionState.LoggingIn;
                        GotSocketConnection = true;

                        // Fills the login structure with fixed signature and game id values; Size
                        // is its marshalled size, and that is also the number of bytes sent.
                        SNetworkLogin login = new SNetworkLogin();
                        login.SIG1 = 0xCAFEBABE;
                        login.SIG2 = 0xDEADB00B;
                        login.Size = Marshal.SizeOf(login);
                        login.GameID = 296824970;

                        byte[] orgHeaderData = Buff.CopyStructure(login);

                        ArraySegment<byte> buffs = new ArraySegment<byte>(orgHeaderData, 0, login.Size);

                        // Sent as a single binary frame (opcode 2), bypassing the m_sendBuffer
                        // queue.
                        SendMessage(client, buffs, 2);

                        System.Console.WriteLine("Sending login of size " + login.Size);
                        Buffer.Clear();
                        // Reads the client's reply to the login; its content is not inspected.
                        ReceiveMessageAndWriteToList(Buffer);


                        int success = 0;



                        // Debug info, when requested, is always fetched before game data, and with
                        // a longer timeout value than the game data request.
                        if (_bLoadGameData)
                        {
                            m_connectionState = eConnectionState.LoadingGameData;
                            state = eSocketState.Connected;

                            bool bYYDebugDataLoaded = false;
                            if (_bLoadYYDebug)
                            {
                                state = eSocketState.Connected;

                                // get project debug info (from yydebug)

                                WriteCommand(eNetworkCommand.eGetYYDebug);
                                Send();
                                success = Receive(10000);
                                if (success > 0)
                                    bYYDebugDataLoaded = GameLayout.ProjectDebugInfo.Load(Buff, success);
                                if (!bYYDebugDataLoaded)
                                {
                                    Log.WriteLine(eLog.Critical, "ERROR - failed to load yydebug data");
                                    state = eSocketState.Error;
                                    return eNetworkError.NULL_Argument;
                                }
                            }

                            // get game data
                            WriteCommand(eNetworkCommand.eGetGameData);
                            Send();
                            success = Receive(kDefaultTimeout);
                            if (success <= 0)
                            {
                                state = eSocketState.Error;
                                return eNetworkError.NULL_Argument;
                            }

                            bool bYYDebugDataFixedUp = false;
                            // ParseGameLayout reports through the ref flag whether debug data was
                            // fixed up, and that choice selects World_Corrupt or Mem_Corrupt.
                            if (!GameLayout.ParseGameLayout(Buff, success, ref bYYDebugDataFixedUp))
                            {
                                Log.WriteLine(eLog.Critical, "ERROR - Game structure data invalid");
                                state = eSocketState.Error;
                                return bYYDebugDataFixedUp ? eNetworkError.World_Corrupt : eNetworkError.Mem_Corrupt;
                            }


                        }


                    }
                }

            }
            
            catch (ArgumentNullException e)
            {
                Log.WriteLine(eLog.Critical, "ArgumentNullException : {0}", e.ToString());
                state = eSocketState.Error;
                return eNetworkError.NULL_Argument;
            }
            catch (WebSocketException e)
            {
                state = eSocketState.Error;
                m_connectionState = eConnectionState.Error;
                // The socket error code is kept in m_errorCode; the caller only receives
                // Socket_Error.
                m_errorCode = e.ErrorCode;
                return eNetworkError.Socket_Error;
            }
            catch (SocketException e)
            {
                // A socket failure is reported to the user as a port problem, since binding the
                // listener is the most likely socket call to fail here.
                StudioConsole.WriteLine("Unable to connect on port {0}, please change value at General Settings->Debugging->Debugger Port", _port);

                state = eSocketState.Error;
                m_connectionState = eConnectionState.Error;
                m_errorCode = e.ErrorCode;
                return eNetworkError.Socket_Error;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Unexpected exception : {0}", e.ToString());
                state = eSocketState.Error;
                return eNetworkError.General_Exception;
            }

            // Reached when the greeting and login succeed, whether or not game data was requested.
            state = eSocketState.Connected;
            return eNetworkError.None;
        }


        // Call this to send data
        private void SendMessage(TcpClient client, ArraySegment<byte> payload, int opcode)
        {
            // Builds one final, unmasked frame in memory and then writes it to the client's
            // stream. Server-to-client frames carry no mask.
            using (var ms = new MemoryStream())
            {
                byte finBitSetAsByte = 0;

                finBitSetAsByte = (byte)(finBitSetAsByte | 0x80);
                // FIN plus opcode 2 gives 0x82.
                finBitSetAsByte += (byte)opcode;

                ms.WriteByte(finBitSetAsByte); // send the FIN bit & opcode
                                               // so, the byte serialized is 2, which turns out to be x82 hex

                byte maskBitSetAsByte = 0;

                // Payloads of up to 125 bytes carry their length in the second byte; up to 65535
                // bytes use 126 plus two big-endian bytes, so 300 is written as 0x7E 0x01 0x2C;
                // anything larger uses 127 plus eight big-endian bytes.
                if (payload.Count <= 125)
                {
                    maskBitSetAsByte |= (byte)payload.Count;
                    ms.WriteByte(maskBitSetAsByte);
                }
                else if (payload.Count <= UInt16.MaxValue)
                {
                    maskBitSetAsByte |= (byte)126;
                    ms.WriteByte(maskBitSetAsByte);

                    byte[] bytes = BitConverter.GetBytes((int)payload.Count);
                    // GetBytes gives little-endian bytes, so the low two are reversed to get
                    // network order.
                    Array.Reverse(bytes, 0, 2);
                    ms.Write(bytes, 0, 2);
                }
                else
                {
                    maskBitSetAsByte |= (byte)127;
                    ms.WriteByte(maskBitSetAsByte);

                    byte[] bytes = BitConverter.GetBytes((ulong)payload.Count);
                    Array.Reverse(bytes);
                    ms.Write(bytes, 0, 8);
                }

                // Copies from index 0 of the array; every segment built in this class starts at 0.
                ms.Write(payload.Array, 0, payload.Count);

                NetworkStream stream = (client.GetStream());
                // The finished frame is written one byte at a time.
                foreach (byte b in ms.ToArray())
                {
                    stream.WriteByte(b);
                }
            }
        }


        /// <summary>
        /// Sends the whole queue as one binary frame, trying up to four times and swallowing
        /// exceptions between attempts. The queue is cleared on both success and failure, so failed
        /// data is never resent. An empty queue returns true without writing anything.
        /// </summary>
        public override bool Send()
        {
            if (m_tell == 0) { return true; }

            ArraySegment<byte> buff = new ArraySegment<byte>(m_sendBuffer, 0, m_tell);
            int tries = 4;

            while (tries > 0)
            {
                try
                {
                    SendMessage(client, buff, 2);
                    break;
                }
                catch
                {
                    --tries;
                }
            }

            if (tries <= 0)
            {
                m_tell = 0;
                Log.WriteLine(eLog.Critical, "Send Failed");
                return false;
            }

            m_tell = 0;

            return true;
        }

        /// <summary>
        /// Receive <br/>
        /// Receive a data body from the remote machine<br/>
        /// @return (int) - Returns the number of bytes read<br/><br/>
        /// </summary>
        public override int Receive(int _receiveTimeout = 5000)
        {
            if (state != eSocketState.Connected) { return 0; }

            if (m_sendBuffer != null)
                Send();

            int bytesRead = 0;

            int availableBytes = 0;

            int expectedBytes = 0;

            uint sig = 0;
            List<byte> array_buffer = new List<byte>();
            try
            {
                ReceiveMessageAndWriteToList(array_buffer);
                availableBytes = array_buffer.Count;
                // Too few bytes for a header returns 0 but leaves state unchanged.
                if (array_buffer.Count < 8)
                {
                    return 0; // failed
                }

                if (HeaderBuff == null) { return 0; }
                // The eight-byte header holds a signature at offset 0 and the total packet size,
                // header included, at offset 4; a size of 108 means 100 body bytes are expected.
                for (int j = 0; j < 8; ++j)
                    HeaderBuff.StorageBuffer[j] = array_buffer[j];

                sig = HeaderBuff.ReadU32(0);
                expectedBytes = (int)HeaderBuff.ReadU32(4) - 8; // work out how much data to expect

                if (availableBytes < 8)
                {
                    Log.WriteLine(eLog.Critical, "Failed to read packet header; read {0} bytes", availableBytes);
                    goto SocketError;
                }
                
                if (sig != 0xBE11C0DE)
                {
                    Log.WriteLine(eLog.Critical, "Socket receive: invalid SIG");
                    goto SocketError;
                }

                if (expectedBytes < 0)
                {
                    Log.WriteLine(eLog.Critical, "Socket receive: invalid packet size");
                    goto SocketError;
                }

                // Buff grows to fit the body; it never shrinks here.
                if (expectedBytes > Buff.BufferSize)
                {
                    Log.WriteLine(eLog.Critical, "Resize buffer for {0} bytes", expectedBytes);
                    Buff.Resize(expectedBytes);
                }
             
                // The first pass starts after the header at index 8. availSize is the end index,
                // capped at the bytes held. If the body is still short, consumed bytes are
                // dropped, more frames are read, and copying resumes from index 0. For 100
                // expected bytes and a 60-byte first message, 52 bytes are copied, then the
                // remaining 48 come from later messages.
                int index = 8;
                do
                {
                   
                    int availSize = (expectedBytes - bytesRead) + index;

                    if (availSize > array_buffer.Count)
                        availSize = array_buffer.Count;

                    for (int j = index; j < availSize; ++j)
                        Buff.StorageBuffer[j - index + bytesRead] = array_buffer[j];

                    bytesRead += availSize - index;

                    if (bytesRead < expectedBytes)
                    {
                        array_buffer.RemoveRange(0, availSize);                        
                        ReceiveMessageAndWriteToList(array_buffer);
                        index = 0;
                    }
                } while (bytesRead < expectedBytes);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Socket Receive exception: " + e.Message);
                bytesRead = 0;
            }

            // Rewinds Buff so readers of the body start at its beginning.
            Buff.Tell = 0;

            if (bytesRead > 0) { return bytesRead; }

        // Reached by the goto jumps and also when nothing was copied, which includes an exception
        // or a zero-length body; every such case sets state to Error.
        SocketError:
            state = eSocketState.Error;

            return 0;
        }

        /// <summary>
        /// Does nothing if the session was never started; otherwise closes the listener and returns
        /// state to None so a new Connect can run.
        /// </summary>
        public override void Quit()
        {
            if (state == eSocketState.None) { return; }
            Disconnect();
            state = eSocketState.None;
        }

        /// <summary>
        /// Appends one fixed-size command packet to the send queue without sending it. Size and
        /// PacketSize are both the marshalled size of the structure. Up to seven arguments are
        /// stored as unsigned values and any extras are ignored. Returns false when not Connected.
        /// </summary>
        public override bool WriteCommand(eNetworkCommand _cmd, params int[] list)
        {
            if (state != eSocketState.Connected) { return false; }

            SNetwork_Packet outgoing_packet = new SNetwork_Packet();
            outgoing_packet.SIG = 0xBE11C0DE;
            outgoing_packet.Size = Marshal.SizeOf(outgoing_packet);
            outgoing_packet.PacketSize = outgoing_packet.Size;
            outgoing_packet.Command = _cmd;
            if (list.Length > 0) { outgoing_packet.Arg1 = (uint)list[0]; }
            if (list.Length > 1) { outgoing_packet.Arg2 = (uint)list[1]; }
            if (list.Length > 2) { outgoing_packet.Arg3 = (uint)list[2]; }
            if (list.Length > 3) { outgoing_packet.Arg4 = (uint)list[3]; }
            if (list.Length > 4) { outgoing_packet.Arg5 = (uint)list[4]; }
            if (list.Length > 5) { outgoing_packet.Arg6 = (uint)list[5]; }
            if (list.Length > 6) { outgoing_packet.Arg7 = (uint)list[6]; }

            byte[] orgHeaderData = Buff.CopyStructure(outgoing_packet);

            // For example, with 500 bytes queued in a 512-byte buffer and 40 more to add, the
            // buffer grows to max(540, 1024) = 1024.
            if (m_tell + outgoing_packet.Size > m_sendBuffer.Length) { Array.Resize(ref m_sendBuffer, Math.Max(m_tell + outgoing_packet.Size, m_sendBuffer.Length * 2)); }
            Array.Copy(orgHeaderData, 0, m_sendBuffer, m_tell, outgoing_packet.Size);
            m_tell += outgoing_packet.Size;

            return true;
        }

        /// <summary>
        /// Appends the first _size bytes of _buff's storage to the send queue; a zero size or a
        /// state other than Connected returns false and queues nothing.
        /// </summary>
        public override bool WriteBuffer(DataBuffer _buff, int _size)
        {
            if (state != eSocketState.Connected) { return false; }
            if (_size == 0) { return false; }

            if (m_tell + _size > m_sendBuffer.Length) { Array.Resize(ref m_sendBuffer, Math.Max(m_tell + _size, m_sendBuffer.Length * 2)); }

            Array.Copy(_buff.StorageBuffer, 0, m_sendBuffer, m_tell, _size);
            m_tell += _size;

            return true;
        }

        /// <summary>
        /// Only the listener is shut down; state is left for Quit to reset.
        /// </summary>
        public override void Disconnect()
        {
            CloseSocket();
        }

        public override bool IsSenderConnected() { return (state == eSocketState.Connected); }

        /// <summary>
        /// Returns the first address whose text contains a dot, which picks an IPv4 dotted address,
        /// or null if none has one.
        /// </summary>
        private IPAddress GetLocalIP(IPAddress[] _addresses)
        {
            for (int i = 0; i < _addresses.Length; i++)
            {
                string ip = _addresses[i].ToString();
                int index = ip.IndexOf('.');
                if (index >= 0)
                {
                    return _addresses[i];
                }
            }
            return null;
        }
    }

    #endregion
}
