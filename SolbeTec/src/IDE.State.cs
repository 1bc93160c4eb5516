using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using MQTTnet;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;

namespace SolbeTec
{
	/// <summary>
	/// The IDE's run state its other pieces share: restart/update flags, the frame timer, the
	/// menu command handlers, shutdown blocking, debug-server macros, analytics and the MQTT
	/// device list.
	/// </summary>
	public static partial class IDE
	{
		#region Restart and update state

		private static bool m_isRestarting = false;
		private static bool m_isUpdating = false;
		private static bool m_didRestart = false;
		private static bool m_didRelaunch = false;
		private static string m_updateFilename = null;
		private static string m_installerFilename = null;
		private static string m_installerCmdLine = null;
		/// <summary>
		/// Child processes (the updater) that the shutdown leaves running.
		/// </summary>
		private static List<int> m_processesToIgnore = new List<int>();

		/// <summary>
		/// A project path given on the command line to be converted once the IDE is up.
		/// </summary>
		public static string ProjectToBeConverted { get; set; }

		#endregion

		#region Frame and start-up state

		private static Stopwatch frameTimer = new Stopwatch();
		private static bool sm_needToSetIconCacheUpdateListener = true;
		private static int ms_fileWatcherTickRate = 1000;
		private const int minWindowSizeX = 1024;
		private const int minWindowSizeY = 768;

		/// <summary>
		/// The skin last acted on by the skin-change listener.
		/// </summary>
		private static string NextSkin = null;

		/// <summary>
		/// Features on by default, as given in the configuration; filled on first query.
		/// </summary>
		private static Dictionary<string, string> DefaultFeaturesEnabled = null;

		private static PermissionChecker.eFolderCheckError ms_FolderError = PermissionChecker.eFolderCheckError.NoError;
		private static bool FolderPermissionsFatal = false;
		private static bool FolderPermissionsWarning = false;

		public static WeakEventStruct<EmptyCallback> OnDebuggingChanged = new WeakEventStruct<EmptyCallback>();

		/// <summary>
		/// Debug-server toggles: preference key to [macro name, off URL, on URL, Steam off URL,
		/// Steam on URL]. None are known without the signed configuration.
		/// </summary>
		private static Dictionary<string, List<string>> DebugServerPrefs = new Dictionary<string, List<string>>();

		/// <summary>
		/// Each frame: hands the file system's and source control's finished requests to their callbacks (on this, the
		/// main thread) and the project's file changes to its resources; once a UTC day: moves CurrentDay on.
		/// </summary>
		private static void Tick()
		{
			SolbeTec.FileAPI.FileSystem.Tick(false);
			SolbeTec.Core.Utils.SourceControl.SourceControl.Tick();
			SolbeTec.Resources.ProjectInfo.Current?.Watcher.Tick();
			DateTime now = DateTime.UtcNow;
			if (now.Date != CurrentDay.Date)
				CurrentDay = now;
		}

		/// <summary>
		/// The debug-server preferences have been applied; the macros they set are in place.
		/// </summary>
		private static void SetT99Stuff()
		{
			foreach (var entry in DebugServerPrefs)
				SetDebugPreferences(entry.Key, PreferencesManager.Get<bool>(entry.Key, false));
		}

		#endregion

		#region Shutdown blocking

		private static string ms_shutdownBlockReason = null;

		/// <summary>
		/// Asks the system not to end the session while the IDE runs; the reason is what it shows.
		/// </summary>
		private static void BlockShutdown(string _reason)
		{
			ms_shutdownBlockReason = _reason;
			global::Core.CoreOS.System.SystemRestart.ShutdownReasonCreate?.Invoke(_reason);
		}

		private static void UnblockShutdown()
		{
			if (ms_shutdownBlockReason == null)
				return;
			ms_shutdownBlockReason = null;
			global::Core.CoreOS.System.SystemRestart.ShutdownReasonDestroy?.Invoke();
		}

		#endregion

		#region Menu commands

