using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins;

namespace SolbeTec
{
	/// <summary>
	/// The start-up messages shown while the splash phase runs; each line also goes to the log.
	/// </summary>
	public class SplashScreenDialog
	{
		private readonly List<string> m_lines = new List<string>();

		public IReadOnlyList<string> Lines => m_lines;

		public void AddText(string _text, params object[] _args)
		{
			string text = (_args != null && _args.Length > 0) ? string.Format(_text ?? "", _args) : (_text ?? "");
			m_lines.Add(text);
			Log.WriteLine(eLog.Developer, "Splash: {0}", text);
		}
	}

	/// <summary>
	/// The splash phase: after Initialise, on the first laid-out frame, the plugins are loaded,
	/// "ide_loaded" runs, and the project given at launch (if any) is opened. SplashScreenDialog
	/// is set only while the phase runs.
	/// </summary>
	public static class SplashScreen
	{
		private static string ms_launchProject = null;

		public static SplashScreenDialog SplashScreenDialog { get; private set; } = null;

		/// <summary>
		/// Thrown once the project given at launch has been opened.
		/// </summary>
		public static WeakEventStruct<Action> LaunchProjectOpened = new WeakEventStruct<Action>();

		public static void SetLaunchProject(string _path)
		{
			ms_launchProject = _path;
		}

		public static void Create(WindowManager _windowManager, string _launchProject)
		{
			ms_launchProject = _launchProject;
			SplashScreenDialog = new SplashScreenDialog();
			_windowManager.ScheduleSingleCallOnPostLayout(Run);
		}

		private static void Run()
		{
			Command.execute("splash_screen_begin");

			SplashScreenDialog?.AddText("Loading plugins");
			if (!PluginManager.LoadPlugins(out string errorMessage))
			{
				SplashScreenDialog?.AddText(errorMessage ?? "Plugin loading failed");
				IDE.FatalErrorWarning(errorMessage ?? "Plugin loading failed");
			}
			// the devices saved for the platforms whose device managers the plugins registered
			SolbeTec.User.DeviceManager.Initialise();
			// the drag-and-drop nodes' argument gadgets (built on the skin's layouts) and the action libraries shipped beside the program
			DnD.DnDManager.Load();
			DnD.DnDManager.LoadLibraries(MacroExpansion.Expand("${exe_path}/DnD"));

			SplashScreenDialog = null;
			Command.execute("ide_loaded");
			WindowManager.OnIDELoaded.Throw();

			if (!string.IsNullOrEmpty(ms_launchProject))
			{
				string path = ms_launchProject;
				ms_launchProject = null;
				IDE.OnProjectLoaded.DoOnce(() =>
				{
					if (LaunchProjectOpened.HasListeners)
						LaunchProjectOpened.Throw();
				});
				IDE.OpenProject(path);
			}
		}
	}
}
