/*
 * Runs a debugging session between the IDE and a running game through one static manager. A debug
 * run arms a parser on console output. Once a launch line gives the target host, or the attach
 * dialog gives it directly, a per-frame tick creates the comms object, gives it the cached watches
 * and current breakpoints, connects, and hooks the session handlers. Each batch of data from the
 * target becomes the current target state and goes out through weak events. Most list events are
 * held back by list-identity hashes, so listeners hear only of lists that changed. UI commands
 * such as break, step and breakpoint edits go the other way, through events hooked only while a
 * session is open. Stopping a session saves watch names to a per-project cache file, which is read
 * back when a project loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GMDebug.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.GMDebug {
	public static class DebuggerManager
	{
		/// <summary>
		/// Lifecycle notifications: a debug run being armed, a session having connected its comms,
		/// and a session having been torn down.
		/// </summary>
		public static WeakEventStruct<EmptyCallback> OnRunStarted = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<EmptyCallback> OnSessionStart = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<EmptyCallback> OnSessionStopped = new WeakEventStruct<EmptyCallback>();
		
		// Internal events
		public delegate void DebuggerViewSourceCallback(ScriptLocation _scriptLocation);
		/// <summary>
		/// Raised once for each batch of data received from the target, before any of the more
		/// specific update events.
		/// </summary>
		public static WeakEventStruct<EmptyCallback> OnTick = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<DebuggerViewSourceCallback> OnViewSource = new WeakEventStruct<DebuggerViewSourceCallback>();
		public static WeakEventStruct<EmptyCallback> OnViewWatches = new WeakEventStruct<EmptyCallback>();
		/// <summary>
		/// Raised when received data shows the target stopped at a script position that differs
		/// from the last one reported.
		/// </summary>
		public static WeakEventStruct<EmptyCallback> OnGameHitBreakpoint = new WeakEventStruct<EmptyCallback>();

		public delegate void DebuggerCallstackCallback(List<Debugger.StackFrame> _callstack);
		public delegate void DebuggerStackFrameCallback(Debugger.StackFrame _stackFrame);
		/// <summary>
		/// Fired only when the received callstack list is a different instance from the last one
		/// sent, as tracked by m_callstackHash.
		/// </summary>
		public static WeakEventStruct<DebuggerCallstackCallback> OnCallstackUpdated = new WeakEventStruct<DebuggerCallstackCallback>();
		public static WeakEventStruct<DebuggerStackFrameCallback> OnStackFrameSelected = new WeakEventStruct<DebuggerStackFrameCallback>();

		public delegate void DebuggerVarsCallback(List<VarModel> _vars);
		/// <summary>
		/// These four fire when their list changes identity, or when the target reports that data
		/// structures were updated.
		/// </summary>
		public static WeakEventStruct<DebuggerVarsCallback> OnLocalsUpdated = new WeakEventStruct<DebuggerVarsCallback>();
		public static WeakEventStruct<DebuggerVarsCallback> OnGlobalsUpdated = new WeakEventStruct<DebuggerVarsCallback>();
		public static WeakEventStruct<DebuggerVarsCallback> OnInstanceUpdated = new WeakEventStruct<DebuggerVarsCallback>();
		public static WeakEventStruct<DebuggerVarsCallback> OnAllInstancesUpdated = new WeakEventStruct<DebuggerVarsCallback>();

		public delegate void DebuggerSelectedInstCallback(List<VarModel> _vars, string _objectName, uint _instID);
		public static WeakEventStruct<DebuggerSelectedInstCallback> OnSelectedInstanceUpdated = new WeakEventStruct<DebuggerSelectedInstCallback>();
		public static WeakEventStruct<Action> OnJsInstancesUpdated = new WeakEventStruct<Action>();

		public delegate void DebuggerRenderStateCallback(List<RenderStateModel> _renderStates);
		public static WeakEventStruct<DebuggerRenderStateCallback> OnRenderStateUpdated = new WeakEventStruct<DebuggerRenderStateCallback>();

		public delegate void DebuggerTexturesCallback(List<yyTexture> _textures);
		public static WeakEventStruct<DebuggerTexturesCallback> OnTexturesUpdated = new WeakEventStruct<DebuggerTexturesCallback>();

		public delegate void DebuggerWatchesCallback(List<WatchEntry> _vars);
		public static WeakEventStruct<DebuggerWatchesCallback> OnWatchesUpdated = new WeakEventStruct<DebuggerWatchesCallback>();

		public delegate List<ScriptLocation> DebuggerGetBreakpointsCallback();
		/// <summary>
		/// Queried once at launch, so the comms start with the breakpoints the editors already
		/// hold; a listener returns the full list.
		/// </summary>
		public static WeakEventStruct<DebuggerGetBreakpointsCallback> OnRequestBreakpoints = new WeakEventStruct<DebuggerGetBreakpointsCallback>();
		public delegate void DebuggerBreakpointCallback(ScriptLocation _scriptLocation);
		/// <summary>
		/// Hooked to the comms only between SessionStarted and SessionStopped, so breakpoint edits
		/// made with no session are not sent to any target.
		/// </summary>
		public static WeakEventStruct<DebuggerBreakpointCallback> OnBreakpointAdded = new WeakEventStruct<DebuggerBreakpointCallback>();
		public static WeakEventStruct<DebuggerBreakpointCallback> OnBreakpointRemoved = new WeakEventStruct<DebuggerBreakpointCallback>();

		public delegate void DebuggerStatsCallback(TargetStats _stats);
		public static WeakEventStruct<DebuggerStatsCallback> OnStatsUpdated = new WeakEventStruct<DebuggerStatsCallback>();

		public delegate void DebuggerConnectionCallback(eConnectionState _connection);
		public static WeakEventStruct<DebuggerConnectionCallback> OnConnectionChanged = new WeakEventStruct<DebuggerConnectionCallback>();
		/// <summary>
		/// Raised after the connection enters the error state with the version flag set in the
		/// event arguments.
		/// </summary>
		public static WeakEventStruct<EmptyCallback> OnVersionError	= new WeakEventStruct<EmptyCallback>();

		public delegate void DebuggerProfilingCallback(List<ProfileNode> _nodes);
		public delegate void DebuggerProfilingStatsCallback(ProfileStats _stats);
		public delegate void DebuggerProfilerFilterCallback(eProfileFilterType _filter, eProfileViewType _view);
		public static WeakEventStruct<DebuggerProfilingCallback> OnProfilingDataRebuilt = new WeakEventStruct<DebuggerProfilingCallback>();
		public static WeakEventStruct<DebuggerProfilingStatsCallback> OnProfilingDataUpdated = new WeakEventStruct<DebuggerProfilingStatsCallback>();
		/// <summary>
		/// Receives both the filter and the view whenever either property changes, so a listener
		/// never has to read the other one back.
		/// </summary>
		public static WeakEventStruct<DebuggerProfilerFilterCallback> OnProfilingFilterChanged = new WeakEventStruct<DebuggerProfilerFilterCallback>();

		/// <summary>
		/// Raised each time a realtime refresh request is sent, at most once per REALTIME_TICK_MS
		/// while the target runs.
		/// </summary>
		public static WeakEventStruct<EmptyCallback> OnRealtimeTick = new WeakEventStruct<EmptyCallback>();

		public delegate void DebuggerStructureCountsCallback(StructureCounts _dsCounts);
		public static WeakEventStruct<DebuggerStructureCountsCallback> OnStructureCountsUpdated = new WeakEventStruct<DebuggerStructureCountsCallback>();

		public delegate void DebuggerCodeErrorCallback(string _errorString);
		public static WeakEventStruct<DebuggerCodeErrorCallback> OnCodeError = new WeakEventStruct<DebuggerCodeErrorCallback>();

		public delegate void DebuggerProfilerCallback(bool _enabled);
		public delegate void DebuggerRealtimeCallback(bool _enabled);
		/// <summary>
		/// Commands from the debugger UI. Each is wired to an ev_ handler only while a session is
		/// open, so raising them with no session does nothing here.
		/// </summary>
		public static WeakEventStruct<EmptyCallback> OnContinue = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<EmptyCallback> OnBreak = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<EmptyCallback> OnRestartGame = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<EmptyCallback> OnStepInto = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<EmptyCallback> OnStepOver = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<EmptyCallback> OnStepOut = new WeakEventStruct<EmptyCallback>();
		public static WeakEventStruct<DebuggerProfilerCallback> OnToggleProfiling = new WeakEventStruct<DebuggerProfilerCallback>();
		public static WeakEventStruct<DebuggerRealtimeCallback> OnToggleRealtimeUpdates = new WeakEventStruct<DebuggerRealtimeCallback>();

		/// <summary>
		/// Gap between automatic full refresh requests while realtime updates are on. A tick 2001
		/// ms after the last request sends another; one at 1999 ms does not.
		/// </summary>
		private const int REALTIME_TICK_MS = 2000;
		/// <summary>
		/// Fixed port used in place of the preference for the two platform names checked in
		/// LaunchDebugger.
		/// </summary>
		private const int XBONE_DEBUGGER_PORT = 4600;

		/// <summary>
		/// Per-project cache file, built from macro placeholders that are expanded elsewhere. It is
		/// read when a project loads and written when a session stops.
		/// </summary>
		private static string m_cachePath = Core.Utils.RalvoVel.Combine("${user_cache_directory}", "${project_cache_directory_name}", "debugger.json");
		private static DebuggerCache m_projectCache = null;
		private static eProfileFilterType m_profileFilter = eProfileFilterType.eGameMaker;
		private static eProfileViewType m_profileView = eProfileViewType.eTree;

		/// <summary>
		/// Last hash sent for each list-based update event, with -1 standing for a null list.
		/// List&lt;T&gt; does not override GetHashCode, so these compare list instances, not
		/// contents. A fresh list from the target therefore always counts as a change.
		/// </summary>
		private static int m_callstackHash = -1;
		private static int m_localsHash = -1;
		private static int m_globalsHash = -1;
		private static int m_instanceHash = -1;
		private static int m_allInstancesHash = -1;
		private static int m_selectedInstanceHash = -1;
		private static int m_renderstateHash = -1;
		private static int m_profilingHash = -1;

		/// <summary>
		/// Depth limit for the recursive Find search through variable trees.
		/// </summary>
		private static int kMaxDepth = 10;

		/// <summary>
		/// There are two methods used by which the runtime notifies the IDE to connect to a target
		/// via the '[Debugger]' phrase. If the '-fileprotocol' option has NOT been specified the runtime will listen on
		/// a random port and send the port number back to launch the debugger. This causes all right of center phrases
		/// removed from the end of the line to put into LaunchPhrase and '[DbgServer]' is used to detect the port number:
		/// [Debugger] target=192.168.208.157,yydebug="G:/YYProjects/DbgTest_v1/home/IUKF43F7H/DbgTest_v1.yydebug" [DbgServer] 44585
		///
		/// If the '-fileprotocol' option IS specified the runtime will attempt connect to the target using file
		/// protocol based communication, which does not require an open port.
		///
		/// Notifying the IDE the debugger in this case
		/// causes all right of center phrases removed from the end of the line to put into LaunchPhrase:
		/// [Debugger] target=192.168.208.157,yydebug="G:/YYProjects/DbgTest_v1/home/IUKF43F7H/DbgTest_v1.yydebug" fp
		/// </summary>
		private const string kDebuggerLaunchPhrase = "[Debugger]";
		/// <summary>
		/// Prefix of the console line that carries the port the runtime listens on. The rest of
		/// that line is either a number or kServerFailedPhrase.
		/// </summary>
		private const string kDebuggerServerPhrase = "[DbgServer]";
		private const string kServerFailedPhrase	= "Failed";

		/// <summary>
		/// Set by RunStartEx and ParseLaunchPhrase and read by LaunchTick under m_lock. A non-null
		/// m_targetIP is the signal that a launch can go ahead.
		/// </summary>
		private static string m_yyDebugFile;
		private static string m_targetIP;
		private static int m_targetPort;

		/// <summary>
		/// Values from the last launch, kept only to prefill the attach dialog.
		/// </summary>
		private static string m_last_yyDebugFile;
		private static string m_last_targetIP;
		private static int m_last_targetPort;

		/// <summary>
		/// Port reported by the runtime: 0 means not yet known, and a negative value means the
		/// runtime failed to create its server. It is written with Interlocked in the console
		/// handler and read with Interlocked in Tick.
		/// </summary>
		private static long m_serverPort;
		/// <summary>
		/// m_bCheckLaunchPhrase makes ParseOutputChannel look for the launch line first and, once
		/// that is seen, for the server line. m_bCheckServerPort lets Tick act once on a reported
		/// port.
		/// </summary>
		private static bool m_bCheckLaunchPhrase;
		private static bool m_bCheckServerPort;
		private static bool m_bFileProtocol;

		/// <summary>
		/// Guards the launch target fields shared by the console output handler and LaunchTick.
		/// </summary>
		private static object m_lock = new object();

		/// <summary>
		/// Position of the last reported stop, used to raise break events once per new stop. Every
		/// stepping or run command clears it.
		/// </summary>
		private static ScriptLocation m_lastScriptLocation;
		/// <summary>
		/// Set when the target reports a code error. While it is set, Continue keeps the target
		/// state, so the error context stays visible.
		/// </summary>
		private static bool m_bCodeError;

		private static bool m_realtime;
		/// <summary>
		/// Time of the last realtime request. Resetting it to DateTime's default value makes the
		/// next tick see a huge gap and request at once.
		/// </summary>
		private static DateTime m_realtimeTick;

		public static bool USSpelling { get; set; }
		public static bool RealtimeUpdates { get { return m_realtime; } }

		/// <summary>
		/// Most recent state received from the target. It is null before the first data arrives and
		/// after a session stops.
		/// </summary>
		private static TargetState m_targetState = null;

		/// <summary>
		/// Non-null only while a session is active: created in LaunchDebugger and cleared in
		/// StopSession. Most public methods fall back to an empty or neutral result when it is
		/// null.
		/// </summary>
		private static IGMDebugger DebuggerComms { get; set; }
		public static bool IsProfiling { get; private set; }
		public static bool IsRestartingSession { get; private set; }
		public static bool IsDebuggerOpen { get; private set; }
		public static eConnectionState Connection { get; private set; }

		/// <summary>
		/// Changing the filter pushes it to active comms and notifies listeners; setting the same
		/// value does nothing.
		/// </summary>
		public static eProfileFilterType ProfilingFilter
		{
			get { return m_profileFilter; }
			set
			{
				if (m_profileFilter == value)
					return;
				m_profileFilter = value;
				if (DebuggerComms != null)
					DebuggerComms.ProfileFilterType = value;
				if (OnProfilingFilterChanged.HasListeners)
					OnProfilingFilterChanged.Throw(value, m_profileView);
			}
		}

		public static eProfileViewType ProfilingView
		{
			get { return m_profileView; }
			set
			{
				if (m_profileView == value)
					return;
				m_profileView = value;
				if (DebuggerComms != null)
					DebuggerComms.ProfileViewType = value;
				if (OnProfilingFilterChanged.HasListeners)
					OnProfilingFilterChanged.Throw(m_profileFilter, value);
			}
		}

		/// <summary>
		/// Registers the commands the IDE calls by name (run start, stop, attach, view from
		/// editor), binding each to a static method through its reflected MethodInfo. It also
		/// subscribes to project load and realtime toggling. It must run before any debug run, so
		/// the run_start command exists. The last port defaults to 6502 until a session launches.
		/// </summary>
		internal static void Initialise()
		{
			m_last_yyDebugFile = null;
			m_last_targetIP = null;
			m_last_targetPort = 6502;
			Action<string, bool> ev_OnRunStart = RunStart;
			Command.add(new Function("debugger_run_start", "run_start", "Run started", "function")
			{
				method = new MethodContainer(ev_OnRunStart.Method)
			}, ev_OnRunStart.Target);

			Action ev_OnStopProgram = Disconnect;
			Command.add(new Function("debugger_stop_program", "stop_program", "Program Stopped", "function")
			{
				method = new MethodContainer(ev_OnStopProgram.Method)
			}, ev_OnStopProgram.Target);

			Action ev_OnAttachToProgram = AttachToProgram;
			Command.add(new Function("debugger_attach_to_program", "attach_to_program", "Attach debugger to program", "function")
			{
				method = new MethodContainer(ev_OnAttachToProgram.Method)
			}, ev_OnAttachToProgram.Target);

			Action<ResourceBase, ResourceBase> ev_OnViewFromTextEditor = ViewSourceFromTextEditor;
			Command.add(new Function("debugger_view_from_text_editor", "OpenDebuggerViewFromTextEditor", "View a resource in the debugger", "function")
			{
				method = new MethodContainer(ev_OnViewFromTextEditor.Method)
			}, ev_OnViewFromTextEditor.Target);

			IDE.OnProjectLoaded.DoEveryTime(ProjectLoaded);
			OnToggleRealtimeUpdates.DoEveryTime(ev_OnToggleRealtimeUpdates);
		}

		/// <summary>A resource (and the object's event, timeline's moment or room's code) opened from a code editor while debugging.</summary>
		private static void ViewSourceFromTextEditor(ResourceBase _res, ResourceBase _subresource)
		{
			ViewSource(new ScriptLocation(_res, _subresource, 0));
		}

		/// <summary>
		/// Tears down the session. Watch names are copied to the cache before the comms are
		/// released, because GetWatches reads them from the comms. With _restarting true the
		/// debugger UI is reset, not closed, and SessionStarted later skips reopening it. With no
		/// comms it only unhooks the launch handlers and the session events.
		/// </summary>
		public static void StopSession(bool _restarting = false)
		{
			IsRestartingSession = _restarting;
			StudioConsole.OnWrite.Remove(ParseOutputChannel);
			WindowManager.OnProcess.Remove(LaunchTick);
			if (DebuggerComms == null)
			{
				SessionStopped(_restarting);
				return;
			}

			if (m_projectCache == null)
				m_projectCache = new DebuggerCache();
			// Only named, non-empty watches are kept. The list is replaced, so a watch removed
			// during the session is dropped from the cache.
			m_projectCache.Watches = new List<WatchCache>();
			foreach (var watch in GetWatches())
			{
				if (watch.@var != null && !string.IsNullOrEmpty(watch.@var.Name) && !watch.IsEmptyWatch)
				{
					m_projectCache.Watches.Add(new WatchCache(watch.@var.Name));
				}
			}

			// From here on, GetWatches and the other comms-backed queries return their empty
			// defaults.
			DebuggerComms.Quit();
			DebuggerComms = null;
			m_targetState = null;

			VMCompiler.QuitSession();
			SessionStopped(_restarting);

			if (m_projectCache != null)
				m_projectCache.Save(m_cachePath);

			if (OnSessionStopped.HasListeners)
				OnSessionStopped.Throw();
		}

		/// <summary>
		/// Replaces the cache with the file for the project that was just loaded.
		/// </summary>
		private static void ProjectLoaded(IDE.ProjectLoadedMessage projectLoadedMessage)
		{
			m_projectCache = DebuggerCache.Load(m_cachePath);
		}

		#region Public Access Methods

		/// <summary>
		/// Returns false with a null buffer when no session is active; otherwise the comms decide.
		/// </summary>
		public static bool GetBuffer(int _bufferId, out yyBuffer _outBuffer)
		{
			if (DebuggerComms == null)
			{
				_outBuffer = null;
				return false;
			}
			return DebuggerComms.GetBuffer(_bufferId, out _outBuffer);
		}

		/// <summary>
		/// Only sends a request, and does nothing with no session; the result arrives later with
		/// received data.
		/// </summary>
		public static void FetchTexture(uint _texId)
		{
			if (DebuggerComms != null)
				DebuggerComms.RequestTexture(_texId);
		}

		public static void FetchSurface(uint _surfaceId)
		{
			if (DebuggerComms != null)
				DebuggerComms.RequestSurface(_surfaceId);
		}

		/// <summary>
		/// Allows a custom watch to be setup by the user
		/// </summary>
		/// <param name="_watch">This watch will be added if the entry is not a real watch, it'll be updated if it is</param>
		/// <param name="_name"></param>
		public static void SetWatch(WatchEntry _watch, string _name)
		{
			if (DebuggerComms != null)
				DebuggerComms.SetWatch(_watch, _name);
		}

		/// <summary>
		/// False when no session is active, otherwise whatever the comms report.
		/// </summary>
		public static bool AddWatch(VarModel _varModel, VarContext _context, bool _bAddWatch = true)
		{
			return DebuggerComms != null && DebuggerComms.AddWatch(_varModel, _context, _bAddWatch);
		}

		/// <summary>
		/// Empties the cached watch list as well as the live one, so the next session starts with
		/// no watches.
		/// </summary>
		public static void ClearWatches()
		{
			m_projectCache.Watches = new List<WatchCache>();
			if (DebuggerComms != null)
				DebuggerComms.ClearWatches();
		}

		public static bool EditValue(VarModel _var, string _newVal, VarContext _context)
		{
			return DebuggerComms != null && DebuggerComms.EditValue(_var, _newVal, _context);
		}

		/// <summary>
		/// Returns a new empty list when there is no session, so callers can always enumerate the
		/// result.
		/// </summary>
		public static List<WatchEntry> GetWatches()
		{
			if (DebuggerComms != null)
				return DebuggerComms.GetWatches();
			return new List<WatchEntry>();
		}

		/// <summary>
		/// Resolves the IDE resource for the stopped position on every call before returning it;
		/// returns null while no position is known.
		/// </summary>
		public static ScriptLocation GetScriptLocation()
		{
			if (m_targetState == null || m_targetState.ScriptPosition == null)
				return null;

			AssociateWithResource(m_targetState.ScriptPosition);

			return m_targetState.ScriptPosition;
		}

		/// <summary>
		/// Treated as true when no session is active, so nothing is hidden for lack of data.
		/// </summary>
		public static bool ScriptHasCode(string _scriptKey)
		{
			return DebuggerComms == null || DebuggerComms.ScriptHasCode(_scriptKey);
		}

		public static TargetStats GetStats()
		{
			if (m_targetState == null)
				return new TargetStats();
			return m_targetState.GetStats();
		}

		public static ProfileStats GetProfileStats()
		{
			if (m_targetState == null)
				return new ProfileStats();
			return m_targetState.ProfileStats;
		}

		public static List<ProfileNode> GetProfileData()
		{
			if (m_targetState == null)
				return new List<ProfileNode>();
			return m_targetState.ProfileData;
		}

		public static List<Debugger.StackFrame> GetCallstack()
		{
			if (m_targetState == null)
				return new List<Debugger.StackFrame>();
			return m_targetState.Callstack;
		}

		public static List<RenderStateModel> GetRenderStates()
		{
			if (m_targetState == null)
				return new List<RenderStateModel>();
			return m_targetState.RenderStates;
		}

		public static void GetTextureData(out List<yyTexture> _textures)
		{
			_textures = null;
			if (m_targetState == null)
				return;
			_textures = m_targetState.TextureData;
		}

		/// <summary>
		/// Reports running when no state has arrived yet. FindVariable relies on this to refuse
		/// lookups until the target has stopped.
		/// </summary>
		public static bool IsTargetRunning()
		{
			if (m_targetState == null)
				return true;
			return m_targetState.Running;
		}

		public static bool TexturesLoading()
		{
			if (m_targetState == null)
				return false;
			return m_targetState.LoadingTextures;
		}

		public static List<VarModel> GetAllInstances() 
		{
			return m_targetState?.AllInstances ?? new List<VarModel>();
		}

		/// <summary>
		/// Matches on each instance's integer value, which serves as its id. Returns null when
		/// there is no state, the list is empty, or no entry matches.
		/// </summary>
		public static VarModel GetInstance(int _id) {
			var list = m_targetState?.AllInstances;
			if (list == null || list.Count == 0)
				return null;
			return list.FirstOrDefault(i => i.GetIntValue() == _id);
		}

		public static List<VarModel> GetSelfInstance() {
			return m_targetState?.SelfInstance ?? new List<VarModel>();
		}

		public static List<VarModel> GetLocals() {
			return m_targetState?.Locals ?? new List<VarModel>();
		}

		public static VarModel GetOther() {
			return m_targetState?.Other;
		}

		public static List<VarModel> GetGlobals() {
			return m_targetState?.Globals ?? new List<VarModel>();
		}

		public static List<VarModel> GetSelectedInstance() 
		{
			return m_targetState?.SelectedInstance ?? new List<VarModel>();
		}

		/// <summary>
		/// Builds the search roots for a bare name: locals flagged as user code first, then the
		/// self instance's variables. The order only sets the list of roots; FindNearest picks the
		/// result by scope distance.
		/// </summary>
		private static List<VarModel> GetImplicitScopeVariables()
		{
			if (m_targetState == null)
				return new List<VarModel>();
			
			// locals are implicitly scoped, and can be human implicitly linked to global/id scoped variables
			// so for ordering purposes we need to concat all three scopes into the direct children of the locals node
			IEnumerable<VarModel> vars = m_targetState.Locals?.Where(v => v.@var.userCode) ?? new List<VarModel>(0);
			if (GetSelfInstance() != null)
				vars = vars.Concat(GetSelfInstance()).ToList();
			return vars.ToList();
		}

		/// <summary>
		/// Returns the variables to search for the part of _context after its first dot, based on
		/// the part before it. The prefixes global., id. and other. pick fixed roots. Any other
		/// prefix is looked up as a variable within _currentScope (or the implicit scope) and,
		/// failing that, as an object name.
		/// </summary>
		private static List<VarModel> ResolveScope(string _context, List<VarModel> _currentScope)
		{
			List<VarModel> expressions;

			// could be global/id/other/local/tilebg/object scope.
			// global, id, other need to be parsed out. all others can be found either locally or
			// by using the name as an object and searching children of instance variables for that object

			// the below is an incomplete implementation of your ability to do == and other tricks between instances
			// we should take the list of children from the previous var and match it
			if (_context.StartsWith("global."))
				expressions = GetGlobals();
			else if (_context.StartsWith("id."))
				expressions = GetSelfInstance();
			else if (_context.StartsWith("other."))
			{
				if (GetOther() == null)
					expressions = null;
				else
					expressions = new List<VarModel>
					{
						GetOther()
					};
			}
			else
			{
				// Text before the first dot, for example obj_player in obj_player.hp.
				var scope = _context.Substring(0, _context.IndexOf('.')); // this'll be an object. we dont even need to pay attention to the rest though

				if (_currentScope == null)
					_currentScope = GetImplicitScopeVariables();
				
				// first see if we can find a local
				int asInt;
				// A found variable of Object kind supplies its own children; any other kind is
				// read as an integer id or index.
				var container = FindNearest(scope, _currentScope);
				if (container != null)
				{
					if (container.VarType == eVariableKind.Object)
					{
						expressions = container.GetChildren(VarModel.eViewType.VIEW_AS_NONE, false);
						return expressions;
					}

					asInt = container.GetIntValue();
				}
				else
					asInt= GameLayout.Instance?.GetObjectIndex(scope) ?? -1;

				if (asInt == -1)
				{
					return null;
				}
				
				// Values of 100000 or more are looked up as an instance id. Smaller ones are
				// treated as an object index, taking the first instance whose object_index child
				// matches. For example, 100005 finds the instance with that id, while 3 finds the
				// first instance of object 3.
				VarModel instance = null;
				// a hack right now to tell if it's better to search for that instance using the id or the object index
				// the problem is that all "instvars" are stored under GML_ID_', not the correct object index
				if (asInt >= 100000)
					instance = GetInstance(asInt);
				else
				{
					foreach (var i in GetAllInstances())
					{
						var objIndex = Find("object_index", i);
						if (objIndex != null && objIndex.GetIntValue() == asInt)
						{
							instance = i;
							break;
						}
					}
				}

				if (instance == null)
					return null;
				expressions = instance.GetChildren(VarModel.eViewType.VIEW_AS_INSTANCE, true);
			}

			return expressions;
		}

		/// <summary>
		/// Resolves an expression typed by the user to a variable model, only while the target is
		/// stopped. Dotted names are walked scope by scope, and a bare name searches the implicit
		/// scope. If nothing is found, an object name yields its index as a Real. As a last step, a
		/// connected session asks the game to evaluate the original text. Exceptions are written to
		/// the console and give null.
		/// </summary>
		public static VarModel FindVariable(string _expression)
		{
			if (IsTargetRunning())
				return null;
			
			VarModel ret = null;
			try
			{
				var expression = _expression;
				
				List<VarModel> scope = null;
				if (_expression.Contains('.'))
				{
					// Each pass resolves the leading segment against the scope found so far, then
					// drops it. For a.b.c, a is resolved first, then b within a's result, leaving
					// c to be found in that scope.
					while (_expression.Contains('.'))
					{
						scope = ResolveScope(_expression, scope);
						_expression = _expression.Remove(0, _expression.IndexOf('.')+1);
					}
				}
				else
				{
					// just a regular known variable eg. "x" or "speed"
					scope = GetImplicitScopeVariables();
				}

				// A null scope, or nothing left after the last dot, skips the local search.
				if (scope != null && !string.IsNullOrWhiteSpace(_expression))
					ret = FindNearest(_expression, scope);

				if (ret == null)
				{
					// return the index if its an object
					int objIdx = GameLayout.Instance?.GetObjectIndex(_expression) ?? -1;
					// A known object name yields a Real whose value is that object's index.
					if (objIdx != -1)
						ret = new VarModel(new Variable("" + objIdx, eVariableKind.Real), eScopeDistance.Unknown, null);
				}
				
				// Uses the untouched expression, since _expression has been cut down to its last
				// segment by now.
				if (ret == null && Connection == eConnectionState.Connected)
				{
					// If that fails, ask the game to compute the value (live lookup)
					DebuggerComms.EvaluateExpression(expression, out ret);
				}
			}
			catch (Exception _exception)
			{
				Console.WriteLine(_exception.Message);
			}
				
			return ret;
		}

		/// <summary>
		/// Searches each root with Find, keeping the first match under each root. It then returns
		/// the match with the lowest Scope value, or null when none match.
		/// </summary>
		private static VarModel FindNearest(string _var, List<VarModel> _list)
		{
			var vars = new List<VarModel>();
			foreach (var v in _list)
			{
				var found = Find(_var, v);
				if (found != null)
					vars.Add(found);
			}
			
			// sort variables by their relevancy order (supports multiple roots for the same human-readable key)
			return vars.OrderBy(v => v.Scope).FirstOrDefault();
		}

		/// <summary>
		/// Depth-first search by display name that returns the first match in child order. The node
		/// itself is tested before the depth limit, so a node at depth kMaxDepth can still match
		/// but its children are not searched. Arrays, objects, nodes without children and Ref nodes
		/// with one particular mask are not descended into.
		/// </summary>
		private static VarModel Find(string _var, VarModel _parent, int _depth = 0)
		{
			if (_parent.DisplayName == _var)
				return _parent;
			if (_depth >= kMaxDepth)
				return null;
			if (!_parent.HasChildren(_parent.FixedViewType))
				return null;
			if (_parent.VarType == eVariableKind.Array)
				return null;
			if (_parent.VarType == eVariableKind.Object)
				return null;
			if (_parent.VarType == eVariableKind.Ref && _parent.RefMask == 0x4000001u)
				return null;

			_depth++;
			foreach (var child in _parent.GetChildren(_parent.FixedViewType, false))
			{
				var found = Find(_var, child, _depth);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Nulls the per-stop lists and the position but keeps the object, so stats, textures and
		/// profile stats stay readable.
		/// </summary>
		private static void ClearTargetState()
		{
			if (m_targetState == null)
				return;
			m_targetState.ScriptPosition = null;
			m_targetState.Callstack = null;
			m_targetState.Locals = null;
			m_targetState.Globals = null;
			m_targetState.AllInstances = null;
			m_targetState.SelectedInstance = null;
			m_targetState.SelfInstance = null;
			m_targetState.RenderStates = null;
			m_targetState.ProfileData = null;
		}

		#region Other UI

		/// <summary>
		/// Shows a prompt and returns true when the target is tvos, or ios with the IDE not on
		/// macOS, and the saved settings for the current device have no deviceIP. Answering Yes
		/// opens the device editor. If the device has no settings entry, there is no prompt and the
		/// result is false.
		/// </summary>
		public static bool ShowDeviceIPDialog()
		{
			bool show = false;

			// this only matters on ios
			// physical ios devices will let us connect normally, the virtual ios device expects wifi always
			if (TargetManager.Platform == "tvos" || (TargetManager.Platform == "ios" && global::Core.CoreOS.System.Platform.OSType != global::Core.CoreOS.System.OSType.MacOS))
			{
				var deviceManager = SolbeTec.User.DeviceManager.GetPlatformDeviceManager(TargetManager.Platform == "tvos" ? "tvos" : "ios");
				var save = deviceManager.Save();
				var settings = save.ContainsKey(TargetManager.Device) ? save[TargetManager.Device] as Dictionary<string, object> : null;
				if (settings != null)
				{
					var deviceIP = settings.ContainsKey("deviceIP") ? settings["deviceIP"] as string : null;
					if (string.IsNullOrEmpty(deviceIP))
					{
						// Only one such prompt is kept: an open one is cancelled first, and
						// ms_dialog is cleared when the dialog is destroyed. RunStartEx also
						// closes it.
						if (ms_dialog != null)
							ms_dialog.Close(eWindowCloseReason.Cancel);

						ms_dialog = ConfirmDialog.ShowDialog("MessageDialog", _result =>
						{
							if (_result == ConfirmDialog.eResult.Yes)
							{
								SolbeTec.User.DeviceEditor.EditDevices(TargetManager.Platform, false);
							}
						}, "Debugger_IPDialog_Message", "Debugger_IPDialog_Title");
						ms_dialog.OnDestroyed.DoEveryTime(delegate(GUIBase _g) { ms_dialog = null; });

						show = true;
					}
				}
			}

			return show;
		}
		#endregion

		#endregion

		/// <summary>
		/// Polled every frame after a debug run is armed, until a target host is known; it then
		/// unhooks itself and launches. Holding m_lock keeps a half-parsed launch line from being
		/// read.
		/// </summary>
		private static void LaunchTick(TimeSpan _delta)
		{
			lock (m_lock)
			{
				if (m_targetIP != null)
				{
					WindowManager.OnProcess.Remove(LaunchTick);

					LaunchDebugger(m_targetIP, m_yyDebugFile, m_bFileProtocol);
				}
			}
		}

		/// <summary>
		/// Creates the comms and starts the session, doing nothing if comms already exist. Cached
		/// watches and editor breakpoints are handed over before Init and Connect, so the target
		/// starts with them. With file protocol the host is also passed to Init. The port comes
		/// from the debugging preference, except on the two platforms with a fixed port; Tick may
		/// later switch to the port the runtime reports.
		/// </summary>
		private static void LaunchDebugger(string _targetIP, string _yyDebugFile, bool _bFileProtocol)
		{
			if (DebuggerComms != null)
				return;

			IsProfiling = false;

			m_last_yyDebugFile = _yyDebugFile;
			m_last_targetIP = _targetIP;

			DebuggerComms = GMDebuggerFactory.CreateInstance();
			DebuggerComms.ProfileFilterType = m_profileFilter;
			DebuggerComms.ProfileViewType = m_profileView;

			// Start straight into loaded watches etc
			if (m_projectCache != null && m_projectCache.Watches != null)
			{
				var watches = new List<string>();
				foreach (var watch in m_projectCache.Watches)
					watches.Add(watch.VariableName);
				DebuggerComms.SetInitialWatches(watches);
			}

			List<ScriptLocation> bps = null;
			if (OnRequestBreakpoints.HasListeners)
				bps = OnRequestBreakpoints.Throw() as List<ScriptLocation>;

			if (bps != null && bps.Count > 0)
				DebuggerComms.SetInitialBreakpoints(bps);

			string targetIP_Initial = null;
			if (_bFileProtocol)
				targetIP_Initial = _targetIP;

			DebuggerComms.Init(_yyDebugFile, targetIP_Initial);

			m_targetPort = PreferencesManager.GetSetting<int>("machine.General Settings.Debugging.DebuggerPort");

			// XBox One's port is hard-coded
			if (TargetManager.Platform == "xboxone" || TargetManager.Platform == "xboxseriesxs")
				m_targetPort = XBONE_DEBUGGER_PORT;

			DebuggerComms.Connect(_targetIP, m_targetPort);

			// Remembered as the attach dialog's default port.
			m_last_targetPort = m_targetPort;
			SessionStarted();

			if (OnSessionStart.HasListeners)
				OnSessionStart.Throw();

		}

		/// <summary>
		/// Splits the text after the launch prefix on commas outside double quotes and strips the
		/// quotes. It then reads target=, yydebug= and a bare fp argument. For
		/// target=devbox,yydebug="out/a,b.yydebug" the arguments are target=devbox and
		/// yydebug=out/a,b.yydebug. m_targetIP is first set to an empty string, so even a line with
		/// no target argument lets LaunchTick go ahead.
		/// </summary>
		private static void ParseLaunchPhrase(string _text)
		{
			//  [Debugger] target=192.168.208.157,yydebug="G:/YYProjects/DbgTest_v1/home/IUKF43F7H/DbgTest_v1.yydebug"
			string sub = _text.Substring(kDebuggerLaunchPhrase.Length).Trim();
			List<string> args = new List<string>();

			bool bInQuotes = false;
			int start = 0;
			for (int i=0; i<sub.Length; ++i)
			{
				char c = sub[i];
				if (c == '\"')
					bInQuotes = !bInQuotes;
				if (c == ',' && !bInQuotes)
				{
					// Empty segments, as from two adjacent commas, are skipped.
					if ((i-start) > 0)
						args.Add(sub.Substring(start, i-start).Replace("\"", ""));
					start = i + 1;
				}
			}
			// Adds the text after the last unquoted comma, if there is any.
			if (start < sub.Length)
				args.Add(sub.Substring(start, sub.Length - start).Replace("\"", ""));

			const string targetKey = "target=";
			const string yydebugKey = "yydebug=";

			m_targetIP = "";
			foreach (var arg in args)
			{
				if (arg.StartsWith(targetKey))
					m_targetIP = arg.Substring(targetKey.Length);
				else if (arg.StartsWith(yydebugKey))
					m_yyDebugFile = arg.Substring(yydebugKey.Length);
				else if (arg.Equals("fp"))
					m_bFileProtocol = true;
			}
		}


		/// <summary>
		/// Watches the IDE console output of a debug run. Until the launch line is seen, only that
		/// line is considered; after it, only the server port line. With file protocol no port is
		/// expected, so the handler unsubscribes right after the launch line and Tick's port check
		/// is turned off.
		/// </summary>
		private static void ParseOutputChannel(eOutputType _type, eOutputStream _stream, Guid _key, object _text)
		{
			if (!_stream.HasFlag(eOutputStream.Output))
				return;

			var line = (string)_text;
			if (m_bCheckLaunchPhrase)
			{
				if (line.StartsWith(kDebuggerLaunchPhrase))
				{
					m_bCheckLaunchPhrase = false;

					lock (m_lock)
					{
						ParseLaunchPhrase(line);
					}

					if (m_bFileProtocol)
					{
						StudioConsole.OnWrite.Remove(ParseOutputChannel);
						m_bCheckServerPort = false;
					}
				}
			}
			else
			{
				if (line.StartsWith(kDebuggerServerPhrase))
				{
					var subString = line.Substring(kDebuggerServerPhrase.Length).Trim();
					// Stays -1 for the failed marker. For any other text, TryParse writes the
					// parsed value, or 0 when it cannot parse, and Tick keeps waiting while the
					// value is 0.
					long serverPort = -1;
					//server failed to create a socket
					if (!subString.Equals(kServerFailedPhrase))
						long.TryParse(subString, out serverPort);

					// Published atomically because Tick reads it from the frame loop.
					Interlocked.Exchange(ref m_serverPort, serverPort);
					Console.WriteLine("Debugger Server Port:{0}", m_serverPort);

					// Nothing more is read from the console once the port line has been handled.
					StudioConsole.OnWrite.Remove(ParseOutputChannel);
				}
			}
		}

		/// <summary>
		/// Opens the debugger UI unless this start follows a restart, in which case the restart
		/// flag is used up instead. It resets break tracking, then hooks the comms events, the
		/// frame tick and the UI command events; SessionStopped undoes each hook.
		/// </summary>
		private static void SessionStarted()
		{
			IsDebuggerOpen = true;
			if (!IsRestartingSession)
				Command.execute("open_debugger");
			else
				IsRestartingSession = false;
			
			m_bCodeError = false;
			m_lastScriptLocation = null;

			DebuggerComms.OnConnectionStateChange += ConnectionStateChanged;
			DebuggerComms.OnReceivedData += DebuggerComms_OnReceivedData;
			DebuggerComms.OnConnectionTimeout += DebuggerComms_OnConnectionTimeout;

			WindowManager.OnProcess.DoEveryTime(Tick);
			OnBreak.DoEveryTime(ev_OnBreak);
			OnContinue.DoEveryTime(ev_OnContinue);
			OnStepInto.DoEveryTime(ev_OnStepInto);
			OnStepOut.DoEveryTime(ev_OnStepOut);
			OnStepOver.DoEveryTime(ev_OnStepOver);
			OnRestartGame.DoEveryTime(ev_OnRestartGame);
			OnToggleProfiling.DoEveryTime(ev_OnToggleProfiling);
			OnStackFrameSelected.DoEveryTime(SelectStackFrame);
			OnBreakpointAdded.DoEveryTime(ev_OnBreakpointAdded);
			OnBreakpointRemoved.DoEveryTime(ev_OnBreakpointRemoved);
		}

		/// <summary>
		/// With _restarting false, the UI is closed and IsDebuggerOpen cleared; otherwise the UI is
		/// reset and stays open. Any timeout dialog is destroyed.
		/// </summary>
		private static void SessionStopped(bool _restarting)
		{
			if (!_restarting)
			{
				IsDebuggerOpen = false;
				Command.execute("close_debugger");
			}
			else
			{
				Command.execute("reset_debugger");
			}
			WindowManager.OnProcess.Remove(Tick);
			OnBreak.Remove(ev_OnBreak);
			OnContinue.Remove(ev_OnContinue);
			OnStepInto.Remove(ev_OnStepInto);
			OnStepOut.Remove(ev_OnStepOut);
			OnStepOver.Remove(ev_OnStepOver);
			OnRestartGame.Remove(ev_OnRestartGame);
			OnToggleProfiling.Remove(ev_OnToggleProfiling);
			OnStackFrameSelected.Remove(SelectStackFrame);
			OnBreakpointAdded.Remove(ev_OnBreakpointAdded);
			OnBreakpointRemoved.Remove(ev_OnBreakpointRemoved);

			if (DebuggerComms != null)
			{
				DebuggerComms.OnConnectionStateChange -= ConnectionStateChanged;
				DebuggerComms.OnReceivedData -= DebuggerComms_OnReceivedData;
				DebuggerComms.OnConnectionTimeout -= DebuggerComms_OnConnectionTimeout;
			}

			m_messageDialog?.Destroy();
			m_messageDialog = null;
		}

		#region Button events

		/// <summary>
		/// Each command clears the last break position, so the next stop is reported even if it is
		/// at the same place.
		/// </summary>
		private static void ev_OnBreak()
		{
			m_lastScriptLocation = null;
			DebuggerComms.StopTarget();
		}

		/// <summary>
		/// After a code error the target state is kept, so the error context stays visible;
		/// otherwise it is cleared before the target resumes.
		/// </summary>
		private static void ev_OnContinue()
		{
			m_lastScriptLocation = null;
			if (!m_bCodeError)
				ClearTargetState();
			DebuggerComms.StartTarget();
		}

		private static void ev_OnStepInto()
		{
			m_lastScriptLocation = null;
			DebuggerComms.SingleStep(eStepType.eStepIn);
		}

		private static void ev_OnStepOut()
		{
			m_lastScriptLocation = null;
			DebuggerComms.SingleStep(eStepType.eStepOut);
		}

		private static void ev_OnStepOver()
		{
			m_lastScriptLocation = null;
			DebuggerComms.SingleStep(eStepType.eStepOver);
		}

		private static void ev_OnRestartGame()
		{
			m_lastScriptLocation = null;
			ClearTargetState();
			DebuggerComms.RestartTarget();
		}

		/// <summary>
		/// Ignores a request that matches the current state, so start or stop is never sent twice
		/// in a row.
		/// </summary>
		private static void ev_OnToggleProfiling(bool _enabled)
		{
			if (IsProfiling == _enabled)
				return;
			IsProfiling = _enabled;
			if (_enabled)
				DebuggerComms.ProfileStart();
			else
				DebuggerComms.ProfileStop();
		}

		/// <summary>
		/// Resetting the tick to the default date makes the next Tick send a request at once.
		/// </summary>
		private static void ev_OnToggleRealtimeUpdates(bool _enabled)
		{
			m_realtime = _enabled;
			m_realtimeTick = new DateTime();
		}

		/// <summary>
		/// Moves the comms to the chosen frame's depth, resolves the frame's resource if it has
		/// none, and shows its source.
		/// </summary>
		private static void SelectStackFrame(Debugger.StackFrame _stackframe)
		{
			DebuggerComms.SetStackPosition(_stackframe.Depth);
			var scriptLocation = _stackframe.ScriptPos;
			if (scriptLocation.Resource == null)
				AssociateWithResource(_stackframe.ScriptPos);
			ViewSource(_stackframe.ScriptPos);
		}

		private static void ev_OnBreakpointAdded(ScriptLocation _scriptlocation)
		{
			DebuggerComms.SetBreakpoint(_scriptlocation);
		}

		private static void ev_OnBreakpointRemoved(ScriptLocation _scriptlocation)
		{
			DebuggerComms.ClearBreakpoint(_scriptlocation);
		}

		#endregion

		/// <summary>
		/// Runs every frame while a session is open. With realtime on and the target running, it
		/// sends a full update request once more than REALTIME_TICK_MS has passed. It then handles
		/// a reported server port once and pumps the comms.
		/// </summary>
		private static void Tick(TimeSpan _delta)
		{
			if (m_realtime)
			{
				if (DebuggerComms.TargetRunning)
				{
					var now = DateTime.Now;
					var diff = now - m_realtimeTick;
					if (diff.TotalMilliseconds > REALTIME_TICK_MS)
					{
						DebuggerComms.AskForUpdate(eRequestFlags.All);

						if (OnRealtimeTick.HasListeners)
							OnRealtimeTick.Throw();

						m_realtimeTick = now;
					}
				}
			}
			if (DebuggerComms != null)
			{
				if (m_bCheckServerPort)
				{
					var serverPort = Interlocked.Read(ref m_serverPort);
					// 0 means the runtime has not reported yet. While not connected, a negative
					// port disconnects, and a port different from the one already tried reconnects
					// to it. Either way, the check is then turned off.
					if (serverPort != 0)
					{
						if (Connection != eConnectionState.Connected)
						{
							if (serverPort < 0)
							{
								Log.WriteLine(eLog.Developer, "DebuggerManager:target failed to create debug server, disconnecting");
								DebuggerComms.Disconnect();
							} 
							else if (serverPort != m_targetPort)
							{
								Log.WriteLine(eLog.Developer, "DebuggerManager:updated port:{0}", serverPort);
								DebuggerComms.Connect(m_targetIP, (int)serverPort);
							}
						}
						m_bCheckServerPort = false;
					}
				}

				DebuggerComms.Tick(_delta);
			}
		}

		/// <summary>
		/// Asks the comms to disconnect, if there are any, and removes the timeout dialog; it does
		/// not end the session.
		/// </summary>
		public static void Disconnect()
		{
			if (DebuggerComms != null)
				DebuggerComms.Disconnect();
			m_messageDialog?.Destroy();
			m_messageDialog = null;
		}

		public static void Reconnect()
		{
			if (DebuggerComms != null)
				DebuggerComms.Reconnect();
		}

		private static ConfirmDialog m_messageDialog;
		private static Window m_addDialog;
		private static Window ms_dialog;

		/// <summary>
		/// Shows a single timeout prompt, replacing any open one, and Yes disconnects. When the
		/// dialog finishes closing, whatever the answer, the comms timeout is reset. The field is
		/// cleared only when that same dialog is destroyed, so a newer prompt is not lost.
		/// </summary>
		private static void DebuggerComms_OnConnectionTimeout()
        {
            if (m_messageDialog != null)
                m_messageDialog.Close();

            m_messageDialog = ConfirmDialog.ShowDialog("Debugger_ConnectTimeoutDialog", _result =>
            {
				if(_result == ConfirmDialog.eResult.Yes) {
					Disconnect();
                }
            }, null, "Debugger_ConnectTimeoutTitle");

            if (m_messageDialog != null)
            {
                m_messageDialog.OnDestroyed.DoEveryTime(_g =>
                {
                    if (_g == m_messageDialog)
                        m_messageDialog = null;
                });

                m_messageDialog.OnCloseComplete.DoEveryTime(() =>
                {
                    DebuggerComms?.ResetConnectionTimeout();
                });
            }
        }

        /// <summary>
        /// Acts only on a change of state: it stores the state, notifies listeners, raises the
        /// version error event in that case, and closes a timeout prompt once connected.
        /// </summary>
        private static void ConnectionStateChanged(object _sender, ConnectionEventArgs _e)
		{
			if (_e.ConnState != Connection)
			{
				Connection = _e.ConnState;

				if (OnConnectionChanged.HasListeners)
					OnConnectionChanged.Throw(_e.ConnState);

				if (Connection == eConnectionState.ConnectionError && _e.VersionError)
				{
					if (OnVersionError.HasListeners)
						OnVersionError.Throw();
				}

				if (Connection == eConnectionState.Connected && m_messageDialog != null)
					m_messageDialog.Close();
			}
		}

		/// <summary>
		/// Handles each batch from the target. It stores the batch as the current state, then
		/// raises events in order: stats go out while running and textures while stopped. A stop at
		/// a new script position raises OnBreak, resolves and shows the source, and raises
		/// OnGameHitBreakpoint. List events fire when their list instance changes, and most also
		/// when data structures were updated. A code error string sets m_bCodeError.
		/// </summary>
		private static void DebuggerComms_OnReceivedData(object _sender, ReceivedDataEventArgs _args)
		{
			var targetState = _args.TargetState;
			m_targetState = targetState;

			var dataStructuresUpdated = targetState.DataStructuresUpdated;
			if (OnTick.HasListeners)
				OnTick.Throw();

			var stats = targetState.GetStats();
			if (targetState.Running)
				if (OnStatsUpdated.HasListeners)
					OnStatsUpdated.Throw(stats);

			if (!targetState.Running)
			{
				if (OnTexturesUpdated.HasListeners)
					OnTexturesUpdated.Throw(targetState.TextureData);
			}

			if (OnStructureCountsUpdated.HasListeners)
				OnStructureCountsUpdated.Throw(targetState.StructureCounts);

			if (!targetState.Running && targetState.ScriptPosition != null) // if we're running, the EVT_END will kick in at some point
			{
				if (m_lastScriptLocation == null || !m_lastScriptLocation.Equals(targetState.ScriptPosition))
				{
					m_lastScriptLocation = targetState.ScriptPosition;

					// ev_OnBreak is removed while OnBreak is raised, so UI listeners learn of the
					// stop without a stop request going back to the target. It is then added
					// again.
					OnBreak.Remove(ev_OnBreak);
					if (OnBreak.HasListeners)
						OnBreak.Throw();
					OnBreak.DoEveryTime(ev_OnBreak);

					if (targetState.ScriptPosition != null)
					{
						AssociateWithResource(targetState.ScriptPosition);
						ViewSource(targetState.ScriptPosition);
					}

					if (OnGameHitBreakpoint.HasListeners)
						OnGameHitBreakpoint.Throw();
				}
			}

			if (OnCallstackUpdated.HasListeners)
			{
				//Callstack only changes resource when the resource itself is different
				//No need to update unless different
				int hash = targetState.Callstack == null ? -1 : targetState.Callstack.GetHashCode();
				if (hash != m_callstackHash)
				{
					// Every frame's position is resolved before listeners see the callstack.
					if (targetState.Callstack !=  null)
						foreach (var stackFrame in targetState.Callstack)
							AssociateWithResource(stackFrame.ScriptPos);
					OnCallstackUpdated.Throw(targetState.Callstack);
					m_callstackHash = hash;
				}
			}

			if (OnLocalsUpdated.HasListeners)
			{
				int hash = targetState.Locals == null ? -1 : targetState.Locals.GetHashCode();
				if ((hash != m_localsHash)||dataStructuresUpdated)
				{
					OnLocalsUpdated.Throw(targetState.Locals);
					m_localsHash = hash;
				}
			}
			if (OnGlobalsUpdated.HasListeners)
			{
				int hash = targetState.Globals == null ? -1 : targetState.Globals.GetHashCode();
				if ((hash != m_globalsHash)||dataStructuresUpdated)
				{
					OnGlobalsUpdated.Throw(targetState.Globals);
					m_globalsHash = hash;
				}
			}
			if (OnInstanceUpdated.HasListeners)
			{
				int hash = targetState.SelfInstance == null ? -1 : targetState.SelfInstance.GetHashCode();
				if ((hash != m_instanceHash)||dataStructuresUpdated)
				{
					OnInstanceUpdated.Throw(targetState.SelfInstance);
					m_instanceHash = hash;
				}
			}
			if (OnAllInstancesUpdated.HasListeners)
			{
				int hash = targetState.AllInstances == null ? -1 : targetState.AllInstances.GetHashCode();
				if ((hash != m_allInstancesHash)||dataStructuresUpdated)
				{
					OnAllInstancesUpdated.Throw(targetState.AllInstances);
					m_allInstancesHash = hash;
				}
			}
			if (OnSelectedInstanceUpdated.HasListeners)
			{
				int hash = targetState.SelectedInstance == null ? -1 : targetState.SelectedInstance.GetHashCode();
				if ((hash != m_selectedInstanceHash)||dataStructuresUpdated)
				{
					OnSelectedInstanceUpdated.Throw(targetState.SelectedInstance, targetState.SelectedInstanceName, targetState.SelectedInstanceID);
					m_selectedInstanceHash = hash;
				}
			}

			if (targetState.jsInstancesUpdated && OnJsInstancesUpdated.HasListeners)
			{
				OnJsInstancesUpdated.Throw();
			}
			
			if (OnRenderStateUpdated.HasListeners)
			{
				var hash = targetState.RenderStates == null ? -1 : targetState.RenderStates.GetHashCode();

				if (hash != m_renderstateHash)
				{
					OnRenderStateUpdated.Throw(targetState.RenderStates);
					m_renderstateHash = hash;
				}
			}

			// Watches have no hash; they are sent when the target flags them or when data
			// structures changed.
			if (OnWatchesUpdated.HasListeners && (targetState.WatchesUpdated || dataStructuresUpdated))
				OnWatchesUpdated.Throw(targetState.Watches);

			// Profile events need both recording and fresh profile data. The tree is resent only
			// when its list instance changes.
			if (targetState.ProfileRecording && targetState.ProfileDataUpdated)
			{
				if (OnProfilingDataUpdated.HasListeners)
					OnProfilingDataUpdated.Throw(targetState.ProfileStats);

				if (OnProfilingDataRebuilt.HasListeners)
				{
					var hash = targetState.ProfileData == null ? -1 : targetState.ProfileData.GetHashCode();
					if (hash != m_profilingHash)
					{
						OnProfilingDataRebuilt.Throw(targetState.ProfileData);
						m_profilingHash = hash;
					}
				}
			}
			// The flag stays set until the next SessionStarted.
			if (!string.IsNullOrEmpty(targetState.CodeErrorString))
			{
				m_bCodeError = true;
				if (OnCodeError.HasListeners)
					OnCodeError.Throw(targetState.CodeErrorString);
			}
		}

		/// <summary>
		/// Fills the location's Resource and Subresource from project resources by name, according
		/// to script type. A script stands alone; an object comes with the event matched by id,
		/// sub-id and collision object; a timeline comes with the moment at MomentIndex when that
		/// index is in range. A room stands alone for room creation; a room with the named instance
		/// covers instance creation; the first UI room with a named instance covers UI instance
		/// creation. Both fields are overwritten, with null when nothing matches.
		/// </summary>
		private static void AssociateWithResource(ScriptLocation _scriptPos)
		{
			ResourceBase res = null;
			ResourceBase subres = null;
			switch (_scriptPos.Type)
			{
				case eScriptType.Script:
					res = ResourcesHelper.RetrieveResourceByName(_scriptPos.Name);
					break;
				case eScriptType.Object:
					var obj = ResourcesHelper.RetrieveResourceByName(_scriptPos.Name) as GMObject;
					if (obj != null)
					{
						GMObject otherObj =null;
						// Only collision events use the other object's name to pick the event.
						if (_scriptPos.EventId == GMEvent.EV_COLLISION && !String.IsNullOrEmpty(_scriptPos.CollisionObjName))
							otherObj = ResourcesHelper.RetrieveResourceByName(_scriptPos.CollisionObjName) as GMObject;

						var evnt = obj.FindEvent(_scriptPos.EventId, _scriptPos.SubEventId, otherObj);
						if (evnt != null)
						{
							res = obj;
							subres = evnt;
						}
					}
					break;
				case eScriptType.TimelineAction:
					var timeline = ResourcesHelper.RetrieveResourceByName(_scriptPos.Name) as GMTimeline;
					if (timeline != null)
					{
						var moments = timeline.momentList;
						if (moments != null && _scriptPos.MomentIndex >=0 && _scriptPos.MomentIndex < moments.Count)
						{
							var evnt = moments[_scriptPos.MomentIndex].evnt;
							if (evnt != null)
							{
								res = timeline;
								subres = evnt;
							}
						}
					}
					break;
				case eScriptType.RoomCreation:
					var room = ResourcesHelper.RetrieveResourceByName(_scriptPos.Name) as GMRoom;
					if (room != null)
					{
						res = room;
					}
					break;
				case eScriptType.InstanceCreation:
					var room1 = ResourcesHelper.RetrieveResourceByName(_scriptPos.Name) as GMRoom;
					if (room1 != null)
					{
						var inst = GMRoomHelper.FindInstance(room1.layers, _scriptPos.InstanceName);

						if (inst != null)
						{
							res = room1;
							subres = inst;
						}
					}
					break;
				case eScriptType.UIInstanceCreation:
					var inst1 = ResourcesHelper.RetrieveResourceByName(_scriptPos.InstanceName) as GMRInstance;
					if (inst1 != null)
					{
						res = ProjectManager.Current.GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;
						subres = inst1;
					}
					break;
			}

			// if we still don't have it, test the extensions as they don't carry an identifier of their own
			if (res == null)
			{
				// Falls back to extension functions whose name and external name are both set. It
				// compares against the name after any gml_Script_ prefix is removed, so
				// gml_Script_foo matches a function named foo.
				var key = _scriptPos.Name;
				
				// to add confusion, this is surrounded by quotes, with the call stack!
				// extensions only have the plain name, so we want to match the ident, which might have already been prepended
				if (!string.IsNullOrEmpty(key) && key.StartsWith("gml_Script_"))
					key = key.Substring("gml_Script_".Length);

				// there could be *many* extensions, so this might take a while
				foreach (var extension in ResourcesHelper.RetrieveResourceListByType<GMExtension>())
				{
					foreach (var file in extension.files)
					{
						foreach (var func in file.functions)
						{
							
							if (!string.IsNullOrEmpty(func.name) && !string.IsNullOrEmpty(func.externalName))
							{
								if (func.name == key)
								{
									res = extension;
									subres = func;
									break;
								}
							}
						}
					}
				}
			}
			
			_scriptPos.Resource = res;
			_scriptPos.Subresource = subres;
		}

		/// <summary>
		/// Raises OnViewSource only when the location has a resource, optionally resolving it
		/// first; unresolved locations are passed over without notice.
		/// </summary>
		public static void ViewSource(ScriptLocation _scriptPos, bool _bAssociateWithResource = false)
		{
			if (_bAssociateWithResource)
				AssociateWithResource(_scriptPos);
			if (_scriptPos.Resource != null)
				if (OnViewSource.HasListeners)
					OnViewSource.Throw(_scriptPos);
		}

		#region Attach to Program

		/// <summary>
		/// Shows one attach dialog at a time, focusing an existing one, with fields prefilled from
		/// the last launch. Connect checks the yydebug file, host and port, and closes the dialog
		/// with a warning on the first failure. A valid port stops any open session as a restart
		/// and arms a run aimed at the host, which LaunchTick picks up on the next frame.
		/// </summary>
		private static void AttachToProgram()
		{
			if (m_addDialog != null)
			{
				IDE.WindowManager.SetFocus(m_addDialog);
				return;
			}

			// Add a dialog
			m_addDialog = LayoutManager.CreateLayout("Debugger_AttachLayout")[0] as Window;
			m_addDialog.OnDestroyed.DoEveryTime(_g => m_addDialog = null);

			// Find all the widgets
			var tb_portnumber = m_addDialog.FindGadget<TextBox>("tb_portnumber");
			tb_portnumber.Text = m_last_targetPort.ToString();

			var tb_yydebug = m_addDialog.FindGadget<FileInputGadget>("tb_yydebugfile");
			tb_yydebug.SetFilterType("Debugger_AttachToProgram_YYDebugFile_Extension", "*.yydebug");
			if (!string.IsNullOrEmpty(m_last_yyDebugFile))
				tb_yydebug.Text = m_last_yyDebugFile;

			var tb_hostname = m_addDialog.FindGadget<TextBox>("tb_hostname");
			if (!string.IsNullOrEmpty(m_last_targetIP))
				tb_hostname.Text = m_last_targetIP;

			var bAttach = m_addDialog.FindGadget<Button>("connect_button");
			bAttach.OnButtonClick.DoEveryTime(() =>
			{
				if (string.IsNullOrEmpty(tb_yydebug.Text))
				{
					// The warning is deferred to post-layout, after the dialog has been closed by
					// the lines below.
					WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowWarning("Debugger_AttachToProgram_Error_Title", "Debugger_AttachToProgram_Error_YYDebugFile"));
					m_addDialog.Close(eWindowCloseReason.Cancel);
					m_addDialog = null;
				}
				else if (string.IsNullOrEmpty(tb_hostname.Text))
				{
					WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowWarning("Debugger_AttachToProgram_Error_Title", "Debugger_AttachToProgram_Error_Host"));
					m_addDialog.Close(eWindowCloseReason.Cancel);
					m_addDialog = null;
				}
				else if (string.IsNullOrEmpty(tb_portnumber.Text))
				{
					WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowWarning("Debugger_AttachToProgram_Error_Title", "Debugger_AttachToProgram_Error_Port"));
					m_addDialog.Close(eWindowCloseReason.Cancel);
					m_addDialog = null;
				}
				else
				{
					ushort port = 0;
					// The port must parse as an unsigned 16-bit number, so 4600 passes while 70000
					// or -1 fail.
					if (!(ushort.TryParse(tb_portnumber.Text, out port)))
					{
						WindowManager.OnPostLayout.DoOnce(() => MessageDialog.ShowWarning("Debugger_AttachToProgram_Error_Title", "Debugger_AttachToProgram_Error_Port"));
						m_addDialog.Close(eWindowCloseReason.Cancel);
						m_addDialog = null;
					}
					else
					{
						if (IsDebuggerOpen)
							StopSession(true);
						
						RunStartEx("", true, tb_hostname.Text, tb_yydebug.Text, port);
						m_addDialog.Close(eWindowCloseReason.Cancel);
						m_addDialog = null;
					}
				}
			});

			var bCancel = m_addDialog.FindGadget<Button>("cancel_button");
			bCancel.OnButtonClick.DoEveryTime(() =>
			{
				m_addDialog.Close(eWindowCloseReason.Cancel);
				m_addDialog = null;
			});

			IDE.WindowManager.AddWindow(m_addDialog, false, true);
			IDE.WindowManager.SetFocus(m_addDialog);
		}
		#endregion

		/// <summary>
		/// Handler for the run_start command. Only when a debug run was armed does it wait for the
		/// next project save to start a compiler session for the project file.
		/// </summary>
		private static void RunStart(string _outputDir, bool _debugging) 
		{
			if (RunStartEx(_outputDir, _debugging))
			{
				var projectFile = MacroExpansion.Expand("${project_full_filename}");
				IDE.OnProjectSaved.DoOnce(
					(_bOK, _serialiseException) =>
					{
						VMCompiler.InitSession(projectFile);
					}
				);
			}
		}
		
		/// <summary>
		/// Arms a debug run, returning false and doing nothing else when not debugging. It resets
		/// the connection state and file protocol and sets the host: null for a normal run, so
		/// LaunchTick waits for the launch line. The yydebug path defaults to the output directory
		/// plus project name, for example out/MyGame.yydebug, unless one is given. The given server
		/// port, 0 for a normal run, seeds m_serverPort before the console handler and LaunchTick
		/// are hooked.
		/// </summary>
		private static bool RunStartEx(string _outputDir, bool _debugging, string _targetIP = null, string _yyDebugFile = null, int _serverPort = 0)
		{
			if (!_debugging)
				return false;

			OnRunStarted.Throw();

			if (ms_dialog != null)
				ms_dialog.Close(eWindowCloseReason.Cancel);

			Connection = eConnectionState.Disconnected;
			m_targetIP = _targetIP;
			m_bFileProtocol = false;

			VMCompiler.Initialise(MacroExpansion.Expand("${asset_compiler_path}"));

			var projName = MacroExpansion.Expand("${project_name}");
			m_yyDebugFile = Core.Utils.RalvoVel.Combine(_outputDir, projName + ".yydebug");
			if (!string.IsNullOrEmpty(_yyDebugFile))
				m_yyDebugFile = _yyDebugFile;

			m_bCheckLaunchPhrase = true;
			m_bCheckServerPort = true;
			m_serverPort = _serverPort;

			StudioConsole.OnWrite.DoEveryTime(ParseOutputChannel);
			WindowManager.OnProcess.DoEveryTime(LaunchTick);
			return true;
		}
	}
}
