using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.KeyboardShortcuts;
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
		// Edit Devices on the Windows target opens the platform's device editor; a device added and typed there is
		// saved as the editor's window closes by its close button, and loaded back as the start loads the saved devices.
		[Fact]
		public void ADeviceAddedInTheDeviceEditorIsSavedAsItsWindowClosesAndLoadedBack()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string layouts = Devices(misc);
				try
				{
					// the target bar's Edit Devices on the Windows target (TargetSelectButton.TargetSelect_EditDevices), which
					// the bar on this Linux machine does not reach: the Windows module is unused here and its Edit Devices is off
					DeviceEditor.EditDevices("Windows");
					TypeDevice(misc, "Test PC");
					Window window = misc.Find<Button>("add").GetParentWindow();
					misc.Click(window.FindGadget<Button>("window_close_button"));
					misc.Pump(() => window.Destroyed);
					Assert.True(File.ReadAllText(Path.Combine(misc.Dir, "devices.json")).Contains("Test PC"), File.ReadAllText(Path.Combine(misc.Dir, "devices.json")));

					// the saved devices read back into the Windows device manager
					DeviceManager.GetPlatformDeviceManager("Windows").Load(new System.Collections.Generic.Dictionary<string, object>());
					DeviceManager.Initialise();
					var saved = DeviceManager.GetPlatformDeviceManager("Windows").Save();
					Assert.Contains("Test PC", saved.Keys);
				}
				finally
				{
					LayoutManager.UnregisterLayoutFile(layouts);
				}
			});
		}

		// Two devices given the same name in the Windows device editor: closing the window still saves the devices (the
		// editor keys them by display name; before, the second Add threw after the stored devices were cleared).
		[Fact]
		public void TwoWindowsDevicesWithOneNameAreSavedAsTheEditorCloses()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string layouts = Devices(misc);
				try
				{
					DeviceEditor.EditDevices("Windows");
					TypeDevice(misc, "Twin PC");
					StackPanel stack = misc.Find<StackPanel>("device_stack");
					int rows = stack.StackedGadgets.Count();
					misc.Click(misc.Find<Button>("add"));
					misc.Pump(() => stack.StackedGadgets.Count() == rows + 1 && stack.StackedGadgets.Last().FindGadget<TextBox>("displayname") is TextBox t && t.AbsoluteContentRect.w > 0);
					PreferencesWindowTests.Type(misc, stack.StackedGadgets.Last().FindGadget<TextBox>("displayname"), "Twin PC");
					Window window = misc.Find<Button>("add").GetParentWindow();
					misc.Click(window.FindGadget<Button>("window_close_button"));
					misc.Pump(() => window.Destroyed);
					string devices = Path.Combine(misc.Dir, "devices.json");
					Assert.True(File.Exists(devices) && File.ReadAllText(devices).Contains("Twin PC"));
					Assert.Single(DeviceManager.GetPlatformDeviceManager("Windows").UserDevices, _d => _d == "Twin PC");
				}
				finally
				{
					LayoutManager.UnregisterLayoutFile(layouts);
				}
			});
		}

		// The Linux target's devices, as a user edits them: a click on the target bar, then on Edit Devices in its popup,
		// then on the Linux page in the Edit Devices window (with a licence that lists the platform); a device added and
		// typed there is saved by its OK button, which closes the window.
		[Fact]
		public void ALinuxDeviceAddedInTheEditDevicesWindowIsSavedByItsOkButton()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				OnDevicesPage(misc, "Linux", "LinuxDeviceManager", () =>
				{
					TypeDevice(misc, "Build box");
					Window window = misc.Find<Button>("okay_button").GetParentWindow();
					misc.Click(misc.Find<Button>("okay_button"));
					misc.Pump(() => window.Destroyed);
					Assert.True(File.ReadAllText(Path.Combine(misc.Dir, "devices.json")).Contains("Build box"), File.ReadAllText(Path.Combine(misc.Dir, "devices.json")));
					Assert.Contains("Build box", DeviceManager.GetPlatformDeviceManager("Linux").UserDevices);
				});
			});
		}

		// The Macs the iOS and tvOS builds reach: one added on the Mac page of the Edit Devices window (opened from the
		// target bar), named and given a host, is saved by OK and read back as the builds read it (GetMacDetails).
		[Fact]
		public void AMacAddedInTheEditDevicesWindowIsSavedByItsOkButtonForTheBuilds()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				OnDevicesPage(misc, "Mac", "MacDeviceManager", () =>
				{
					TypeDevice(misc, "Build mac");
					Window window = misc.Find<Button>("okay_button").GetParentWindow();
					misc.Click(misc.Find<Button>("okay_button"));
					misc.Pump(() => window.Destroyed);
					Assert.Equal("127.0.0.1", MacDetails("Build mac")?["hostname"]);
				});
			});
		}

		// A Mac left without a name on the Mac page is not kept as OK saves the page (its editor drops a row with an empty
		// display name).
		[Fact]
		public void AMacWithNoNameIsNotKept()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				OnDevicesPage(misc, "Mac", "MacDeviceManager", () =>
				{
					TypeDevice(misc, "");
					Window window = misc.Find<Button>("okay_button").GetParentWindow();
					misc.Click(misc.Find<Button>("okay_button"));
					misc.Pump(() => window.Destroyed);
					Assert.Empty(DeviceManager.GetPlatformDeviceManager("Mac").UserDevices);
					Assert.Null(MacDetails(""));
					Assert.DoesNotContain("127.0.0.1", File.ReadAllText(Path.Combine(misc.Dir, "devices.json")));
				});
			});
		}

		// Two Macs saved by Apply, then the second renamed to the first's name: OK refuses the save and both stored Macs
		// stay (before, the stored list was cleared and only the rows before the duplicate were put back).
		[Fact]
		public void AMacRenamedToATakenNameKeepsTheStoredMacs()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				OnDevicesPage(misc, "Mac", "MacDeviceManager", () =>
				{
					TypeDevice(misc, "Mac one");
					StackPanel stack = misc.Find<StackPanel>("device_stack");
					misc.Click(misc.Find<Button>("add"));
					misc.Pump(() => stack.StackedGadgets.Count() == 2 && stack.StackedGadgets.Last().FindGadget<TextBox>("displayname") is TextBox t && t.AbsoluteContentRect.w > 0);
					PreferencesWindowTests.Type(misc, stack.StackedGadgets.Last().FindGadget<TextBox>("displayname"), "Mac two");
					misc.Click(misc.Find<Button>("apply_button"));
					misc.Pump(() => (stack = misc.Find<StackPanel>("device_stack")) != null && stack.StackedGadgets.Count() == 2 && stack.StackedGadgets.Last().FindGadget<TextBox>("displayname") is TextBox t && t.Text == "Mac two" && t.AbsoluteContentRect.w > 0);
					TextBox second = stack.StackedGadgets.Last().FindGadget<TextBox>("displayname");
					PreferencesWindowTests.Type(misc, second, "Mac one");
					misc.Click(misc.Find<Button>("okay_button"));
					// the editor's error, the window left open
					misc.Pump(() => misc.Find<Button>("yes_button") != null);
					Assert.NotNull(MacDetails("Mac two"));
					misc.Click(misc.Find<Button>("yes_button"));
					PreferencesWindowTests.Type(misc, second, "Mac two");
					Window window = misc.Find<Button>("okay_button").GetParentWindow();
					misc.Click(misc.Find<Button>("okay_button"));
					misc.Pump(() => window.Destroyed);
				});
			});
		}

		// With Linux licensed as the project loads, the target bar lists no platform (Test is left out for a licensed
		// desktop, and the platform table's names are hidden in this build); a click on it opens its popup on the
		// target's devices.
		[Fact]
		public void TheTargetBarOpensOnItsDevicesWithLinuxLicensedBeforeTheProjectLoads()
		{
			var licence = typeof(User.User).GetProperty("License", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			string barPlatform = TargetSelectButton.TargetPlatform;
			try
			{
				ProjectJobsTests.WithMisc(misc =>
				{
					misc.Click(misc.Find<TargetSelectButton>("target_select_button"));
					var devices = new System.Collections.Generic.List<GUIBase>();
					misc.Pump(() => misc.Find<Button>("my_button") is Button b && b.AbsoluteContentRect.w > 0);
					misc.Find<Button>("my_button").GetParentWindow().FindGadgets(typeof(CheckBox), devices, true, true);
					Assert.Contains(devices, _d => ((CheckBox)_d).LocalisedLabel?.StartsWith("TargetSelection_Device_") == true);
					// the bar again closes its popup (left open, it would go with the desktop)
					misc.Click(misc.Find<TargetSelectButton>("target_select_button"));
					misc.Pump(() => misc.Find<Button>("my_button") == null);
				}, _beforeLoad: () =>
				{
					// the start's bar has picked no platform yet
					TargetSelectButton.TargetPlatform = null;
					licence.SetValue(SolbeTec.IDE.UserManager.LoggedInUser, new Licensing.UserLicense(new System.Collections.Generic.Dictionary<string, string> { ["components"] = "Linux" }, true));
					TargetManager.CalcUserAllowedPlatforms();
				});
			}
			finally
			{
				TargetManager.CalcUserAllowedPlatforms();
				TargetSelectButton.TargetPlatform = barPlatform;
			}
		}

		// The desktop's target bar on Test (this machine's own target): a click on a runtime in its popup keeps the
		// device list of the platform behind Test (before, the devices were rebuilt for "Test", which has no device
		// manager, and the list emptied).
		[Fact]
		public void PickingARuntimeOnTheTestPlatformKeepsItsDevices()
		{
			(string platform, string runtime, string device, string barPlatform) target = (TargetManager.Platform, TargetManager.Runtime, TargetManager.Device, TargetSelectButton.TargetPlatform);
			try
			{
				ProjectJobsTests.WithMisc(misc =>
				{
					misc.Pump(() => misc.Find<Label>("target_select_label_0").LocalisationCaption == "TargetSelection_Platform_Test");
					misc.Click(misc.Find<TargetSelectButton>("target_select_button"));
					misc.Pump(() => misc.Find<Button>("my_button") is Button b && b.AbsoluteContentRect.w > 0);
					Window popup = misc.Find<Button>("my_button").GetParentWindow();
					var boxes = new System.Collections.Generic.List<GUIBase>();
					popup.FindGadgets(typeof(CheckBox), boxes, true, true);
					Assert.Equal("Test", TargetSelectButton.TargetPlatform);
					Assert.Contains(boxes, _d => ((CheckBox)_d).LocalisedLabel?.StartsWith("TargetSelection_Device_") == true);
					misc.Click((CheckBox)boxes.First(_d => ((CheckBox)_d).LocalisedLabel == "TargetSelection_Runtime_VM"));
					boxes.Clear();
					popup.FindGadgets(typeof(CheckBox), boxes, true, true);
					Assert.Contains(boxes, _d => ((CheckBox)_d).LocalisedLabel?.StartsWith("TargetSelection_Device_") == true);
					// the bar again closes its popup
					misc.Click(misc.Find<TargetSelectButton>("target_select_button"));
					misc.Pump(() => misc.Find<Button>("my_button") == null);
				});
			}
			finally
			{
				TargetManager.SetTarget(target.platform, target.runtime, target.device);
				TargetSelectButton.TargetPlatform = target.barPlatform;
			}
		}

		/// <summary>
		/// The platform's page in the Edit Devices window, reached as a user reaches it: the desktop's target bar, its
		/// popup's Edit Devices, then the platform's node (with a licence that lists the platform); then _job. The target,
		/// licence and device manager are restored after.
		/// </summary>
		private static void OnDevicesPage(ProjectJobsTests.Misc _misc, string _platform, string _managerType, System.Action _job)
		{
			string layouts = Devices(_misc);
			(string platform, string runtime, string device, string barPlatform) target = (TargetManager.Platform, TargetManager.Runtime, TargetManager.Device, TargetSelectButton.TargetPlatform);
			var user = SolbeTec.IDE.UserManager.LoggedInUser;
			var licence = typeof(User.User).GetProperty("License", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			object before = licence.GetValue(user);
			IPlatformDeviceManager manager = DeviceManager.GetPlatformDeviceManager(_platform);
			try
			{
				// the desktop's target bar lists its platforms as the project opens: this machine's own target as Test (the
				// platform table's names are hidden in this build, so with a desktop platform licensed it would list none)
				_misc.Pump(() => _misc.Find<Label>("target_select_label_0").LocalisationCaption == "TargetSelection_Platform_Test");
				licence.SetValue(user, new Licensing.UserLicense(new System.Collections.Generic.Dictionary<string, string> { ["components"] = _platform }, true));
				TargetManager.CalcUserAllowedPlatforms();
				// the target bar, then its popup's Edit Devices (the pencil over the device list)
				_misc.Click(_misc.Find<TargetSelectButton>("target_select_button"));
				_misc.Pump(() => _misc.Find<Button>("my_button") is Button b && b.AbsoluteContentRect.w > 0);
				_misc.Click(_misc.Find<Button>("my_button"));
				_misc.Pump(() => _misc.Find<TreeView>("settings_tree")?.FindNode(_n => (_n.Tag as string) == _platform) != null);
				// the Edit Devices window opens on the bar's platform (Test, which has no page): the platform's page by its name
				_misc.Click(_misc.Find<TreeView>("settings_tree").FindNode(_n => (_n.Tag as string) == _platform).NodeRow.FindGadget<Label>("Name"));
				// the tests' earlier plugin loads leave older copies of the plugin, whose page the window may have
				// taken: the device manager of that page's copy, as the IDE's one copy gives both
				object page = ((System.Collections.IDictionary)typeof(DeviceEditor).GetField("m_devices", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))[_platform];
				DeviceManager.RegisterDeviceManager(_platform, (IPlatformDeviceManager)System.Activator.CreateInstance(page.GetType().Assembly.GetType("SolbeTec.Plugins.MiscPlugins.Build." + _managerType)));
				_job();
			}
			finally
			{
				DeviceManager.RegisterDeviceManager(_platform, manager);
				licence.SetValue(user, before);
				TargetManager.CalcUserAllowedPlatforms();
				TargetManager.SetTarget(target.platform, target.runtime, target.device);
				TargetSelectButton.TargetPlatform = target.barPlatform;
				LayoutManager.UnregisterLayoutFile(layouts);
			}
		}

		/// <summary>The Mac named _name as the iOS and tvOS builds read it (MacDeviceManager.GetMacDetails of the registered manager).</summary>
		private static System.Collections.Generic.Dictionary<string, object> MacDetails(string _name)
		{
			IPlatformDeviceManager mac = DeviceManager.GetPlatformDeviceManager("Mac");
			return (System.Collections.Generic.Dictionary<string, object>)mac.GetType().GetMethod("GetMacDetails").Invoke(mac, new object[] { _name });
		}

		/// <summary>The device editors' layouts, with the devices saved in the test's folder; returns the layouts' file.</summary>
		private static string Devices(ProjectJobsTests.Misc _misc)
		{
			string layouts = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Layouts", "MiscDevices.xml");
			LayoutManager.RegisterLayoutFile(layouts);
			MacroExpansion.Add("user_directory", _misc.Dir);
			// IDE.Initialise's shortcut manager (a text box asks it for the held keys), once per process
			if (KeyboardShortcutManager.CurrentCombo == null)
				KeyboardShortcutManager.Initialize();
			return layouts;
		}

		/// <summary>The open editor's add button clicked, and the new device's name, host and user typed.</summary>
		private static void TypeDevice(ProjectJobsTests.Misc _misc, string _name)
		{
			_misc.Pump(() => _misc.Find<Button>("add") is Button b && b.AbsoluteContentRect.w > 0);
			_misc.Click(_misc.Find<Button>("add"));
			_misc.Pump(() => _misc.Find<TextBox>("displayname") is TextBox t && t.AbsoluteContentRect.w > 0);
			PreferencesWindowTests.Type(_misc, _misc.Find<TextBox>("displayname"), _name);
			PreferencesWindowTests.Type(_misc, _misc.Find<TextBox>("hostname"), "127.0.0.1");
			PreferencesWindowTests.Type(_misc, _misc.Find<TextBox>("username"), "tester");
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
