/*
 * Exchanges debugger packets with a running game through two files in a shared folder instead of a
 * network connection. WriteCommand and WriteBuffer append outgoing bytes to an in-memory batch,
 * and Send writes the whole batch to output.dat once the peer has removed the previous one.
 * Receive first flushes that batch, then polls for input.dat, reads it whole into the inherited
 * Buff, deletes it and checks the packet header. Connect must run first, because every write and
 * receive is refused unless the state is Connected. Disconnect deletes both files, so a later
 * session does not start with stale data.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

using SolbeTec.GMDebug.Utils;
using SolbeTec.GMDebug.Loading;
using SolbeTec.Core.Utils;
using System.Threading;
using SolbeTec.GMDebug.Debugger;

namespace SolbeTec.GMDebug.Networking
{
    class yyFileSocket : SocketBase
    {
        /// <summary>
        /// Full paths of the file this side writes and the file it reads, both set once from the
        /// folder passed to the constructor.
        /// </summary>
        string outputFile = null;
        string inputFile = null;
        /// <summary>
        /// Batch of pending outgoing bytes; m_tell is how many of them are filled, and Send resets
        /// it to zero after writing.
        /// </summary>
        byte[] m_sendBuffer = new byte[512];
        int m_tell = 0;

        #region SocketBase

        public yyFileSocket(string _filePath)
        {
            setFilePaths(_filePath);
        }

        public override void Initialise()
        {

        }

        /// <summary>
        /// There is no connection to lose, so this always reports a live sender.
        /// </summary>
        public override bool IsSenderConnected()
        {
            return true;
        }

        void setFilePaths(string _path)
        {
            outputFile = Path.Combine(_path, "output.dat");
            inputFile = Path.Combine(_path,"input.dat");
        }

        public override eNetworkError Connect(string _host, int _port, bool _bLoadGameLayout, bool _bLoadYYDebug)
        {
            // Deleting any files left from an earlier session keeps an old reply from being read
            // as the answer to this request.
            Disconnect();

            m_connectionState = eConnectionState.Connecting;
            GotSocketConnection = true;

            if (_bLoadGameLayout)
            {
                // WriteCommand refuses to queue anything unless the state is Connected, so the
                // state is set before the game data request is built.
                state = eSocketState.Connected;
                WriteCommand(eNetworkCommand.eGetGameData);
                Send();
                // Send has already emptied the batch, so the flush inside Receive writes nothing
                // here; a result of 0 means no valid reply file appeared in time.
                int size = Receive(kDefaultTimeout);
                if (size <= 0)
                {
                    state = eSocketState.Error;
                    return eNetworkError.NULL_Argument;
                }

                m_connectionState = eConnectionState.LoadingGameData;

                bool versionError = false;
                if (GameLayout.ParseGameLayout(Buff, size, ref versionError) == false)
                {
                    Log.WriteLine(eLog.Critical, "ERROR - Game structure data invalid");
                    state = eSocketState.Error;
                    return versionError ? eNetworkError.VersionError : eNetworkError.InvalidGameStructure;
                }
            }

            state = eSocketState.Connected;
            return eNetworkError.None;
        }

        public override void Quit()
        {
            Disconnect();
            state = eSocketState.None;
        }

        public override void Disconnect()
        {
            state = eSocketState.None;

            // remove the files
            try
            {
                File.Delete(outputFile);
                File.Delete(inputFile);
            }
            catch (Exception ex)
            {
                YYDebug.PrintException("Debugger disconnect", ex);
            }
        }

        public override bool WriteCommand(eNetworkCommand _cmd, params int[] list)
        {
            if (state != eSocketState.Connected)
                return false;

            // Arguments are filled only for as many values as were passed, at most seven; any
            // extra values are ignored.
            SNetwork_Packet pkt = new SNetwork_Packet();
            pkt.SIG = 0xBE11C0DE;
            pkt.Size = Marshal.SizeOf(pkt);
            pkt.Command = _cmd;
            if (list.Length > 0) pkt.Arg1 = (uint)list[0];
            if (list.Length > 1) pkt.Arg2 = (uint)list[1];
            if (list.Length > 2) pkt.Arg3 = (uint)list[2];
            if (list.Length > 3) pkt.Arg4 = (uint)list[3];
            if (list.Length > 4) pkt.Arg5 = (uint)list[4];
            if (list.Length > 5) pkt.Arg6 = (uint)list[5];
            if (list.Length > 6) pkt.Arg7 = (uint)list[6];

            byte[] temp = Buff.CopyStructure(pkt);
            // Growth at least doubles the buffer so repeated appends do not resize every time,
            // e.g. m_tell 500, packet 40 and length 512 give max(540, 1024) = 1024.
            if (m_tell + pkt.Size > m_sendBuffer.Length)
            {
                Array.Resize(ref m_sendBuffer, Math.Max(m_tell + pkt.Size, m_sendBuffer.Length * 2));
            }

            Array.Copy(temp, 0, m_sendBuffer, m_tell, pkt.Size);
            m_tell += pkt.Size;
            return true;
        }

        int Send(byte[] data, int _size)
        {
            // Ticks are 100 ns units, so dividing by 10000 gives milliseconds and the deadline is
            // five seconds away.
            long timenow = DateTime.Now.Ticks / 10000;
            long timeout = timenow + 5000;
            bool gotConnection = false;

            while (timenow < timeout)
            {
                // The peer removes output.dat after reading it, so its absence means the previous
                // message was consumed and a new one can be written without overwriting it.
                if (!File.Exists(outputFile))
                {
                    gotConnection = true;
                    break;
                }

                Thread.Sleep(50);
                timenow = DateTime.Now.Ticks / 10000;
            }

            if (!gotConnection)
            {
                // Returning 0 means nothing was written after five seconds of waiting.
                return 0;
            }

            FileStream fs = null;
            int actual_size = 0;
            try
            {
                fs = File.OpenWrite(outputFile);
                fs.Write(data, 0, _size);
                // actual_size stays 0 if opening or writing throws, so the return value tells
                // whether the data reached the file.
                actual_size = _size;

            }
            catch (Exception)
            {
            }

            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }
            
            return actual_size;
        }

        int Receive(DataBuffer Buff)
        {
            long timenow = DateTime.Now.Ticks / 10000;
            long timeout = timenow + 5000;
            bool gotConnection = false;
            int readsize = 0;
            FileStream fs = null;

            // A short first pause gives the peer time to answer before the first poll.
            Thread.Sleep(15);

            while (!gotConnection)
            {
                // An IOException, such as the writer still holding the file open, is swallowed and
                // the loop simply polls again.
                try
                {
                    if (File.Exists(inputFile))
                    {
                        // The whole file is one message: its length becomes the read size, and
                        // Buff grows to hold it.
                        fs = File.OpenRead(inputFile);
                        readsize = (int)fs.Length;

                        if (readsize > Buff.BufferSize)
                        {
                            Buff.Resize(readsize);
                        }

                        fs.Read(Buff.StorageBuffer, 0, readsize);
                        Buff.Tell = 0;
                        fs.Close();
                        fs.Dispose();
                        fs = null;
                        // Deleting the file after reading tells the peer the reply was consumed
                        // and stops the same reply from being read twice.
                        File.Delete(inputFile);
                        gotConnection = true;
                    }
                }
                catch (System.IO.IOException)
                {
                }
                catch (Exception ex)
                {
                    YYDebug.PrintException("Debugger Exception 1", ex);
                }

                if (!gotConnection)
                {
                    Thread.Sleep(15);

                    timenow = DateTime.Now.Ticks / 10000;
                    // After about five seconds without a file, the loop ends with readsize 0,
                    // which the public Receive treats as no message.
                    if ((timenow) > timeout)
                    {
                        gotConnection = true;
                        readsize = 0;
                    }

                }

            }

            // fs is still open here only when a read threw before it was closed.
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }

            return readsize;
        }

        public override bool WriteBuffer(DataBuffer _buff, int _size)
        {
            if (state != eSocketState.Connected || _size == 0) return false;

            YYDebug.Assert(_size <= _buff.StorageBuffer.Length);

            if (m_tell + _size > m_sendBuffer.Length)
            {
                Array.Resize(ref m_sendBuffer, Math.Max(m_tell + _size, m_sendBuffer.Length * 2));
            }

            Array.Copy(_buff.StorageBuffer, 0, m_sendBuffer, m_tell, _size);
            m_tell += _size;
            return true;
        }

        public override bool Send()
        {
            // Nothing is written when the batch is empty, but the batch is always cleared, even
            // when the file write failed.
            if (m_tell > 0)
            {
                Send(m_sendBuffer, m_tell);
            }

            m_tell = 0;
            return true;
        }

        public override int Receive(int _receiveTimeout = 5000)
        {
            if (state != eSocketState.Connected)
                return 0;

            int readsize = 0;

            // Queued commands are flushed first, so a request and its reply are handled in one
            // call.
            if (m_sendBuffer != null)
            {
                Send();
            }

            readsize = Receive(Buff);

            // A message must be longer than the 8-byte header of signature and size to carry
            // anything.
            if (readsize <= 8)
            {
                Buff.Tell = 0;
                return 0;
            }

            uint RecvSIG = Buff.ReadU32(0);
            int Size = (int)Buff.ReadU32(4);
            // The header size counts the whole message, header included, so the file must hold at
            // least that much; e.g. a size of 108 needs readsize >= 108. Tell is then placed after
            // the header for the caller's reads.
            if (RecvSIG == 0xBE11C0DE && (readsize >= Size))
            {
                Buff.Tell = 8;
                return readsize;
            }

            // A bad signature or a short message marks the channel as failed, so later writes and
            // receives are refused until Connect runs again.
            state = eSocketState.Error;
            return 0;
        }

        #endregion // SocketBase
    }
}
