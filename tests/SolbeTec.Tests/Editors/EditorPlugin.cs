using System;
using System.IO;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// An editor plugin as the program loads it: its bundle, written by the build into the IDE's
	/// Plugins folder, listed in plugins.json beside the loader list (the hotkey bundle) in the
	/// working folder, and loaded by PluginManager; its layouts and styles from the skin's per-part files.
	/// </summary>
	internal sealed class EditorPlugin : IDisposable
	{
		private readonly string m_dir;

		internal static string RepoRoot
		{
			get
			{
				var dir = new DirectoryInfo(AppContext.BaseDirectory);
				while (!File.Exists(Path.Combine(dir.FullName, "SolbeTec.sln"))) dir = dir.Parent;
				return dir.FullName;
			}
		}

		/// <summary>The IDE's output folder in the tests' own configuration (bin/&lt;config&gt;/net10.0).</summary>
		private static string IdeOutput
		{
			get
			{
				var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
				return Path.Combine(RepoRoot, "008_SolbeTec", "bin", tfm.Parent.Name, tfm.Name);
			}
		}

		/// <summary>
		/// Loads _bundle behind what the IDE's Initialise has set up by then: the system folder and
		/// preferences (the ones the editors read), and the code editor whose views the text boxes are.
		/// </summary>
		internal EditorPlugin(string _bundle, GuiDesk _desk)
		{
			// the skin's frame and tool widget layouts, where the skin does not give them
			if (LayoutManager.RetrieveLayoutID("BasicWindowFrame") == null)
				_desk.RegisterLayouts("<Layout layout_name='BasicWindowFrame'><Cell row='0' column='0'><TitleBar layout_id='window_title_bar'/></Cell>"
					+ "<Cell row='1' column='0'><ScrollPanel layout_id='window_client_panel'/></Cell></Layout>");
			if (LayoutManager.RetrieveLayoutID("ToolbarWidgetLayout") == null)
				_desk.RegisterLayouts("<Layout layout_name='ToolbarWidgetLayout'><ChildGadgets><Image layout_id='grab_handle'/><StackPanel layout_id='button_stack'/></ChildGadgets></Layout>");
			string dir = m_dir = SolbeTec.Tests.IDE.IdeSetUp.Start("solbetec-editor-");
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.GMLPreferences));
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.GUI.Gadgets.SplineEd.SplineEditorPreferences));
			SolbeTec.TextEditor.TextEditorManager.Initialise();
			foreach (string bundle in new[] { "Hotkeys", _bundle })
			{
				string from = Path.Combine(IdeOutput, "Plugins", bundle);
				Directory.CreateDirectory(Path.Combine(dir, "Plugins", bundle));
				foreach (string file in Directory.GetFiles(from))
					File.Copy(file, Path.Combine(dir, "Plugins", bundle, Path.GetFileName(file)));
			}
			File.WriteAllText(Path.Combine(dir, "plugin-loaders.json"), "[{\"Name\":\"SolbeTecHotkeys\",\"Author\":\"SolbeTec\",\"Version\":\"1.0.0\"}]");
			File.WriteAllText(Path.Combine(dir, "plugins.json"), "[{\"Name\":\"" + _bundle + "\",\"Author\":\"SolbeTec\",\"Version\":\"1.0.0\"}]");

			string cwd = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(dir);
			try
			{
				Assert.True(PluginManager.Initialise());
				Assert.True(PluginManager.LoadPlugins(out string error), error);
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
			LayoutManager.RegisterLayoutFile(Path.Combine(RepoRoot, "008_SolbeTec", "Plugins", "Skin", "Dark", "Layouts", _bundle + ".xml"));
			string styles = Path.Combine(RepoRoot, "008_SolbeTec", "Plugins", "Skin", "Dark", "Styles", _bundle + ".json");
			if (File.Exists(styles))
				SolbeTec.GUI.Styles.StyleManager.Load(styles).wait();
		}

		public void Dispose()
		{
			SolbeTec.TextEditor.TextEditorManager.Quit();
			SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.ClearListeners();
			try { Directory.Delete(m_dir, true); } catch (IOException) { }
		}
	}
}
