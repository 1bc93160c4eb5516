using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.MiscPlugins.MarketplacePackage;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The package module's local export and import, as the program makes them, between two projects.</summary>
	[Collection("CoreOS SDL")]
	public class PackageTests
	{
		/// <summary>The save dialog as the user answers it: the path the test picked.</summary>
		public sealed class PickedFile : ISaveFileDialog
		{
			public static string Path;
			public string InitialDirectory { get; set; }
			public string FileName { get; set; }
			public System.Collections.Generic.List<Tuple<string, string>> Filters { get; set; } = new System.Collections.Generic.List<Tuple<string, string>>();
			public string MessageString { get; set; }
			public Func<string> FindInitialDirectoryStrategy { get; set; }
			public void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror) => _oncomplete(Path, null);
		}

		/// <summary>Each resource's name clicked in the source tree, then the add button.</summary>
		private static void SelectAndAdd(IdeBundles _ide, GUIBase _panel, params string[] _names)
		{
			var tree = _panel.FindGadget<SolbeTec.GUI.Gadgets.ResourceSelectorTreeView>("source_treeview");
			foreach (string name in _names)
			{
				_ide.Click(tree.FindNode(_n => (_n.Tag as ResourceBase)?.name == name).FindGadget<Label>(tree.LabelLayoutId.Name));
				_ide.Click(_panel.FindGadget<Button>("button_add"));
			}
		}

		// A local package of a script and a font, each picked by a click on its name in the source tree
		// (its icon sized by the skin's resource_selector_icon), is written where the user saves it;
		// importing it into another project adds both there.
		[Fact]
		public void ALocalPackageOfTwoResourcesImportsIntoAnotherProject()
		{
			using var ide = new IdeBundles();
			string dir = Directory.CreateTempSubdirectory("solbetec-package-").FullName;
			PickedFile.Path = Path.Combine(dir, "tools.yymps");
			var dialog = NativeFileAPI.SaveFileDialog;
			string temp = SolbeTec.Core.Utils.MacroExpansion.Expand("${temp_directory}");
			NativeFileAPI.SaveFileDialog = new PickedFile();
			try
			{
				// where the IDE keeps its temporary files
				SolbeTec.Core.Utils.MacroExpansion.Add("temp_directory", dir);
				PreferencesManager.InitialiseUser(dir, "someone@example.invalid");
				PreferencesManager.Register(typeof(SolbeTec.User.Packaging.CertificatePreferences));
				// the project tool as the IDE's start readies it (its preferences, the resource types
				// list it hands the tool), set to the runtime stand-in's
				ProjectTool.Initialize();
				ProjectTool.EnsureResourceTypesListFileCreated();
				PreferencesManager.Set(ProjectToolPrefs.LocationOverrideName, Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "runtime", "runtime-1.0.0.0", "bin", "ProjectTool")));
				MarketplacePackageModule.PluginInitialised();
				var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
				using (var project = new IdeProject(_otherScript: "player_jump(4);\n", _font: true))
				{
					var module = MarketplaceTests.Module<MarketplacePackageModule>();
					ProjectJobsTests.LoadSkinStyles();
					module.CreateLocalPackage();
					object exporter = typeof(MarketplacePackageModule).GetField("ms_packageExporter", flags).GetValue(null);
					var panel = ((TabItem)exporter.GetType().GetField("m_activeTab", flags).GetValue(exporter)).TabPanel;
					panel.FindGadget<TextBox>("package_id_textbox").Text = "tools";
					panel.FindGadget<TextBox>("display_name_textbox").Text = "Tools";
					panel.FindGadget<TextBox>("publisher_name_textbox").Text = "Author";
					SelectAndAdd(ide, panel, "scr_other", "fnt_main");
					panel.FindGadget<Button>("button_ok").OnButtonClick.Throw();
					MarketplaceTests.Pump(ide, () => File.Exists(PickedFile.Path) && ide.Details.OnTopWindowList.Concat(ide.Details.WindowList).Any(_w => _w.FindGadget<Button>("open_button") != null));
				}

				using (var other = new IdeProject(_scriptCode: "x = 1;\n"))
				{
					var module = MarketplaceTests.Module<MarketplacePackageModule>();
					Assert.Null(other.Project.FindResourceByName("scr_other", typeof(GMScript)));
					Assert.Null(other.Project.FindResourceByName("fnt_main", typeof(GMFont)));
					module.ImportLocalPackageFile(PickedFile.Path);
					GUIBase selector = null;
					MarketplaceTests.Pump(ide, () => (selector = ide.Details.OnTopWindowList.Concat(ide.Details.WindowList).FirstOrDefault(_w => _w.FindGadget<Button>("ok_button") != null)) != null);
					selector.FindGadget<Button>("button_add_all").OnButtonClick.Throw();
					selector.FindGadget<Button>("ok_button").OnButtonClick.Throw();
					MarketplaceTests.Pump(ide, () => other.Project.FindResourceByName("scr_other", typeof(GMScript)) != null);

					Assert.Equal("player_jump(4);\n", File.ReadAllText(Path.Combine(other.Dir, "scripts", "scr_other", "scr_other.gml")));
					Assert.NotNull(other.Project.FindResourceByName("fnt_main", typeof(GMFont)));
				}

				// into a project with a script and a font of the same names (both picked by clicks), the conflict dialog's "replace" (its default)
				// puts the package's script in its place; the font's "keep", clicked in its row (pconflict_item_grid), keeps the project's
				using (var other = new IdeProject(_otherScript: "x = 2;\n", _font: true))
				{
					var old = other.Project.FindResourceByName("scr_other", typeof(GMScript));
					var font = other.Project.FindResourceByName("fnt_main", typeof(GMFont));
					MarketplaceTests.Module<MarketplacePackageModule>().ImportLocalPackageFile(PickedFile.Path);
					GUIBase selector = null, conflict = null;
					MarketplaceTests.Pump(ide, () => (selector = ide.Details.OnTopWindowList.Concat(ide.Details.WindowList).FirstOrDefault(_w => _w.FindGadget<Button>("ok_button") != null)) != null);
					SelectAndAdd(ide, selector, "scr_other", "fnt_main");
					ide.Click(selector.FindGadget<Button>("ok_button"));
					MarketplaceTests.Pump(ide, () => (conflict = ide.Details.OnTopWindowList.Concat(ide.Details.WindowList).FirstOrDefault(_w => _w.FindGadget<Button>("button_import") != null)) != null);
					// each row's name and its two choices (replace, keep) lie in the dialog; the font's "keep" is clicked
					var rows = conflict.FindGadget<StackPanel>("res_stack").StackedGadgets.Select(_r => ((Grid)_r).GridCells.SelectMany(_c => _c.ChildGadgets).ToList()).ToList();
					Assert.Equal(2, rows.Count);
					Assert.All(rows, _r => Assert.Equal(new[] { typeof(CheckBox), typeof(CheckBox), typeof(Label) }, _r.Select(_g => _g.GetType())));
					Assert.All(rows.SelectMany(_r => _r), _g => Assert.True(conflict.AbsoluteContentRect.Contains(_g.AbsoluteContentRect)));
					ide.Click(rows.Single(_r => ((Label)_r[2]).Caption == "fnt_main")[1]);
					ide.Click(conflict.FindGadget<Button>("button_import"));
					MarketplaceTests.Pump(ide, () => other.Project.FindResourceByName("scr_other", typeof(GMScript)) is { } _s && _s != old);

					Assert.Equal("player_jump(4);\n", File.ReadAllText(Path.Combine(other.Dir, "scripts", "scr_other", "scr_other.gml")));
					Assert.Same(font, other.Project.FindResourceByName("fnt_main", typeof(GMFont)));
				}
			}
			finally
			{
				NativeFileAPI.SaveFileDialog = dialog;
				ProjectTool.EnsureResourceTypesListFileDeleted();
				// the start's preference hooks go with this test (the next preferences load would run them)
				PreferencesManager.OnLoaded.Remove((PreferencesManager.PreferenceLoadedEvent)Delegate.CreateDelegate(typeof(PreferencesManager.PreferenceLoadedEvent), typeof(ProjectToolPrefs).GetMethod("UpdateProjectToolPath", BindingFlags.NonPublic | BindingFlags.Static)));
				PreferencesManager.OnChange.Remove((PreferencesManager.PreferenceChangeEvent)Delegate.CreateDelegate(typeof(PreferencesManager.PreferenceChangeEvent), typeof(ProjectToolPrefs).GetMethod("OnPreferencesUpdated", BindingFlags.NonPublic | BindingFlags.Static)));
				SolbeTec.Core.Utils.MacroExpansion.Add("temp_directory", temp);
				Directory.Delete(dir, true);
			}
		}
	}
}
