using System;
using System.IO;
using System.Linq;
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
	}
}
