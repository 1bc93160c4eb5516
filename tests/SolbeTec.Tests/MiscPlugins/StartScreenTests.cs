using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins;
using SolbeTec.Tests.CorePluginsTests;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>
	/// The IDE's core modules as the program starts them: every listed bundle loaded by the plugin
	/// manager, then "ide_loaded" (the start screen, the program-flow dialogs, help, the plugin list...).
	/// </summary>
	[Collection("CoreOS SDL")]
	public class StartScreenTests
	{
		/// <summary>_test after the plugins load and "ide_loaded" has run; the modules it made go again after.</summary>
		internal static void IdeLoaded(Action _test)
		{
			PluginManagerLoadTests.FromFolder(PluginManagerLoadTests.IdeOutput, () =>
			{
				// the file dialogs Program.Main registers for Linux
				global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog ??= new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
				global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog ??= new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
				// the code editor core behind every text box, which Initialise starts before the splash
				SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.GMLPreferences));
				SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.CodeEditorSettings));
				SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.DialogCodeEditorPrefs));
				SolbeTec.TextEditor.TextEditorManager.Initialise();
				Assert.True(PluginManager.LoadPlugins(out string error), error);
				var before = PluginManager.ResourceEditorManager.ActiveModules.Keys.ToList();
				// the installed runtime the signed-in account's runtime step makes active (the linter reads its language spec)
				var runtime = SolbeTec.Runtime.RuntimeEntry.Active;
				SolbeTec.Tests.RuntimeStandIn.StandInRuntimeTests.ActivateStandIn();
				global::A.RuntimeTargets.Initialize();
				try
				{
					// the IDE's own "ide_loaded" scan, added in Initialise before any plugin's
					SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
					Command.execute("ide_loaded");
					_test();
				}
				finally
				{
					foreach (var module in PluginManager.ResourceEditorManager.ActiveModules.Keys.Except(before).ToList())
						PluginManager.ResourceEditorManager.DeactivateModule(module.GetType(), module);
					SolbeTec.Runtime.RuntimeEntry.Active = runtime;
					SolbeTec.TextEditor.TextEditorManager.Quit();
					SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.ClearListeners();
				}
			});
		}

		[Fact]
		public void TheStartScreenOpensWhenTheIdeHasLoaded()
		{
			IdeLoaded(() =>
			{
				Assert.Contains(PluginManager.ResourceEditorManager.ActiveModules.Keys, module => module.GetType().Name == "StartScreenModule");
			});
		}

		// the help command starts the program's help server on 127.0.0.1 over the installed manual and opens its page
		[Fact]
		public void TheHelpCommandOpensTheHelpPageThroughTheLocalHelpServer()
		{
			IdeLoaded(() =>
			{
				// the user's choice: the installed English manual, served on a free port
				var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				probe.Start();
				int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				PreferencesManager.Set("machine.General Settings.Help.Manual_Language", "English");
				PreferencesManager.Set("machine.General Settings.Help.WebServerPort", port);
				object help = PluginManager.ResourceEditorManager.ActiveModules.Keys.Single(module => module.GetType().Name == "HelpModule");
				// the manual, installed where the module looks for it
				string manual = (string)help.GetType().GetMethod("GetManualZipFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(help, new object[] { null });
				Directory.CreateDirectory(Path.GetDirectoryName(manual));
				using (ZipArchive zip = ZipFile.Open(manual, ZipArchiveMode.Create))
					foreach ((string name, string text) in new[] { ("index.htm", "<html>manual</html>"), ("helpdocs_keywords.json", "{}"), ("helpdocs_tags.json", "{}") })
						using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
							writer.Write(text);
				PreferencesManager.Set("machine.General Settings.Help.OnlineManual", false);
				FieldInfo server = help.GetType().GetField("m_webServer", BindingFlags.NonPublic | BindingFlags.Static);
				try
				{
					Command.execute("show_ide_help", "");

					using var http = new HttpClient();
					Assert.Equal("<html>manual</html>", http.GetStringAsync($"http://127.0.0.1:{port}/index.htm").Result);
				}
				finally
				{
					((SolbeTec.Core.Utils.yyWebServer)server.GetValue(null))?.DoShutdown();
					server.SetValue(null, null);
				}
			});
		}
	}
}
