using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.CorePluginsTests;
using SolbeTec.User;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The target platforms' devices and game options, with MiscPlugins loaded and a project open.</summary>
	[Collection("CoreOS SDL")]
	public class TargetDevicesTests
	{
		// Edit Devices on the Windows target opens the platform's device editor; a device added there is
		// saved as the editor closes and loaded back as the start loads the saved devices.
		[Fact]
		public void ADeviceAddedInTheDeviceEditorIsSavedAndLoadedBack()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "MiscDevices.xml");
				LayoutManager.RegisterLayoutFile(layouts);
				MacroExpansion.Add("user_directory", misc.Dir);
				// a signed-in user's salt encrypts the device's password
				SolbeTec.IDE.UserManager.A(new User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null));
				try
				{
					// the target bar's Edit Devices (TargetSelectButton.TargetSelect_EditDevices)
					DeviceEditor.EditDevices("Windows");
					misc.Pump(() => misc.Find<Button>("add") != null);
					misc.Click(misc.Find<Button>("add"));
					misc.Find<TextBox>("displayname").Text = "Test PC";
					misc.Find<TextBox>("hostname").Text = "127.0.0.1";
					misc.Find<TextBox>("username").Text = "tester";
					misc.Find<TextBox>("displayname").GetParentWindow().Close();
					misc.Pump(() => misc.Find<Button>("add") == null);
					Assert.True(File.ReadAllText(Path.Combine(misc.Dir, "devices.json")).Contains("Test PC"), File.ReadAllText(Path.Combine(misc.Dir, "devices.json")));

					// the saved devices read back into the Windows device manager
					DeviceManager.GetPlatformDeviceManager("Windows").Load(new System.Collections.Generic.Dictionary<string, object>());
					DeviceManager.Initialise();
					var saved = DeviceManager.GetPlatformDeviceManager("Windows").Save();
					Assert.Contains("Test PC", saved.Keys);
				}
				finally
				{
					SolbeTec.IDE.UserManager.A((User.User)null);
					LayoutManager.UnregisterLayoutFile(layouts);
				}
			});
		}

		// The HTML5 platform's game options open on their page (the IDE's adapter gives their rows).
		[Fact]
		public void TheHtml5GameOptionsOpen()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				var options = new GMHtml5Options { name = "HTML5", project = misc.Project.Project };
				misc.Project.Project.Options.Add(options);
				misc.Desk.Manager.OpenLocalisedWorkspaceTab("Game_Options");
				Command.execute("open_options_editor", (System.Collections.Generic.IReadOnlyList<ResourceBase>)new ResourceBase[] { options });
				var labels = new System.Collections.Generic.List<GUIBase>();
				misc.Pump(() => { labels.Clear(); misc.Find<GUIBase>("settings_content_grid")?.FindGadgets(typeof(Label), labels, true, true); return labels.Any(_l => ((Label)_l).LocalisationCaption == "ggs_html5_browser_title"); });
				misc.Click(misc.Find<Button>("pref_ok_button"));
			});
		}
	}
}
