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
	/// <summary>The package module's local export, as the program makes it.</summary>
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

		private static void SelectAndAdd(GUIBase _panel, params ResourceBase[] _resources)
		{
			var tree = _panel.FindGadget<SolbeTec.GUI.Gadgets.ResourceSelectorTreeView>("source_treeview");
			TreeView.VisitNodes(tree.RootNode, _n => { if (_resources.Contains(_n.Tag)) tree.SelectedNodes.Add(_n); });
			_panel.FindGadget<Button>("button_add").OnButtonClick.Throw();
		}

		// A local package of two scripts is written where the user saves it, and the exporter
		// says so.
		[Fact]
		public void ALocalPackageOfTwoScriptsIsWritten()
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
				MarketplacePackageModule.PluginInitialised();
				var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
				using (var project = new IdeProject(_otherScript: "player_jump(4);\n"))
				{
					var module = MarketplaceTests.Module<MarketplacePackageModule>();
					module.CreateLocalPackage();
					object exporter = typeof(MarketplacePackageModule).GetField("ms_packageExporter", flags).GetValue(null);
					var panel = ((TabItem)exporter.GetType().GetField("m_activeTab", flags).GetValue(exporter)).TabPanel;
					panel.FindGadget<TextBox>("package_id_textbox").Text = "tools";
					panel.FindGadget<TextBox>("display_name_textbox").Text = "Tools";
					panel.FindGadget<TextBox>("publisher_name_textbox").Text = "Author";
					SelectAndAdd(panel, project.Project.FindResourceByName("scr_player_move", typeof(GMScript)), project.Project.FindResourceByName("scr_other", typeof(GMScript)));
					panel.FindGadget<Button>("button_ok").OnButtonClick.Throw();
					MarketplaceTests.Pump(ide, () => File.Exists(PickedFile.Path) && ide.Details.OnTopWindowList.Concat(ide.Details.WindowList).Any(_w => _w.FindGadget<Button>("open_button") != null));
					using var zip = System.IO.Compression.ZipFile.OpenRead(PickedFile.Path);
					Assert.Contains(zip.Entries, _e => _e.FullName.EndsWith("scr_other.gml"));
					Assert.Contains(zip.Entries, _e => _e.FullName.EndsWith("scr_player_move.gml"));
				}
			}
			finally
			{
				NativeFileAPI.SaveFileDialog = dialog;
				SolbeTec.Core.Utils.MacroExpansion.Add("temp_directory", temp);
				Directory.Delete(dir, true);
			}
		}
	}
}
