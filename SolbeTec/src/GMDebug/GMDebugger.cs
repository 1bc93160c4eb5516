/*
 * Runs one debugger session against a game target. Init picks a transport and Connect records the
 * address. The host calls Tick regularly: it waits for the project debug info to load, retries the
 * connection on a timer, polls the ConnectionWorker until it connects, and then hands each tick to
 * Process. Process builds a batch of ping, update and fetch commands in CmdBuilder. It sends
 * either the queued NetCommands or that batch through an IAsyncQueue, with at most one send in
 * flight, gated by m_bSendInProgress and cleared by the send or receive callbacks. Replies go to
 * ResponseParser, the TargetUpdate setter rebuilds the shared m_targetState, and
 * DataReceivedCallback publishes it through OnReceivedData. A single static instance is kept, and
 * CreateInstance quits any previous one first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SolbeTec.GMDebug.Loading;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GMDebug.Utils;
using SolbeTec.User;
using StackFrame = SolbeTec.GMDebug.Debugger.StackFrame;

namespace SolbeTec.GMDebug
{
    class GMDebugger : IGMDebugger
    {
        internal GMDebugger()
        {
            // ms_instID is static and is never reset, so each GMDebugger built in the process gets
            // a larger id than the one before.
            m_instID = ++ms_instID;
            m_asyncQueue = new AsyncQueue(1);
            m_cmdBuilder = new CmdBuilder(this);
            // Opens a batch straight away so the commands Process adds before the first reply go
            // into it; DataReceivedCallback opens the next batch after each reply.
            m_cmdBuilder.BeginBatchCommand();
            m_responseParser = new ResponseParser(this);
            m_breakpointMan = new BreakpointMan();
            m_watchManager = new WatchManager(this);
            VariableNameLookup = new Dictionary<int, string>();
            // Paired with GameLayout.Quit in Quit.
            GameLayout.Init();
        }

        internal static GMDebugger Instance { get { return ms_instance; } }

        public static GMDebugger CreateInstance()
        {
            // Quit on the old instance sets ms_instance to null, and the next line then replaces
            // it.
            if (ms_instance != null) { ms_instance.Quit(); }
            ms_instance = new GMDebugger();
            return ms_instance;
        }

        /// <summary>
        /// Because of Conditional, calls to this method, including the evaluation of their
        /// arguments, are dropped unless GMDEBUGGER_VERBOSE_LOG is defined where the call is
        /// compiled.
        /// </summary>
        [Conditional("GMDEBUGGER_VERBOSE_LOG")]
        public static void LogDebug(string _text, params object[] _list)
        {
             Log.WriteLine(eLog.Developer, _text, _list);
        }

        public void Init(string _yyDebugFile, string _fileOutputDir = null, bool _bRemote = false)
        {
            // m_yyDebugFile is static, so each Init overwrites the path for every instance.
            m_yyDebugFile = _yyDebugFile;
            UpdateTick = 0;
            m_bRemoteBuild = _bRemote;

            // A non-empty output directory selects the file transport and forces a non-remote
            // build, so Tick will wait for the debug file to load before any connection attempt.
            if (!string.IsNullOrEmpty(_fileOutputDir))
            {
                m_comms = new yyFileSocket(_fileOutputDir);
                m_bFileProtocol = true;
                m_bRemoteBuild = false;
            }
            else
            {
                // Only these two platform names get the web socket server transport; every other
                // platform gets a plain socket.
                if (TargetManager.Platform == "wasm" || TargetManager.Platform == "tormevia")
                {
                    m_comms = new yyWebSocketServer2();
                }
                else
                {
                    m_comms = new yySocket();
                }

                m_bFileProtocol = false;
            }

            // A new worker is built on every Init, wrapping whichever transport was chosen above.
            m_connectionWorker = new ConnectionWorker(m_comms);
            // A zero timer lets the first eligible Tick attempt a connection at once.
            m_connectTimer = 0;
            m_bDisconnect = false;
            m_bDidConnect = false;
            m_bFatalVersionError = false;

            // MaxValue means no attempt has started yet; DoConnect stamps the real time on the
            // first attempt, and ResetConnectionTimeout restamps it.
            m_conStartTime = DateTime.MaxValue;
            m_bShowTimeoutWarning = true;
        }

        public void Connect(string _targetIP, int _port)
        {
            // Only records the target; Tick makes the attempt. A whitespace-only address trims to
            // empty, and Tick then never tries.
            m_targetIP = _targetIP.Trim();
            m_port = _port;
        }

        public void Disconnect()
        {
            // its a manual disconnect if we get here
            m_bDisconnect = true;
            // go to error to force a cleanup
            ConnectionState = eConnectionState.ConnectionError;
            // Each assignment raises OnConnectionStateChange only when the value changes, so
            // listeners normally see ConnectionError and then Disconnected. m_bDisconnect keeps
            // Tick from retrying.
            ConnectionState = eConnectionState.Disconnected;
        }

        public void Reconnect()
        {
            // Clearing m_bDidConnect also turns off the reconnect deadline in Tick, so attempts go
            // on until the next successful connection.
            m_bDisconnect = false;
            m_bDidConnect = false;
        }

        public void ResetConnectionTimeout()
        {
            // Re-arms the one-shot OnConnectionTimeout and restarts the clock it measures against,
            // so it can fire again after another kConnectTimeout seconds.
            m_bShowTimeoutWarning = true;
            m_conStartTime = DateTime.Now;
        }
        
        public void Quit()
        {
            // The transport is shut down before the worker that uses it. The worker itself is quit
            // but keeps its reference.
            if (m_comms != null)
            {
                m_comms.Quit();
                m_comms.Dispose();
                m_comms = null;
            }

            if (m_connectionWorker != null)
            {
                m_connectionWorker.Quit();
            }
            // Raises OnConnectionStateChange if the state was not already Disconnected, while the
            // event handlers are still attached.
            ConnectionState = eConnectionState.Disconnected;

            GameLayout.Quit();
            m_cmdBuilder.Dispose();

            TextureMan = null;

            m_responseParser = null;
            ((IDisposable)m_asyncQueue).Dispose();
            m_asyncQueue = null;

            // After this, Instance returns null until CreateInstance runs again.
            ms_instance = null;
        }

        void LoadYYDebug()
        {
            // An empty path or a missing file returns without error. Tick calls this on every tick
            // until the load succeeds, so for a non-remote build nothing else happens until then.
            if (string.IsNullOrEmpty(m_yyDebugFile))
                return;

            // Any result other than NoError is treated as "not there yet".
            if (FileAPI.FileSystem.FileExists(m_yyDebugFile, null, null).wait() != global::Core.CoreOS.FileAPI.FileError.NoError)
                return;

            if (GameLayout.ProjectDebugInfo.Load(m_yyDebugFile))
            {
                m_yyDebugLoaded = true;
            }
        }

        public bool GetBuffer(int _bufferId, out yyBuffer _outBuffer)
        {
            // Buffers are only read while connected; otherwise the out value is null and the
            // result is false.
            if (ConnectionState != eConnectionState.Connected)
            {
                _outBuffer = null;
                return false;
            }
            else
            {
                return BufferMan.GetBuffer(_bufferId, out _outBuffer);
            }
        }

        public bool SingleStep(eStepType _stepType)
        {
            if (ConnectionState != eConnectionState.Connected)
                return false;

            // The step kind travels as its integer value in the command.
            int stepType = (int)_stepType;
            QueueCommand(new NetCommand(eNetworkCommand.eSingleStepLine, stepType));
            // The next Process turns this into an update request using the current m_requestFlags.
            m_bUpdateRequired = true;
            return true;
        }

        public void StopTarget()
        {
            if (ConnectionState != eConnectionState.Connected)
                return;

            // Stop is followed by a step-in, which also marks an update as required so fresh state
            // is fetched after the halt.
            QueueCommand(new NetCommand(eNetworkCommand.eStopTarget));
            SingleStep(eStepType.eStepIn);
        }

        public void StartTarget()
        {
            if (ConnectionState != eConnectionState.Connected)
                return;

            QueueCommand(new NetCommand(eNetworkCommand.eStartTarget));
            // Set at once rather than on reply, so Process switches from polling the selected
            // instance to pinging on its next pass.
            TargetRunning = true;
        }

        public void RestartTarget()
        {
            if (ConnectionState != eConnectionState.Connected)
                return;

            QueueCommand(new NetCommand(eNetworkCommand.eRestartTarget));
            // Profile data from before the restart is dropped, and a full update is requested for
            // the new run.
            ProfileMan.Clear();
            AskForUpdate(eRequestFlags.All);
        }

        public void SetInitialBreakpoints(List<ScriptLocation> _breakpoints)
        {
            // Applied by OnConnect on every connection. Null means an empty breakpoint list is
            // sent instead.
            m_initialBreakpoints = _breakpoints;
        }

        public void SetInitialWatches(List<string> _watches)
        {
            m_watchManager.SetInitialWatches(_watches);
        }

        public void EvaluateExpression(string _expression, out VarModel _model)
        {
            // _model is whatever the watch manager produced, whether or not a fetch was queued;
            // the console line only reports the queued case.
            if (m_watchManager.EvaluateExpression(_expression, out _model))
            {
                Console.WriteLine("queued fetch for {0}", _expression);
            }
        }

        public bool ScriptHasCode(string _scriptKey)
        {
            yyScripts script;
            // True exactly when the key is present in the script map; the script found is not
            // used.
            if (GameLayout.ProjectDebugInfo.ScriptKeyMap.TryGetValue(_scriptKey, out script))
            {
                return true;
            }
            return false;
        }

        public bool SetBreakpoint(ScriptLocation _breakpoint)
        {
            if (ConnectionState != eConnectionState.Connected)
                return false;

            // Only a breakpoint that BreakpointMan accepts as new is sent, so adding a duplicate
            // returns false and sends nothing.
            if (m_breakpointMan.AddBreakpoint(_breakpoint))
            {
                var breakpoints = new List<SBreakpoint>();
                // The entry carries the VM address, an enabled flag and the condition, plus the
                // current local names; the names list is empty before any TargetUpdate has
                // arrived.
                breakpoints.Add(new SBreakpoint((UInt64)_breakpoint.VMAddress, true, _breakpoint.BreakCondition, GetLocalNames()));
                ApplyBreakpoints(breakpoints);
                return true;
            }
            return false;
        }

        // Returns a flag indicating whether the breakpoints were actually applied on the server. Always false is nothing is connected, since no one can process the command, regardless of the breakpoint change.
        public bool ClearBreakpoint(ScriptLocation _breakpoint)
        {
            if (ConnectionState != eConnectionState.Connected)
                return false;

            // Holds UInt32.MaxValue widened to 64 bits (4294967295) unless RemoveBreakpoint writes
            // the address to clear through the ref parameter.
            UInt64 clearLocal = UInt32.MaxValue;
            if (m_breakpointMan.RemoveBreakpoint(_breakpoint,ref clearLocal))
            {
                var breakpoints = new List<SBreakpoint>();
                // A false enabled flag in the entry tells the target to remove the breakpoint at
                // that address.
                breakpoints.Add(new SBreakpoint(clearLocal, false, _breakpoint.BreakCondition, GetLocalNames()));
                ApplyBreakpoints(breakpoints);
                return true;
            }
            return false;
        }

        public void RequestTexture(uint _texId)
        {
            if (ConnectionState != eConnectionState.Connected)
                return;

            // Texture and surface fetches are skipped entirely on the file protocol. Otherwise
            // TextureManager records the request, and every Process batch includes an eGetTextures
            // command.
            if (!m_bFileProtocol)
            {
                TextureMan.RequestFetchTexture(_texId, TextureManager.eViewType.eTexture);
            }
        }

        public void RequestSurface(uint _surfId)
        {
            if (ConnectionState != eConnectionState.Connected)
                return;

            if (!m_bFileProtocol)
            {
                TextureMan.RequestFetchTexture(_surfId, TextureManager.eViewType.eSurface);
            }
        }

        public void SetWatch(WatchEntry _watch, string _name)
        {
            m_watchManager.UpdateWatch(_watch, _name);
        }

        public bool AddWatch(VarModel _model, VarContext _context, bool _bAddWatch)
        {
            return m_watchManager.AddWatch(_model, _context, _bAddWatch);
        }

        public void ClearWatches()
        {
            m_watchManager.ClearWatches();
        }

        public List<WatchEntry> GetWatches()
        {
            return m_watchManager.GetWatches();
        }

        public void ProfileStart()
        {
            // Keeps the published state and the profile manager in step; while recording, each
            // ping carries flag bit 0.
            m_targetState.ProfileRecording = ProfileMan.Recording = true;
        }

        public void ProfileStop()
        {
            m_targetState.ProfileRecording = ProfileMan.Recording = false;
        }

        public eProfileFilterType ProfileFilterType
        {
            get
            {
                return ProfileMan.FilterType;
            }
            set
            {
                // The profile view is rebuilt only when the filter actually changes, and likewise
                // for the view type below.
                if (value != ProfileMan.FilterType)
                {
                    ProfileMan.FilterType = value;
                    UpdateProfileData();
                }
            }
        }

        public eProfileViewType ProfileViewType
        {
            get
            {
                return ProfileMan.ViewType;
            }
            set
            {
                if (value != ProfileMan.ViewType)
                {
                    ProfileMan.ViewType = value;
                    UpdateProfileData();
                }
            }
        }

        private TargetState GetTargetState()
        {
            m_targetState.Running = TargetRunning;
            m_targetState.ConnectionState = ConnectionState;
            m_targetState.ProfileRecording = ProfileMan.Recording;
            // Clears every per-reply change flag, so a published state reports only the changes
            // its caller sets after this call.
            m_targetState.DataStructuresUpdated = m_targetState.jsInstancesUpdated = m_targetState.TextureDataUpdated = m_targetState.WatchesUpdated = m_targetState.ProfileDataUpdated = false;
            m_targetState.LoadingTextures = TextureMan.LoadingTextures();
            return m_targetState;
        }

        public bool EditValue(VarModel _var, string _strValue, VarContext _context)
        {
            return m_watchManager.EditValue(_var, _strValue, _context);
        }

        private void ApplyBreakpoints(List<SBreakpoint> bpList)
        {
            // Breakpoint changes go through m_commandQueue rather than the open batch, so Process
            // sends them ahead of the next batch.
            var buffer = CmdBuilder.MakeBreakpointCommand(bpList);
            QueueCommand(new NetCommand(buffer));
        }

        private void QueueCommand(NetCommand _netCmd)
        {
            // Process sends the whole queue in one request with DataSentCallback, and the open
            // batch waits for a later pass.
            m_commandQueue.Add(_netCmd);
        }

        private void OnConnect()
        {
            // Set before anything is queued, so from now on DoConnect asks the worker with a false
            // third argument.
            m_bGameLayoutLoaded = true;
            // Pause on start is implemented as simply a breakpoint at the first line.
            if (m_initialBreakpoints != null)
            {
                // BreakpointMan turns the stored locations into the list to send, with this
                // debugger passed in for context.
                var buffer = CmdBuilder.MakeBreakpointCommand(m_breakpointMan.SetInitialBreakpoints(m_initialBreakpoints, this));
                QueueCommand(new NetCommand(buffer));
            }
            else
            {
                // Send an empty breakpoint list, so that we have the results of breakpoints locals available (they are cleared from the server at connect, so we'll not be confused by a breakpoint "failing"
                var buffer = CmdBuilder.MakeBreakpointCommand(new List<SBreakpoint>());
                QueueCommand(new NetCommand(buffer));
            }

            // Zeroing both counters makes them equal, so Process sends the first ping straight
            // away.
            PingSentId = 0;
            PingReceivedId = 0;
            // From now on, time spent Disconnected counts toward kReconnectTimeout in Tick.
            m_bDidConnect = true;
            m_reconnectTimer = 0;

            // Must come after the state is Connected, which Tick sets before calling here, because
            // StartTarget does nothing otherwise.
            StartTarget();
        }

        private bool DoConnect()
        {
            // already connected
            if (ConnectionState != eConnectionState.Disconnected)
                return false;

            // Stamped only on the first attempt, so the kConnectTimeout warning measures the total
            // time across all retries.
            if (m_conStartTime == DateTime.MaxValue)
            {
                m_conStartTime = DateTime.Now;
            }

            ConnectionState = eConnectionState.Connecting;
            // The third argument is true only until some connection has set m_bGameLayoutLoaded.
            m_connectionWorker.Connect(m_targetIP, m_port, !m_bGameLayoutLoaded, m_bRemoteBuild);
            return true;
        }

        public void Tick(TimeSpan _delta)
        {
            // make sure we're not waiting for yydebug
            if (!m_bRemoteBuild && !m_yyDebugLoaded)
            {
                // For non-remote builds, every tick only retries the debug file load until it
                // succeeds.
                LoadYYDebug();
                return;
            }

            // if we never managed to connect, then try and keep going. May mean a delay in connecting will just work, but also we need to be careful of failing on version number too. If we have dissconnected then decide automatic reconnect for a bit and stop when done with the test
            if (ConnectionState == eConnectionState.Disconnected && !m_bDisconnect && !String.IsNullOrEmpty(m_targetIP))
            {
                // After a successful connection, Disconnected time builds up toward
                // kReconnectTimeout. For example, with 16 ms ticks the 5000 ms limit is reached on
                // tick 313, and attempts stop. The timer is reset only in OnConnect.
                if (m_bDidConnect)
                {
                    m_reconnectTimer += _delta.TotalMilliseconds;
                    if (m_reconnectTimer >= kReconnectTimeout)
                    {
                        m_bDisconnect = true;
                        Log.WriteLine(eLog.Developer, "Reconnect timeout");
                    }
                }

                if (!m_bDisconnect)
                {
                    // With kConnectInterval at 1000 ms, the reconnect window allows about five
                    // attempts.
                    m_connectTimer -= _delta.TotalMilliseconds;
                    if (m_connectTimer <= 0)
                    {
                        DoConnect();
                        // reset even on error to avoid connecting too fast
                        m_connectTimer = kConnectInterval;
                    }
                }
            }

            if (ConnectionState == eConnectionState.Connecting)
            {
                eNetworkError err;
                eConnectionState cr = m_connectionWorker.GetConnectionState(out err);
                // A Connected result is only acted on further down, after the state is assigned.
                if (cr == eConnectionState.Connected)
                {
                    // to avoid responsive UI demands called before OnConnect()
                    m_bGameLayoutLoaded = true;
                }
                else if (cr == eConnectionState.ConnectionError && err == eNetworkError.VersionError)
                {
                    // force to not try and carry on connecting this session
                    m_comms.Disconnect();
                    // Stops all further attempts for the session. The flag is set before the state
                    // assignment below, so the state-change event reports the version error.
                    m_bDisconnect = true;
                    m_bFatalVersionError = true;
                }
                else if (m_bShowTimeoutWarning && !m_connectionWorker.GotRemoteConnection)
                {
                    var ts = DateTime.Now - m_conStartTime;
                    Console.WriteLine("Connecting...{0}", ts.TotalSeconds);
                    if (ts.TotalSeconds >= kConnectTimeout)
                    {
                        m_bShowTimeoutWarning = false;
                        OnConnectionTimeout?.Invoke();
                    }
                }

                // The worker's result becomes the state, raising OnConnectionStateChange on a
                // change. A ConnectionError result moves to Disconnected on the next tick.
                ConnectionState = cr;

                if (ConnectionState == eConnectionState.Connected)
                {
                    OnConnect();
                }
            }
            else if (ConnectionState == eConnectionState.Connected)
            {
                Process();
            }
            else if (ConnectionState == eConnectionState.ConnectionError)
            {
                // Returning to Disconnected lets the retry block above run on the following tick,
                // unless m_bDisconnect is set.
                ConnectionState = eConnectionState.Disconnected;
            }
        }

        void UpdateProfileData()
        {
            // Snapshots the frame and step totals, and builds the view from the current filter and
            // view types.
            ProfileStats stats = new ProfileStats();
            stats.FrameCount = ProfileMan.FrameCount;
            stats.FrameTimeTotal = ProfileMan.FrameTimeTotal;
            stats.StepTimeTotal = ProfileMan.StepTimeTotal;
            m_targetState.ProfileStats = stats;
            m_targetState.ProfileData = ProfileMan.BuildView();
        }

        private void DataReceivedCallback(DataBuffer _resultBuffer)
        {
            // Clears the gate before parsing, so the next Process can send even if parsing finds
            // nothing new.
            m_bSendInProgress = false;
            if (_resultBuffer != null)
            {
                // send updated model list to widgets
                bool _bUpdated = m_responseParser.ReadResults(_resultBuffer);
                // State is published only when the parser reports a change and someone is
                // subscribed.
                if (_bUpdated && OnReceivedData != null)
                {
                    TargetState targetState = GetTargetState();
                    targetState.DataStructuresUpdated = m_responseParser.DataStructuresUpdated;
                    targetState.jsInstancesUpdated = m_responseParser.jsInstancesUpdated;
                    targetState.TextureDataUpdated = m_responseParser.TextureDataUpdated;
                    targetState.WatchesUpdated = m_responseParser.WatchesUpdated || targetState.Watches == null; // dirty flag never set the first time a watch is added
                    if (targetState.TextureDataUpdated)
                    {
                        // Copied so subscribers hold a list separate from TextureMan's own.
                        targetState.TextureData = new List<yyTexture>(TextureMan.TextureList);
                    }
                    if (targetState.WatchesUpdated)
                    {
                        targetState.Watches = m_watchManager.GetWatches();
                    }

                    m_targetState.ProfileDataUpdated = m_responseParser.ProfileDataUpdated;
                    if (m_targetState.ProfileDataUpdated)
                    {
                        UpdateProfileData();
                    }

                    if (m_responseParser.InstancesUpdated)
                    {
                        // Instance data arrived, so the self and selected instance models are
                        // rebuilt from the cached instances.
                        m_targetState.SelfInstance = GetInstanceVars(m_targetUpdate.Self);
                        UpdateSelectedInstance();
                    }

                    OnReceivedData(this, new ReceivedDataEventArgs(targetState));

                    // Reset error cache in targetState, so it's not resent again unless changed
                    targetState.CodeErrorString = null;
                }
            }
            else
            {
                // cancel any downloads for textures
                TextureMan.TextureFetchInProgress = false;
            }
            // Runs on both paths, so the next Process always builds into a fresh batch.
            m_cmdBuilder.BeginBatchCommand();
        }

        private void DataSentCallback(DataBuffer _resultBuffer)
        {
            // Replies to queued NetCommands are not parsed; only the gate is cleared.
            m_bSendInProgress = false;
        }

        private void Process()
        {
            // Completed requests are dispatched first, so their callbacks can clear
            // m_bSendInProgress within this pass.
            m_asyncQueue.DispatchCompletedRequests();

            if (m_bSendInProgress)
            {
                return;
            }

            // A dropped sender becomes ConnectionError, which Tick turns into Disconnected and
            // then a retry.
            if (!m_comms.IsSenderConnected())
            {
                ConnectionState = eConnectionState.ConnectionError;
                return;
            }

            // do ping on a timer
            if (TargetRunning)
            {                
                // m_pingTimer starts at 0, so the first check after connecting passes at once.
                long t = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                // Besides the 500 ms interval, a new ping waits until PingReceivedId catches up
                // with PingSentId, so this code leaves at most one ping unanswered.
                if (t >= m_pingTimer + kPingInterval && PingReceivedId == PingSentId)
                {
                    m_pingTimer = t;
                    int flags = 0;
                    if (ProfileMan.Recording)
                    {
                        // With both recording and max room speed set, the flags value is 3.
                        flags |= 1 << 0; // profile recording
                    }
                    if (ProfileMan.MaxRoomSpeed)
                    {
                        flags |= 1 << 1; // game on max room speed to get profiling data
                    }
                    m_cmdBuilder.AddPingCommand(++PingSentId, flags);
                }
            }
            else
            {
                // ping on a timer
                long t = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                // While the target is stopped, the selected instance is polled every 500 ms
                // instead of pinging.
                if (t >= m_pingTimer + kPingInterval)
                {
                    m_pingTimer = t;
                    m_cmdBuilder.AddGetSelectedInstanceCommand();
                }
            }                                   

            // do debug command updates
            if (m_bUpdateRequired)
            {
                // After use, the flags return to All, so updates triggered by stepping or stopping
                // are full unless AskForUpdate narrows them first.
                RequestUpdate(m_requestFlags);
                m_bUpdateRequired = false;
                m_requestFlags = eRequestFlags.All;
            }

            // handle fetch requets
            QueueFetchRequests();

            // Queued NetCommands take priority. The open batch, which now holds the fetch
            // requests, is sent on a later pass once DataSentCallback clears the gate.
            if (m_commandQueue.Count > 0)
            {
                m_bSendInProgress = true;
                DataRequestOp op = new DataRequestOp(m_comms, m_commandQueue, DataSentCallback);
                m_asyncQueue.QueueRequest(op);
                m_commandQueue.Clear();
            }
            else if (m_cmdBuilder.CmdCount > 0)
            {
                // Closes the batch; the reply handler opens the next one.
                var buffer = m_cmdBuilder.EndBatchCommand();
                m_bSendInProgress = true;
                DataRequestOp op = new DataRequestOp(m_comms, buffer, DataReceivedCallback);
                m_asyncQueue.QueueRequest(op);
            }
        }

        public void AskForUpdate(eRequestFlags _flags)
        {
            // Only the last AskForUpdate before the next Process takes effect.
            m_bUpdateRequired = true;
            m_requestFlags = _flags;
        }

        private void RequestUpdate(eRequestFlags _flags)
        {
            // Updates are often full state updates, so should clear heap and flush all data structures.
            ++UpdateTick;
            // Cached instances, structures and tooltip results are dropped so they are fetched
            // again for the new state.
            InstanceMan.Clear();
            StructureManager.Invalidate();
            m_watchManager.ClearTooltipResults();

            eRequestFlags flags = _flags;
            
            // Only exactly All is expanded. Any other combination is sent as given, and surface
            // ids are left out on the file protocol.
            if (_flags == eRequestFlags.All)
            {
                flags |= eRequestFlags.eCallStack;
                flags |= eRequestFlags.eLocals;
                flags |= eRequestFlags.eGlobals;
                flags |= eRequestFlags.eInstanceIds;
                flags |= eRequestFlags.eSelfInstance;
                if (!m_bFileProtocol)
                {
                    flags |= eRequestFlags.eSurfaceIds;
                }
                flags |= eRequestFlags.eRenderStates;
            }

            m_cmdBuilder.AddGetUpdateCommand((int)flags);
        }

        /// <summary>
        /// Adds eight fetch commands to the open batch on every Process pass that reaches this
        /// point, followed by tooltip watches for the current update.
        /// </summary>
        private void QueueFetchRequests()
        {
            // textures
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetTextures);
            // watches
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetWatches);
            // arrays
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetArrays);
            // instance locals
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetInstanceData);
            // js instance locals
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetJSInstanceData);
            // flexpanel instance locals
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetFlexPanelInstanceData);
            // structures
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetStructures);
            // memory buffers
            m_cmdBuilder.AddCommand(eNetworkCommand.eGetBuffers);

            // tool tip watches
            m_watchManager.RequestTooltipWatches(m_targetUpdate);
        }

        private void RefreshFromUpdate(TargetUpdate update)
        {
            // The position stays null when the update has no script; otherwise the VM address is
            // mapped to a debug line number.
            m_targetState.ScriptPosition = null;
            if (update.Script != null)
            {
                int lineNumber = update.Script.GetDebugLineNumber(update.Address);
                m_targetState.ScriptPosition = new ScriptLocation(update.Script, lineNumber);
            }

            m_targetState.OtherID = (int)update.Other;
            m_targetState.Locals = VarModel.MakeModelList(update.Locals, eScopeDistance.Local);
            m_targetState.Globals = VarModel.MakeModelList(update.Globals.AllVariables, eScopeDistance.Global);
            m_targetState.SelfInstance = GetInstanceVars(update.Self);

            // The callstack is cleared first. Frames are indexed by their position in the list,
            // and StackPos is only updated when a list is present.
            m_targetState.Callstack = null;
            if (update.StackList != null)
            {
                List<StackFrame> stackFrameList = new List<StackFrame>();
                for (int i = 0; i < update.StackList.Count; ++i)
                {
                    stackFrameList.Add(new StackFrame(update.StackList[i], i));
                }
                m_targetState.Callstack = stackFrameList;
                m_targetState.StackPos = update.StackPos;
            }

            m_targetState.StructureCounts = new StructureCounts(StructureManager.StructureCounts);
            m_targetState.AllInstances = VarModel.MakeModelList(InstanceMan.InstIDList, eScopeDistance.Local);
            m_targetState.TextureData = TextureMan.TextureList;
            UpdateSelectedInstance();
            m_targetState.RenderStates = new List<RenderStateModel>(RenderStateMan.States);
            m_targetState.CodeErrorString = update.m_errorMsg;

            // Rebuilds the watch fetch list against the new update's local, global and argument
            // names so that watches resolve in the new scope.
            m_watchManager.BuildFetchList(m_watchManager.m_watches, update.GetLocalNames(), update.GetGlobalNames(), update.GetArgNames());
        }

        private void UpdateSelectedInstance()
        {
            // The default selection of -1 casts to 0xffffffff, which is the "nothing selected"
            // value.
            uint iID_Selected = (uint)m_selectedInstanceId;
            yyInstance selInstance = null;
            IList<Variable> selectedVariables = null;
            if (iID_Selected != 0xffffffff)
            {
                selInstance = InstanceMan.GetOrFetchInstance(iID_Selected);
                if (selInstance != null)
                {
                    selectedVariables = selInstance.GetVariables();
                }
            }

            m_targetState.SelectedInstance = VarModel.MakeModelList(selectedVariables, eScopeDistance.Instance);
            m_targetState.SelectedInstanceName = selInstance != null ? selInstance.objectName : string.Empty;
            // An instance id that cannot be found gives an ID of 0 and an empty name.
            m_targetState.SelectedInstanceID = (uint)(selInstance != null ? selInstance.ID : 0);
        }

        private List<VarModel> GetInstanceVars(uint _instanceId)
        {
            IList<Variable> instanceVariables = null;
            yyInstance instance = null;
            // 0xffffffff means no instance, so no fetch is made and MakeModelList gets null.
            if (_instanceId != 0xffffffff)
            {
                instance = InstanceMan.GetOrFetchInstance(_instanceId);
                if (instance != null)
                {
                    instanceVariables = instance.GetVariables();
                }
            }

            return VarModel.MakeModelList(instanceVariables, eScopeDistance.Instance);
        }

        public void SetStackPosition(int _stackPos)
        {
            // Frame changes apply only while the target is stopped and an update exists. The index
            // must lie inside the list and differ from the current position: with three frames, 2
            // is accepted and 3 is ignored.
            if (m_targetUpdate != null && !TargetRunning)
            {
                List<StackEntry> stackList = m_targetUpdate.StackList;
                if (stackList != null && _stackPos >= 0 && _stackPos < stackList.Count && _stackPos != m_targetState.StackPos)
                {
                    m_targetState.StackPos = _stackPos;
                    StackEntry stack = stackList[_stackPos];
                    // Only locals and self are switched to the chosen frame; globals and the other
                    // fields keep the values from the update.
                    m_targetState.Locals = VarModel.MakeModelList(stack.varList, eScopeDistance.Local);
                    m_targetState.SelfInstance = GetInstanceVars(stack.selfID);
                    if (OnReceivedData != null)
                    {
                        TargetState targetState = GetTargetState();
                        OnReceivedData(this, new ReceivedDataEventArgs(targetState));
                    }
                }
            }
        }



        /// <summary>
        /// Compared against elapsed whole seconds in Tick.
        /// </summary>
        static int kConnectTimeout = 15;
        static GMDebugger ms_instance;
        static int ms_instID = 0;

        /// <summary>
        /// Static, unlike the other per-session fields.
        /// </summary>
        static string m_yyDebugFile;
        bool m_yyDebugLoaded;
        string m_targetIP;
        int m_port;
        SocketBase m_comms;
        internal TargetUpdate m_targetUpdate;
        internal WatchManager m_watchManager;
        internal readonly CmdBuilder m_cmdBuilder;
        private ResponseParser m_responseParser;
        private ConnectionWorker m_connectionWorker;
        private BreakpointMan m_breakpointMan;
        public event EventHandler<ReceivedDataEventArgs> OnReceivedData;
        public event EventHandler<ConnectionEventArgs> OnConnectionStateChange;
        public event ConnectionTimeoutEvent OnConnectionTimeout;

        internal Dictionary<int, string> VariableNameLookup;

        private long m_pingTimer;
        /// <summary>
        /// In milliseconds, compared against the wall clock in Process.
        /// </summary>
        private const int kPingInterval = 500;

        private double m_connectTimer;
        /// <summary>
        /// Milliseconds between connection attempts in Tick.
        /// </summary>
        private const int kConnectInterval = 1000;

        bool m_bDidConnect;
        private double m_reconnectTimer;
        /// <summary>
        /// Milliseconds of Disconnected time allowed after a successful connection before retries
        /// stop.
        /// </summary>
        private const int kReconnectTimeout = 5000;

        bool m_bDisconnect;
        bool m_bFatalVersionError;

        DateTime m_conStartTime;
        bool m_bShowTimeoutWarning;

        /// <summary>
        /// Incremented for each ping sent. The equality check in Process relies on both counters
        /// being zeroed in OnConnect.
        /// </summary>
        internal uint PingSentId { get; set; }

        internal uint PingReceivedId { get; set; }

        internal DSStructureManager StructureManager = new DSStructureManager();
        internal ArrayManager ArrayMan = new ArrayManager();
        internal InstanceManager InstanceMan = new InstanceManager();
        internal GMBufferManager BufferMan = new GMBufferManager();
        internal ProfileManager ProfileMan = new ProfileManager();
        internal RenderStateManager RenderStateMan = new RenderStateManager();
        internal TextureManager TextureMan = new TextureManager();

        /// <summary>
        /// -1 means no selection and becomes 0xffffffff when cast to uint.
        /// </summary>
        int m_selectedInstanceId = -1;

        bool m_bUpdateRequired;
        eRequestFlags m_requestFlags;

        /// <summary>
        /// Starts as running, so Process pings from its first pass.
        /// </summary>
        bool m_bTargetRunning = true;
        List<NetCommand> m_commandQueue = new List<NetCommand>();
        eConnectionState m_connState;
        /// <summary>
        /// True from the queuing of a send until its callback runs; Process sends nothing while it
        /// is set.
        /// </summary>
        bool m_bSendInProgress;

        TargetState m_targetState = new TargetState();
        private IAsyncQueue m_asyncQueue;
        public int SelectedInstanceID { get { return m_selectedInstanceId; } }

        private List<ScriptLocation> m_initialBreakpoints;

        /// <summary>
        /// Static. Reset in Init and incremented by every RequestUpdate.
        /// </summary>
        public static int UpdateTick;
        bool m_bFileProtocol;
        bool m_bRemoteBuild;

        int m_instID;

        bool m_bGameLayoutLoaded;

        public bool SetSelectedInstanceID(int _instId)
        {
            // Returns true only when the selection changes, and then rebuilds the selected
            // instance model.
            if (_instId != m_selectedInstanceId)
            {
                m_selectedInstanceId = _instId;
                UpdateSelectedInstance();
                return true;
            }
            return false;
        }

        public eConnectionState ConnectionState
        {
            get
            {
                return m_connState;
            }
            set
            {
                // Listeners are told only of real changes, together with the fatal version flag.
                if (value != m_connState)
                {
                    m_connState = value;
                    if (OnConnectionStateChange != null)
                    {
                        OnConnectionStateChange(this, new ConnectionEventArgs(m_connState, m_bFatalVersionError));
                    }
                }
            }
        }

        /// <summary>
        /// Running status is simply a convenient place to put the internal bool.
        /// The boolean propergrates into the TargetState.
        /// </summary>
        public bool TargetRunning
        {
            // Stopping marks an update as required, so the next Process fetches the halted state;
            // starting requests nothing.
            get 
            { 
                return m_bTargetRunning; 
            }
            internal set
            {
                if (value != m_bTargetRunning)
                {
                    m_bTargetRunning = value;
                    if (!m_bTargetRunning)
                    {
                        m_bUpdateRequired = true;
                    }
                }
            }
        }

        internal TargetUpdate TargetUpdate
        {
            get
            {
                return m_targetUpdate;
            }
            set
            {
                // Null is ignored and the previous update is kept. A non-null update rebuilds
                // m_targetState at once.
                if (value != null)
                {
                    m_targetUpdate = value;
                    RefreshFromUpdate(value);
                }
            }
        }

        internal List<string> GetGlobalNames()
        {
            // Returns an empty list instead of null before the first update, and GetLocalNames
            // below does the same.
            if (m_targetUpdate != null)
            {
                return m_targetUpdate.GetGlobalNames();
            }
            return new List<string>();
        }

        internal List<string> GetLocalNames()
        {
            if (m_targetUpdate != null)
            {
                return m_targetUpdate.GetLocalNames();
            }
            return new List<string>();
        }

        internal void SetMemDisplay(uint _memUsed, ulong _free)
        {
            m_targetState.MemUsed = _memUsed;
            m_targetState.MemFree = _free;
        }

        internal void SetFpsDisplay(int _fps, List<float> _fpsPerTick)
        {
            m_targetState.Fps = _fps;
            // A null or empty list becomes a single 0 so that Average has data. For example, [30,
            // 61] averages to 45.5 and is stored as 45.
            m_targetState.FpsPerTick = (_fpsPerTick == null || _fpsPerTick.Count <= 0) ? new List<float> { 0f } : _fpsPerTick;
            m_targetState.SampledFps = (int)m_targetState.FpsPerTick.Average();
        }

        internal void SetTagNames(DebugTag[] _tagNames)
        {
            if (_tagNames == null)
            {
                m_targetState.TagNames = null;
                return;
            }
            // Tags are sorted by Type in descending order; null clears them.
            m_targetState.TagNames = _tagNames.OrderByDescending(_d => _d.Type).ToArray();
        }

        internal void LogDebugOutput(string _output)
        {
            // Always stored, but only non-empty output is echoed to the studio console.
            m_targetState.DebugOutput = _output;
            if (!string.IsNullOrEmpty(_output))
            {
                StudioConsole.WriteLine(eOutputStream.Output, _output);
            }
        }
    }
}
