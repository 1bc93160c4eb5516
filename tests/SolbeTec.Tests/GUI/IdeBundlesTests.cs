using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.IDE;
using Xunit;

namespace SolbeTec.Tests.GUI
{
	/// <summary>
	/// The IDE's skin, language and hotkey bundles, loaded by the plugin manager from the IDE's output
	/// folder (the working directory, as the program makes it) onto a desktop of the window manager.
	/// </summary>
	public sealed class IdeBundles : IDisposable
	{
		private readonly string m_oldDirectory = Directory.GetCurrentDirectory();
		private readonly Desktop m_oldDesktop;
		private readonly int m_desktopId;
		private readonly System.Collections.Generic.List<(object loader, FieldInfo field, object value)> m_hooks;
		private readonly System.Collections.Generic.List<global::CorePlugins.GMPluginBundle> m_bundles;

		public GuiDesk Desk { get; }
		public DesktopDetails Details { get; }

		public IdeBundles()
		{
			string system = IdeSetUp.Start("ide-bundles-");
			MacroExpansion.Add("local_directory", system);
			Desk = new GuiDesk();
			m_oldDesktop = DesktopManager.Current;
			var root = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "SolbeTec.sln"))) root = root.Parent;
			string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
			Directory.SetCurrentDirectory(Path.Combine(root.FullName, "SolbeTec", "bin", config, "net10.0"));
			// as IDE.Initialise: message handlers, shortcuts, preferences, the code editor core, the master
			// desktop; then, at the splash, the plugins
			typeof(global::SolbeTec.IDE).GetMethod("InitialiseMessageIO", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			KeyboardShortcutManager.Initialize();
			// the loaders' hooks PluginManager adds go again on dispose, so a later plugin start hooks them once
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CorePlugins.CorePlugins).TypeHandle);
			m_hooks = global::CorePlugins.Loading.PluginLoaderManager.PluginLoaders
				.SelectMany(loader => loader.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
					.Where(field => typeof(Delegate).IsAssignableFrom(field.FieldType))
					.Select(field => (loader: (object)loader, field, value: field.GetValue(loader)))).ToList();
			m_bundles = global::CorePlugins.CorePlugins.AllPluginBundles.ToList();
			PluginManager.Initialise();
			DesktopPreferences.InitialisePreferences();
			PreferencesManager.Register(typeof(global::SolbeTec.TextEditor.Preferences.CodeEditorSettings));
			PreferencesManager.Register(typeof(global::SolbeTec.TextEditor.Preferences.DialogCodeEditorPrefs));
			PreferencesManager.Register(typeof(global::SolbeTec.TextEditor.GMLPreferences));
			global::SolbeTec.TextEditor.TextEditorManager.Initialise();
			Details = Desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "ide bundles", WindowState.Normal, true);
			m_desktopId = Details.DesktopId;
			global::SolbeTec.IDE.MasterDesktopID = m_desktopId;
			// the IDE's own bundles alone, as its minimum (safe-mode) start loads them: the other parts' plugins
			// have their own tests
			Directory.CreateDirectory(Path.Combine(system, "Plugins"));
			File.WriteAllText(Path.Combine(system, "Plugins", "plugin_safe_mode"), nameof(PluginManager.eStartupLoad.MinimumStartup));
			Assert.True(PluginManager.LoadPlugins(out string error), error);
		}

		/// <summary>A frame's layout pass on this desktop, then its post-layout calls.</summary>
		public void Layout()
		{
			Desk.Manager.UpdateLayout(1024, 768);
			Desk.Manager.PostLayout();
		}

		/// <summary>A press and release on the middle of _gadget, laid out on this desktop.</summary>
		public void Click(GUIBase _gadget)
		{
			// a new window settles over its first frames
			Layout();
			Layout();
			foreach (eMouseButtons buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
			{
				rect r = _gadget.AbsoluteContentRect;
				Desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
				Layout();
			}
		}

		public void Dispose()
		{
			// the bundles go again (their layouts, strings and hotkeys with them), for the tests that follow
			foreach (var bundle in PluginManager.LoadedBundles.ToList())
				global::CorePlugins.CorePlugins.UnloadPluginBundle(bundle);
			global::CorePlugins.CorePlugins.AllPluginBundles.RemoveAll(bundle => !m_bundles.Any(before => ReferenceEquals(before, bundle)));
			m_hooks.ForEach(hook => hook.field.SetValue(hook.loader, hook.value));
			// the code editor core's preference listeners go with this fixture (the program never drops them)
			var editor = typeof(global::SolbeTec.TextEditor.TextEditorManager);
			foreach (object target in new[] { editor.GetNestedType("<>c", BindingFlags.NonPublic).GetField("<>9").GetValue(null),
				editor.GetField("m_gmlDef", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), editor.GetField("m_jsDef", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) })
			{
				PreferencesManager.OnLoaded.RemoveTarget(target);
				PreferencesManager.OnChange.RemoveTarget(target);
			}
			Directory.SetCurrentDirectory(m_oldDirectory);
			Desk.Manager.CloseDesktop(m_desktopId);
			DesktopManager.Current = m_oldDesktop;
			// the other GUI tests' desktop, which got a chrome when the skin came in, goes back to bare
			DesktopDetails other = Desk.Manager.GetDesktopDetails(m_oldDesktop.Id);
			if (other?.Chrome != null)
			{
				// its target bar goes too (left, it would go on turning later tests' targets to the ones it lists)
				other.Chrome.MasterToolbar.FindGadget<TargetSelectButton>("target_select_button")?.Destroy();
				other.TryRemoveWindow(other.Chrome.MasterMenuBar.DisplayTreeRootGadget);
			}
			if (other != null)
				other.Chrome = null;
			Desk.Dispose();
		}
	}

	[Collection("CoreOS SDL")]
	public class IdeBundlesTests : IClassFixture<IdeBundles>
	{
		private readonly IdeBundles m_ide;

		public IdeBundlesTests(IdeBundles _ide) => m_ide = _ide;

		[Fact]
		public void DesktopChromeShowsMenuToolbarAndTabAndAModulesMenuEntryRunsItsCommand()
		{
			DesktopChrome chrome = m_ide.Details.Chrome;
			Assert.NotNull(chrome);
			Assert.Same(chrome.MasterMenuBar.DisplayTreeRootGadget, m_ide.Details.WindowList[0]);
			Assert.NotNull(chrome.MasterToolbar);
			Assert.NotNull(m_ide.Details.DockMan.GetDock(eDockContainerType.eLeft));
			TabItem tab = m_ide.Desk.Manager.OpenLocalisedWorkspaceTab("Dialog_Warning");
			Assert.Equal("Warning", tab.Label);
			Assert.Same(tab, m_ide.Desk.Manager.CurrentWorkspace);
			Assert.NotNull(m_ide.Desk.Manager.GetWorkspaceArea(tab));

			int ran = 0;
			Command.add(new Action(() => ran++), "skin_test_menu_command", "", "menu entry test");
			MenuEntry entry = m_ide.Desk.Manager.RegisterPluginMenuEntry("Dialog_CopyToClipboard", () => Command.execute("skin_test_menu_command"));
			MenuBarEntry menu = chrome.MasterMenuBar.RetrieveBarEntry("plugins_menu_id");
			Assert.Equal("Plugins", menu.Label);
			m_ide.Click(menu);
			m_ide.Click(entry);
			Assert.Equal(1, ran);
		}

		// The menu bar's titles lie side by side on the 1024x768 desktop: a click on the second opens its own menu.
		[Fact]
		public void AClickOnAMenuBarTitleAfterTheFirstOpensItsMenu()
		{
			MenuEntry plugin = m_ide.Desk.Manager.RegisterPluginMenuEntry("Dialog_Warning", () => { });
			var build = new MenuBarEntry { LocalisedLabel = "IDEMenu_Build", LayoutID = new SolbeTec.GUI.Layout.LayoutID("test_build_menu_id"), Menu = new ContextMenu() };
			m_ide.Desk.Manager.RegisterStaticMenu(build);
			try
			{
				MenuBar bar = m_ide.Details.Chrome.MasterMenuBar;
				Assert.NotSame(build, bar.StackedGadgets[0]);
				m_ide.Click(build);
				rect r = build.AbsoluteContentRect;
				Assert.True(r.x > 0 && r.x + r.w <= 1024, $"{build.Label} at x={r.x}, w={r.w}");
				Assert.True(build.Menu.IsActive);
				Assert.False(bar.RetrieveBarEntry("plugins_menu_id").Menu.IsActive);
				build.Menu.DeactivateMenu();
			}
			finally
			{
				m_ide.Desk.Manager.RemoveStaticMenu("test_build_menu_id");
				m_ide.Desk.Manager.RemovePluginMenuEntry("Dialog_Warning");
			}
		}

		// Two workspace tabs open side by side on the 1024x768 desktop: a click on either's button brings its workspace.
		[Fact]
		public void AClickOnAWorkspaceTabsButtonBringsItsWorkspace()
		{
			TabItem first = m_ide.Desk.Manager.OpenLocalisedWorkspaceTab("Workspace_TabTitle");
			TabItem second = m_ide.Desk.Manager.OpenLocalisedWorkspaceTab("Game_Options");
			try
			{
				m_ide.Layout();
				foreach (TabItem tab in new[] { first, second })
				{
					rect r = tab.AbsoluteContentRect;
					Assert.True(r.x >= 0 && r.x + r.w <= 1024, $"{tab.Label} at x={r.x}, w={r.w}");
					m_ide.Click(tab);
					Assert.Same(tab, m_ide.Desk.Manager.CurrentWorkspace);
				}
			}
			finally
			{
				second.CloseTab();
				first.CloseTab();
			}
		}

		[Fact]
		public void MessageAndErrorDialogsShowTheirTextAndOKClosesThem()
		{
			MessageDialog message = MessageDialog.ShowWarning("Dialog_Warning", "Dialog_CopyToClipboard");
			Assert.Equal("Copy to clipboard", message.MessageLabel.Caption);
			Assert.Equal("OK", message.Button_OK.Label);
			m_ide.Click(message.Button_OK);
			Assert.True(message.Closing);

			Window error = MessageDialog.ShowError("LayoutLoadErrorMessage", null, "bad.xml");
			Assert.Equal("A layout file could not be loaded. bad.xml", error.FindGadget<Label>("message_label").Caption);
			m_ide.Click(error.FindGadget<Button>("yes_button"));
			Assert.True(error.Closing);
		}

		[Fact]
		public void ConfirmDialogsNoAnswersNoAndTheLoadErrorsDialogListsItsLines()
		{
			ConfirmDialog.eResult result = ConfirmDialog.eResult.None;
			ConfirmDialog confirm = ConfirmDialog.ShowDialog("YesNoDialog", _r => result = _r, "Dialog_Warning");
			m_ide.Click(confirm.Button_No);
			Assert.Equal(ConfirmDialog.eResult.No, result);
			Assert.True(confirm.Closing);

			MessageIO.ShowIDEMessage(MessageIO.IDEMessageType.Error, "Dialog_Error", "Dock_TabTitle", new[] { "one\ntwo" });
			m_ide.Layout();
			ConfirmDialog errors = m_ide.Details.OnTopWindowList.Concat(m_ide.Details.WindowList).OfType<ConfirmDialog>().Single(_d => !_d.Closing);
			Assert.Equal(new[] { "Tab one", "two" }, errors.FindGadget<MultiLineTextBox>("textbox").Text.Split('\n'));
			Assert.Equal("Warning", errors.MessageLabel.Caption);
			m_ide.Click(errors.Button_Yes);
			Assert.True(errors.Closing);
		}

		[Fact]
		public void AKeyThePackLacksShowsStringNotFound()
		{
			Assert.Equal("OK", Language.GetString("Button_OK"));
			Assert.Equal("String not found: Skin_NoSuchKey", Language.GetString("Skin_NoSuchKey"));
		}

		[Fact]
		public void AHotkeyFoundByNameFiresItsCommand()
		{
			Hotkey save = KeyboardShortcutManager.GetHotkeyByName("Save");
			Assert.NotNull(save);
			int ran = 0;
			Command.add(new Action(() => ran++), "skin_test_save_command", "", "hotkey test");
			var shortcut = new GlobalShortcut(save, () => Command.execute("skin_test_save_command"));
			KeyboardShortcutManager.RegisterShortcut(shortcut);
			try
			{
				KeyboardShortcutManager.KeyDown(Key.S, KeyModifiers.LeftControl, false);
				KeyboardShortcutManager.ExecuteShortcut(null, Key.S, KeyModifiers.LeftControl);
				KeyboardShortcutManager.KeyUp(Key.S, KeyModifiers.None);
			}
			finally
			{
				KeyboardShortcutManager.UnregisterShortcut(shortcut);
			}
			Assert.Equal(1, ran);
		}

		// Tab (the hotkey bundle's Move Focus Next) takes the focus from a box clicked to the next, Shift+Tab back.
		[Fact]
		public void TabMovesTheFocusToTheNextBoxAndShiftTabBack()
		{
			var boxes = new StackPanel { StackOrder = eStackOrder.TopToBottom, Width = GUIMeasurement.NativePixels(200), Height = GUIMeasurement.NativePixels(60) };
			TextBox first = new TextBox(), second = new TextBox();
			foreach (var box in new[] { first, second })
			{
				box.Width = GUIMeasurement.NativePixels(200);
				box.Height = GUIMeasurement.NativePixels(20);
				boxes.AddChildGadget(box);
			}
			var window = m_ide.Desk.Window(boxes);
			try
			{
				m_ide.Click(first);
				Assert.Same(first, m_ide.Desk.Manager.ActiveGadget);
				SdlKeys.Press(Key.Tab, Scancode.Tab);
				Assert.Same(second, m_ide.Desk.Manager.ActiveGadget);
				SdlKeys.Press(Key.Tab, Scancode.Tab, KeyModifiers.LeftShift);
				Assert.Same(first, m_ide.Desk.Manager.ActiveGadget);
			}
			finally
			{
				m_ide.Desk.Manager.RemoveWindow(window);
				window.Destroy();
			}
		}

		// Text typed after input was blocked goes to the box that has the focus now, not to the box that had it
		// while the input was blocked.
		[Fact]
		public void KeysTypedAfterInputWasBlockedGoToTheBoxFocusedNow()
		{
			var manager = m_ide.Desk.Manager;
			var boxes = new StackPanel { StackOrder = eStackOrder.TopToBottom, Width = GUIMeasurement.NativePixels(200), Height = GUIMeasurement.NativePixels(60) };
			TextBox first = new TextBox(), second = new TextBox();
			foreach (var box in new[] { first, second })
			{
				box.Width = GUIMeasurement.NativePixels(200);
				box.Height = GUIMeasurement.NativePixels(20);
				boxes.AddChildGadget(box);
			}
			var window = m_ide.Desk.Window(boxes);
			try
			{
				m_ide.Click(first);
				manager.InputBlocked++;
				try
				{
					SdlKeys.Type("a");
					manager.SetFocus(second);
				}
				finally
				{
					manager.InputBlocked--;
				}
				SdlKeys.Type("b");
				manager.PreProcess(TimeSpan.FromMilliseconds(20));
				manager.PostInput();
				manager.UpdateLayout(1024, 768);
				manager.PostLayout();
				manager.Process(TimeSpan.FromMilliseconds(20));
				Assert.Equal("b", second.Text);
				Assert.DoesNotContain("b", first.Text);
			}
			finally
			{
				m_ide.Desk.Manager.RemoveWindow(window);
				window.Destroy();
			}
		}

		// A window dragged by its title bar to the workspace's bottom edge docks in the bottom dock, and while it is held
		// there the dock's highlight shows along that edge.
		[Fact]
		public void AWindowDraggedToTheBottomEdgeDocksThereShowingTheHighlightOnTheWay()
		{
			var manager = m_ide.Desk.Manager;
			// as IDE.Initialise
			DockManager.Initialise();
			var window = new Window("Dock me", 300, 200, 240, 160, eWindowFlags.Default, null);
			manager.AddWindow(window);
			DockContainer bottom = m_ide.Details.DockMan.GetDock(eDockContainerType.eBottom);
			rect drawn = null;
			int alpha = 0;
			RenderCallback highlight = (TimeSpan _dt, rect _area) =>
			{
				// the highlight's front band is the last rectangle the grid's pass draws (six vertices of x, y, colour)
				var data = SolbeTec.Graphics.VertexManager.GetVertexData();
				if (data.m_NumVerts < 6) return;
				IntPtr v = data.m_pBuffer + (data.m_NumVerts - 6) * 12;
				float F(int _at) => BitConverter.Int32BitsToSingle(System.Runtime.InteropServices.Marshal.ReadInt32(v, _at));
				drawn = new rect(F(0), F(4), F(12), F(28), false);
				alpha = (int)((uint)System.Runtime.InteropServices.Marshal.ReadInt32(v, 8) >> 24);
			};
			bottom.ParentGrid.OnPostRender.DoEveryTime(highlight);
			try
			{
				// a new window settles over its first frames
				m_ide.Layout();
				m_ide.Layout();
				rect title = window.WindowTitleBar.AbsoluteContentRect;
				float edge = bottom.ParentGrid.AbsoluteContentRect.bottom, x = title.x + 20, y0 = title.y + title.h / 2;
				uint sdlWindow = (uint)manager.GetDesktop(m_ide.Details.DesktopId).WindowDetails.WindowId;
				foreach ((float y, eMouseButtons buttons) in new[] { (y0, eMouseButtons.None), (y0, eMouseButtons.Left), (y0 + 40, eMouseButtons.Left),
					(edge - 10, eMouseButtons.Left), (edge - 10, eMouseButtons.Left), (edge - 10, eMouseButtons.None) })
				{
					if (buttons == eMouseButtons.None && y == edge - 10)
					{
						Assert.Equal(edge, drawn?.bottom);
						Assert.True(drawn.h > 0 && drawn.w > 0 && alpha > 0, $"highlight {drawn} alpha {alpha}");
					}
					// SDL's motion and button on the desktop's window, then a frame of the main loop
					var e = new SDL2.SDL.SDL_Event { type = SDL2.SDL.SDL_EventType.SDL_MOUSEMOTION };
					e.motion.windowID = sdlWindow;
					e.motion.x = (int)x;
					e.motion.y = (int)y;
					SDL2.SDL.SDL_PushEvent(ref e);
					if (buttons != SolbeTec.Graphics.DesktopManager.MouseButtons)
					{
						e = new SDL2.SDL.SDL_Event { type = buttons == eMouseButtons.Left ? SDL2.SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN : SDL2.SDL.SDL_EventType.SDL_MOUSEBUTTONUP };
						e.button.windowID = sdlWindow;
						e.button.button = 1;
						e.button.x = (int)x;
						e.button.y = (int)y;
						SDL2.SDL.SDL_PushEvent(ref e);
					}
					global::Core.CoreOS.System.SystemPlatform.Update();
					manager.DispatchEvents();
					manager.PreProcess(TimeSpan.FromMilliseconds(100));
					m_ide.Layout();
					var desktop = manager.GetDesktop(m_ide.Details.DesktopId);
					desktop.BeginFrame();
					manager.Render(TimeSpan.FromMilliseconds(100));
					desktop.EndFrame();
				}
				Assert.Same(bottom, manager.FindContainingDock(window, out _, out _, out _));
			}
			finally
			{
				bottom.ParentGrid.OnPostRender.Remove(highlight);
				if (manager.FindContainingDock(window, out int tab, out _, out _) is DockContainer dock)
				{
					dock.CloseTab(tab);
					dock.Hide();
				}
				else
					manager.RemoveWindow(window);
			}
		}

		// A right press on a workspace let go with the view where it was leaves the workspace taking layout requests.
		[Fact]
		public void AWorkspaceTakesLayoutRequestsAfterAPanPressLetGoWithoutMoving()
		{
			TabItem tab = m_ide.Desk.Manager.OpenLocalisedWorkspaceTab("Workspace_TabTitle");
			try
			{
				m_ide.Layout();
				var workspace = m_ide.Desk.Manager.GetWorkspaceArea(tab);
				rect r = workspace.AbsoluteContentRect;
				foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Right, eMouseButtons.Right, eMouseButtons.None })
				{
					m_ide.Desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
					m_ide.Layout();
				}

				workspace.DirtyLayout();
				Assert.True(workspace.Layout.DirtyLayout);
			}
			finally
			{
				tab.CloseTab();
			}
		}

		// A popup destroyed on close, with no close animation, that loses the focus to a click elsewhere tells its
		// listeners it closed.
		[Fact]
		public void APopupDestroyedOnCloseTellsItsListenersItClosedWhenAClickElsewhereTakesTheFocus()
		{
			var other = new Window("Other", 600, 400, 200, 120, eWindowFlags.Default, null);
			m_ide.Desk.Manager.AddWindow(other);
			var popup = new PopupWindow { DestroyOnClose = true, DisableCloseAnimation = true };
			popup.Left = GUIMeasurement.NativePixels(100);
			popup.Top = GUIMeasurement.NativePixels(100);
			popup.Width = GUIMeasurement.NativePixels(100);
			popup.Height = GUIMeasurement.NativePixels(60);
			var states = new System.Collections.Generic.List<bool>();
			popup.OnActiveStateChange.DoEveryTime((bool _active) => states.Add(_active));
			try
			{
				popup.ActivatePopup();
				m_ide.Click(other);
				Assert.True(popup.Destroyed);
				Assert.Equal(new[] { true, false }, states);
			}
			finally
			{
				m_ide.Desk.Manager.RemoveWindow(other);
			}
		}
	}
}
