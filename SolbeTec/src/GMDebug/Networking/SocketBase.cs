/*
 * Abstract transport base that owns the data and header buffers and declares the connect, send and
 * receive operations a concrete socket must supply. A caller fills outgoing data with WriteCommand
 * or WriteBuffer, pushes it with Send and then waits in Receive for the reply. Dispose drops both
 * buffers and nulls the properties, so calling it again does nothing.
 */
using System;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Utils;

namespace SolbeTec.GMDebug.Networking
{
    /// <summary>
    /// The base class for sending and receiving messages across a network.
    /// Subclasses provide the actual implementation for the communication layer.
    /// </summary>
    internal abstract class SocketBase : IDisposable
	{
		#region Enums

		/// <summary>
		/// Different socket connection states to keep track of.
		/// </summary>
		public enum eConnectionState
		{
		    Connecting = 0,
		    LoggingIn,
		    LoadingGameData,
		    Error
		};

		/// <summary>
		/// Different states for the general socket reader.
		/// </summary>
		public enum eSocketState
		{
			None = 0,
			Connected,	// reading should check for things like being disconnected
			Error		// something bad happened, check GetLastError
		}
		
		#endregion

		#region Networking Constants
		public const int PACKET_HEADER_SIZE = 8;
		/// <summary>
		/// In milliseconds; used as the default timeout for Receive.
		/// </summary>
		public const int kDefaultTimeout = 5000; // 5 seconds
		#endregion

		#region Data Buffers
		public DataBuffer Buff { get; private set; }
		public DataBuffer HeaderBuff { get; private set; }	// separate buffer to the actual data buffer
        public eSocketState state { get; set; }
        /// <summary>
        /// Set by subclasses; ConnectionWorker reports it as GotRemoteConnection.
        /// </summary>
        public bool GotSocketConnection { get; protected set; }

		/// <summary>
		/// Connection phase for subclasses; a different type from the connection state that
		/// ConnectionWorker reports, which has Disconnected and Connected values this enum lacks.
		/// </summary>
		protected eConnectionState m_connectionState;
		#endregion

		protected SocketBase()
		{
			// 1024 * 1024 = 1,048,576 bytes are allocated up front for incoming frames.
			Buff = new DataBuffer(1024 * 1024);		// (1MB) space needed to receive data frame from the GM Server
			// DataBuffer raises any requested size below 1024 to 1024, so this buffer actually
			// holds 1024 bytes even though only PACKET_HEADER_SIZE are requested.
			HeaderBuff = new DataBuffer(PACKET_HEADER_SIZE);

			state = eSocketState.None;
		}

		public void Dispose()
		{
			// The null checks let Dispose run more than once without throwing.
			if (Buff != null)
			{
				Buff.Dispose();
				Buff = null;
			}
			if (HeaderBuff != null)
			{
				HeaderBuff.Dispose();
				HeaderBuff = null;
			}
		}

		#region Abstract Methods

		/// <summary>
		/// Connect to the GM target at the given host and port.
		/// </summary>
		/// <param name="_host">Host address of the GM target.</param>
		/// <param name="_port">Port of the GM target.</param>
		/// <param name="_bLoadGameLayout">If this is a temporary, headless connection, this flags false.</param>
		/// <returns></returns>
		public abstract eNetworkError Connect(string _host, int _port, bool _bLoadGameLayout, bool _bLoadYYDebug);
		public abstract void Quit();
		
		/// <summary>
		/// Disconnect the socket.
		/// </summary>
		public abstract void Disconnect();
		#endregion

		#region Vitual Methods

		/// <summary>
		/// Write a command with a series of int params to the send buffer.
		/// </summary>
		/// <param name="_cmd">The command to send.</param>
		/// <param name="list">A collection of flags to use when sending.</param>
		/// <returns>Returns TRUE on success, or FALSE if something went wrong.</returns>
		public abstract bool WriteCommand(eNetworkCommand _cmd, params Int32[] list);

		/// <summary>
		/// Write a pre-filled buffer to send.
		/// </summary>
		/// <param name="_buff">The buffer to send.</param>
		/// <param name="_size">The size in bytes of the buffer.</param>
		/// <returns>Returns TRUE on success, or FALSE if something went wrong.</returns>
		public abstract bool WriteBuffer(DataBuffer _buff, int _size);

		/// <summary>
		/// Sends a message to the connected target.
		/// </summary>
		/// <returns>Returns TRUE on success, or FALSE if something went wrong.</returns>
		public abstract bool Send();

		/// <summary>
		/// Blocking operation, waits for a message response from the connected target.
		/// </summary>
		public abstract int Receive(int _receiveTimeout = kDefaultTimeout);

        public abstract bool IsSenderConnected();
		public abstract void Initialise();
        #endregion
    }
}
