/*
 * Runs a socket connection attempt on a thread-pool task so the caller can poll for the outcome
 * instead of blocking. Connect stores the target settings, initialises the shared SocketBase, sets
 * the state to Connecting and starts DoWork. DoWork calls the socket's blocking Connect and
 * records either Connected or ConnectionError, along with the returned error code. Callers then
 * poll GetConnectionState until it leaves Connecting. State is read and written under m_lock
 * because the worker task and the polling thread touch it concurrently.
 */
using System.Threading.Tasks;

namespace SolbeTec.GMDebug.Networking
{
    /// <summary>
    /// Provides a background task for connecting to the GameMaker target.
    /// </summary>
    internal class ConnectionWorker
	{
		/// <summary>
		/// Error code from the latest socket Connect call; reset to Socket_Error at the start of
		/// each Connect so a poll made before the worker finishes never reports the previous
		/// attempt's success.
		/// </summary>
		eNetworkError ConnectorReturn;

		SocketBase m_comms;

		#region Background Connection Thread

		private string m_targetIP;
		private int m_port;
		private bool m_bLoadYYDebug;

		/// <summary>
		/// True from Connect until DoWork returns; it is written on the worker task without taking
		/// m_lock.
		/// </summary>
		public bool Running { get; private set; }

        private eConnectionState m_state;
        private eConnectionState State
        {
            get
            {
				lock (m_lock)
                {
                    return m_state;
                }
			}
			set
			{
                lock (m_lock)
                {
					m_state = value;
                }
			}
		}
		bool m_bRequestCancel;
		bool m_bLoadGameData = true;

		private object m_lock = new object();

		static int ms_instID = 0;
		int m_instID;

        #endregion

        public bool GotRemoteConnection { get { return m_comms.GotSocketConnection; } }

        public ConnectionWorker(SocketBase _comms)
		{
			// Numbers instances from the static counter, so the first worker created gets 1.
			m_instID = ++ms_instID;
			m_comms = _comms;
			State = eConnectionState.Disconnected;
        }

        /// <summary>
        /// Kick off connection process.
        /// </summary>
        public void Connect(string _targetIP, int _port, bool _bLoadGameData = true, bool _bLoadYYDebug = false)
		{
			ConnectorReturn = eNetworkError.Socket_Error;

            m_targetIP = _targetIP;
			m_port = _port;
			m_bLoadGameData = _bLoadGameData;
			m_bLoadYYDebug = _bLoadYYDebug;
			m_bRequestCancel = false;

			// Initialise runs on the caller's thread before the task starts, so the socket is
			// prepared before DoWork calls Connect on it.
			m_comms.Initialise();
            State = eConnectionState.Connecting;

            Running = true;
            // The task is not awaited, so its result is only observable by polling
            // GetConnectionState.
            Task.Run(() => { DoWork(); }).ConfigureAwait(false);
        }

		/// <summary>
		/// Background thread worker for establishing game connection.
		/// </summary>
		private void DoWork()
		{
            // Blocks this worker task, not the caller, until the socket's Connect returns.
            ConnectorReturn = m_comms.Connect(m_targetIP, m_port, m_bLoadGameData, m_bLoadYYDebug);

			if (ConnectorReturn == eNetworkError.None)
				State = eConnectionState.Connected;
			else
				State = eConnectionState.ConnectionError;

			Running = false;
		}

        /// <summary>
        /// Used to poll the background worker's connection state.
        /// </summary>
        public eConnectionState GetConnectionState(out eNetworkError _errorState)
        {
            // Only meaningful once the returned state has left Connecting; until then it holds the
            // Socket_Error placed by Connect.
            _errorState = ConnectorReturn;
            return State;
        }

        public void Quit()
		{
			m_bRequestCancel = true;
        }
	}
}