		private static void ata() => Shutdown();
		private static void atb() => SaveProjectIncremental();
		private static void atc() => Command.execute("menu_save_project_as");
		private static void atd() => Command.execute("menu_export_yyz_project");

		#endregion

		#region Analytics

		public static void Analytics_Send(string _event, params string[] _paramsKeyValue)
		{
			Analytics?.Send(_event, _paramsKeyValue);
		}

		#endregion

		#region MQTT devices

		/// <summary>
		/// A device that said hello on the MQTT server: its topic, id, name, platform and what it
		/// can do; the build runs on the devices flagged to run.
		/// </summary>
		public class MqttClientDevice
		{
			[Flags]
			public enum Capabilities
			{
				None = 0,
				TormeviaDebugger = 1 << 0,
				Logging = 1 << 1,
			}

			public string Topic { get; private set; }
			public string ID { get; private set; }
			public string Name { get; private set; }
			public string Platform { get; private set; }
			public string[] CapabilityNames { get; private set; }
			public Capabilities CapabilitiesCaps { get; private set; }
			public bool RunFlag { get; set; } = true;
			public bool OutputFlag { get; set; } = true;
			public bool LoggingEnabled { get; private set; }

			public MqttClientDevice(string _topic, string _id, string _name, string _platform, string[] _capabilities)
			{
				Topic = _topic;
				ID = _id;
				Name = _name;
				Platform = _platform;
				CapabilityNames = _capabilities ?? new string[0];
			}

			/// <summary>
			/// Reads the capability names the device sent into CapabilitiesCaps.
			/// </summary>
			public void Initialise()
			{
				Capabilities caps = Capabilities.None;
				foreach (string name in CapabilityNames)
				{
					if (Enum.TryParse(name, true, out Capabilities c))
						caps |= c;
				}
				CapabilitiesCaps = caps;
			}

			public void EnableLogging(bool _enable)
			{
				LoggingEnabled = _enable;
			}
		}

		public static List<MqttClientDevice> MqttDevices = new List<MqttClientDevice>();
		public static Stack<KeyValuePair<string, MqttClientDevice>> MqttStarts = new Stack<KeyValuePair<string, MqttClientDevice>>();
		private static ConcurrentDictionary<string, Action<MqttApplicationMessageReceivedEventArgs>> MqttSubscriptions = new ConcurrentDictionary<string, Action<MqttApplicationMessageReceivedEventArgs>>();
		public static string MqttConnectString = null;
		private static string MqttQRPNGfilename = null;

		/// <summary>
		/// Publishes an event with its key/value pairs to every known device, when the MQTT client is up.
		/// </summary>
		public static void MqttSend(string _event, params string[] _paramsKeyValue)
		{
			if (MqttClient == null || !MqttClient.IsConnected)
				return;

			StringBuilder json = new StringBuilder();
			json.Append("{ \"event\" : \"").Append(_event).Append('"');
			for (int i = 0; i + 1 < _paramsKeyValue.Length; i += 2)
				json.Append(", \"").Append(_paramsKeyValue[i]).Append("\" : \"").Append(_paramsKeyValue[i + 1]).Append('"');
			json.Append(" }");

			foreach (var device in MqttDevices.ToList())
			{
				MqttApplicationMessage message = new MqttApplicationMessageBuilder()
					.WithTopic($"{device.Topic}/{device.ID}/{_event}")
					.WithPayload(json.ToString())
					.Build();
				MqttClient.PublishAsync(message, CancellationToken.None);
			}
		}

		#endregion

		//---------------------------------------------------------------------------
		/// <summary>Restarts the IDE so a developer override (e.g. a runtime path) takes effect.</summary>
		public static void Debugging_RestartIDE()
		{
			Command.execute("request_restart_ide", "developer_override_change", null, null);
		}

		/// <summary>Tells the user something failed, in the IDE's error message.</summary>
		private static void NotifyError(string _message)
		{
			MessageIO.ShowError(_message);
		}
	}
}
