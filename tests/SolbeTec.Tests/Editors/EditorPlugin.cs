using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Tests.CorePluginsTests;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The editor plugins as the program loads them: the plugin manager's start over the lists and
	/// bundles the build wrote into the IDE's output folder, behind what the IDE's Initialise
	/// has set up by then (the preferences the editors read, the code editor whose views the text
	/// boxes are); then the "ide_loaded" resource scan, and the skin's layout files where no skin
	/// bundle gave them.
	/// </summary>
	internal static class EditorPlugin
	{
		internal static void Run(Action _test) => Run(_test, ("PathEditor", "PathEditor"), ("TileSetEditor", "TileSetEditor"), ("SoundEditor", "SoundEditor"));

		/// <summary>As Run, with these bundles (their output folder and name) beside the hotkeys.</summary>
		internal static void Run(Action _test, params (string folder, string name)[] _bundles) => Run(null, _test, _bundles);

		/// <summary>As Run, with _setUp run after the start's set-up, before the plugins load.</summary>
		internal static void Run(Action _setUp, Action _test, params (string folder, string name)[] _bundles)
		{
			// the output folder's loader list and the editors' bundles (the other listed plugins are
			// loaded by the plugin load tests)
			string dir = Path.Combine(Path.GetTempPath(), "solbetec-editors-" + Guid.NewGuid().ToString("N"));
			foreach (string bundle in _bundles.Select(_b => _b.folder).Append("Hotkeys"))
			{
				string from = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", bundle);
				foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
				{
					string to = Path.Combine(dir, "Plugins", bundle, Path.GetRelativePath(from, file));
					Directory.CreateDirectory(Path.GetDirectoryName(to));
					File.Copy(file, to);
				}
			}
			File.Copy(Path.Combine(PluginManagerLoadTests.IdeOutput, "plugin-loaders.json"), Path.Combine(dir, "plugin-loaders.json"));
			File.WriteAllText(Path.Combine(dir, "plugins.json"), "[" + string.Join(",", _bundles.Select(_b => $"{{\"Name\":\"{_b.name}\",\"Author\":\"SolbeTec\",\"Version\":\"1.0.0\"}}")) + "]");

			try
			{
				PluginManagerLoadTests.FromFolder(dir, () =>
				{
					_setUp?.Invoke();
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.GMLPreferences));
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.CodeEditorSettings));
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.Preferences.DialogCodeEditorPrefs));
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.GUI.Gadgets.SplineEd.SplineEditorPreferences));
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.Resources.ResourceSettings));
					SolbeTec.TextEditor.TextEditorManager.Initialise();
					typeof(SolbeTec.IDE).GetProperty(nameof(SolbeTec.IDE.ScriptLangSelect)).SetValue(null, new SolbeTec.ScriptLangSelectDialog());
					var layouts = new List<string>();
					try
					{
						Assert.True(PluginManager.LoadPlugins(out string error), error);
						SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
						// the skin's files (its frames, the tool widget, the editors' windows), as its bundle gives them
						foreach ((string part, string layout) in new[] { ("ide", "BasicWindowFrame"), ("PathEditor", "PathEditor"), ("TileSetEditor", "TileSetEditor"), ("SoundEditor", "SoundEditor"), ("AIAssistant", "AIAsst_Header"), ("TimelineEditor", "TimeLineEditorLayout"), ("AnimCurveEditor", "AnimCurveEditor_Compact"), ("MiscDebug", "InspectorWindow") })
						{
							if (LayoutManager.RetrieveLayoutID(layout) != null)
								continue;
							layouts.Add(Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", part + ".xml"));
							LayoutManager.RegisterLayoutFile(layouts[^1]);
						}
						// and the styles of the parts that have their own file, and the IDE's (the canvases' tool widget)
						foreach ((string part, string style) in new[] { ("SoundEditor", "soundmixer_minimum_widths"), ("SequenceEditor", "sequence_translation_path"), ("Markdown", "markdown_panel_line"), ("ide", "toolbar_widget") })
							if (SolbeTec.GUI.Styles.StyleManager.GetStyleDictionary(style) == null)
								SolbeTec.GUI.Styles.StyleManager.Load(Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", part + ".json")).wait();
						_test();
					}
					finally
					{
						layouts.ForEach(LayoutManager.UnregisterLayoutFile);
						SolbeTec.TextEditor.TextEditorManager.Quit();
						SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.ClearListeners();
					}
				});
			}
			finally
			{
				try { Directory.Delete(dir, true); } catch (IOException) { }
			}
		}
	}
}
