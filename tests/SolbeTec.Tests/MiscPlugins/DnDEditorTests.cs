using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Tests.CorePluginsTests;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>MiscPlugins' drag-and-drop editor opened on a script of actions.</summary>
	[Collection("CoreOS SDL")]
	public class DnDEditorTests
	{
		private static string DataDir([CallerFilePath] string _here = "") => Path.Combine(Path.GetDirectoryName(_here), "..", "DnD", "Data");

		/// <summary>
		/// The editor (`yy_dnd_editor`) opened on the script's document holding _code, with the skin's editor layouts and
		/// styles and the categories' (in the debug part's styles), in a workspace tab's host; _test is given the module and
		/// the document once _nodes nodes stand.
		/// </summary>
		private static void InEditor(ProjectJobsTests.Misc _misc, string _code, int _nodes, System.Action<dynamic, DocumentRef> _test)
		{
			string skin = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark");
			string layouts = Path.Combine(skin, "Layouts", "MiscDnD.xml");
			string[] styles = { Path.Combine(skin, "Styles", "MiscDnD.json"), Path.Combine(skin, "Styles", "MiscDebug.json") };
			LayoutManager.RegisterLayoutFile(layouts);
			foreach (string s in styles) StyleManager.Load(s).wait();
			// the script's document holds the code
			var script = _misc.Project.Project.FindResourceByName("scr_player_move");
			var document = DocumentRef.Create(Path.Combine(_misc.Project.Dir, "scripts", "scr_player_move", "scr_player_move.gml"), script, null);
			document.Update(_code);
			// IDE.Initialise's keyboard state (the workspace reads held arrow keys)
			KeyboardManager.Initialise();
			if (KeyboardShortcutManager.CurrentCombo == null)
				KeyboardShortcutManager.Initialize();
			_misc.Desk.Manager.OpenLocalisedWorkspaceTab("Workspace_TabTitle");
			var host = new GUIBase();
			_misc.Desk.Manager.GetWorkspaceArea(_misc.Desk.Manager.CurrentWorkspace).AddChildGadget(host);
			dynamic module = null;
			try
			{
				// the module, of the plugin's own load context
				module = Command.execute("yy_dnd_editor", host, document, script);
				_misc.Pump(() => !module.IsLoading && module.Workspace.AllNodes.Count == _nodes);
				_test(module, document);
			}
			finally
			{
				module?.Dispose();
				host.RemoveFromParent();
				document.RemoveThisReference();
				LayoutManager.UnregisterLayoutFile(layouts);
				foreach (string s in styles) StyleManager.Unload(s).wait();
			}
		}

		[Fact]
		public void AnActionListOpensInItsEditorAndAnEditGivesItsCode()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string data = DataDir();
				DnDManager.LoadLibraries(Path.Combine(data, "Libs"));
				InEditor(misc, File.ReadAllText(Path.Combine(data, "actions.gml")), 3, (module, document) =>
				{
					// the first action disabled in the editor: the document's code keeps only the second
					module.Workspace.SelectNodes("0A1B2C3D");
					module.DisableSelectedNodes();
					misc.Pump(() => !document.DocumentContent.Contains("score = 10;"));
					Assert.Contains("lives = 3;", document.DocumentContent);
					Assert.Equal(2, document.DocumentContent.Split("@DnDDisabled : 1").Length - 1);
				});
			});
		}

		// Two actions picked and the Add Comment command run: the comment hangs off the upper action and starts past the
		// right edge of the wider one.
		[Fact]
		public void ACommentOnTwoActionsStartsPastTheRightEdgeOfTheWiderOne()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string data = DataDir();
				DnDManager.LoadLibraries(Path.Combine(data, "Libs"));
				InEditor(misc, File.ReadAllText(Path.Combine(data, "actions.gml")), 3, (module, document) =>
				{
					misc.Frame();
					GUIBase upper = module.Workspace.AllNodes[0];
					GUIBase lower = module.Workspace.AllNodes[1];
					// the lower action made wider than the upper, as a longer field makes it
					lower.Width = new GUIAlignmentInput(upper.Width.value + 100, eGUIAlignmentMode.Pixel, false);
					misc.Frame();
					module.Workspace.SelectNodes("0A1B2C3D", "4E5F6A7B");
					module.AddNewComment();
					misc.Frame();
					GUIBase comment = ((dynamic)upper).Comment;
					Assert.True(comment.Left.value >= lower.RelativeContentRect.right);
				});
			});
		}

		// A layout saved beside the script whose first entry names an action since removed still restores the actions after it.
		[Fact]
		public void ASavedLayoutNamingARemovedActionStillRestoresTheActionsAfterIt()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string data = DataDir();
				DnDManager.LoadLibraries(Path.Combine(data, "Libs"));
				File.WriteAllText(Path.Combine(misc.Project.Dir, "scripts", "scr_player_move", "scr_player_move.gml.dnd"),
					"<Layouts><Layout layout_name=\"DnDWorkspace\"><Node hash=\"99AA88BB\" collapsed=\"True\" /><Node hash=\"4E5F6A7B\" collapsed=\"True\" /></Layout></Layouts>");
				InEditor(misc, File.ReadAllText(Path.Combine(data, "actions.gml")), 3, (module, document) =>
				{
					Assert.Equal("4E5F6A7B", module.Workspace.AllNodes[1].Node.UniqueHash);
					Assert.True(module.Workspace.AllNodes[1].IsCollapsed);
				});
			});
		}

		// A plain script opens as the shipped library's code action, its field showing the script.
		[Fact]
		public void APlainScriptOpensAsTheShippedLibrarysCodeActionShowingTheScript()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// what the start does once the plugins and the skin are loaded (SplashScreen.Run): the
				// argument gadgets of the IDE's assembly, the library shipped beside the program
				DnDManager.InstallDnD(typeof(DnDManager).Assembly);
				DnDManager.LoadLibraries(Path.Combine(PluginManagerLoadTests.IdeOutput, "DnD"));
				InEditor(misc, "lives = 3;", 1, (module, document) =>
				{
					GUIBase node = module.Workspace.AllNodes[0];
					var fields = new System.Collections.Generic.List<GUIBase>();
					node.FindGadgets(typeof(MultiLineTextBox), fields, true, true);
					Assert.Equal("lives = 3;", ((MultiLineTextBox)Assert.Single(fields)).Text);
				});
			});
		}

		// An action dragged by mouse from the toolbox onto the script's node chain writes its code into the script.
		[Fact]
		public void AnActionDraggedFromTheToolboxOntoTheChainWritesItsCode()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				DnDManager.InstallDnD(typeof(DnDManager).Assembly);
				DnDManager.LoadLibraries(Path.Combine(PluginManagerLoadTests.IdeOutput, "DnD"));
				// the preferences loaded, as at start (the new node's field takes the code editor's settings)
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				InEditor(misc, "lives = 3;", 1, (module, document) =>
				{
					// a frame drawn, as before any drag in the program (the drag's ghost draws its node into a texture)
					misc.Frame();
					SolbeTec.Graphics.DesktopManager.Current.BeginFrame();
					SolbeTec.Graphics.DesktopManager.Current.EndFrame();
					// a library's section (the first loaded in the test run: the toolbox keeps the libraries of its first opening):
					// its header, then rows of 32-pixel icons (the preferences' size)
					var sections = new System.Collections.Generic.List<GUIBase>();
					((GUIBase)module.WorkspaceArea).FindGadgets(ref sections, _g => _g is ExpandableCategory && _g.AbsoluteContentRect.h > 48);
					rect icons = sections.First().AbsoluteContentRect;
					rect node = ((GUIBase)module.Workspace.AllNodes[0]).AbsoluteContentRect;
					foreach ((float x, float y, eMouseButtons buttons) in new[] { (icons.x + 16, icons.bottom - 16, eMouseButtons.None), (icons.x + 16, icons.bottom - 16, eMouseButtons.Left),
						(node.x + 20, node.bottom + 10, eMouseButtons.Left), (node.x + 20, node.bottom + 10, eMouseButtons.None) })
					{
						misc.Desk.Manager.HandleMouse((int)x, (int)y, buttons);
						misc.Frame();
					}
					misc.Pump(() => document.DocumentContent.Split("@DnDAction :").Length == 3);
					Assert.Equal(2, module.Workspace.RootChain.Nodes.Count);
					Assert.Contains("lives = 3;", document.DocumentContent);
				});
			});
		}

		// An action dragged from the toolbox and dropped just below the middle of an action goes below it: the drop area is
		// the action grown by the ghost's drop zone above and below, its upper half meaning above.
		[Fact]
		public void AnActionDroppedJustBelowTheMiddleOfAnActionGoesBelowIt()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				DnDManager.InstallDnD(typeof(DnDManager).Assembly);
				DnDManager.LoadLibraries(Path.Combine(PluginManagerLoadTests.IdeOutput, "DnD"));
				SolbeTec.Core.Utils.Preferences.PreferencesManager.OnLoaded.Throw();
				InEditor(misc, "lives = 3;", 1, (module, document) =>
				{
					misc.Frame();
					SolbeTec.Graphics.DesktopManager.Current.BeginFrame();
					SolbeTec.Graphics.DesktopManager.Current.EndFrame();
					var sections = new System.Collections.Generic.List<GUIBase>();
					((GUIBase)module.WorkspaceArea).FindGadgets(ref sections, _g => _g is ExpandableCategory && _g.AbsoluteContentRect.h > 48);
					rect icons = sections.First().AbsoluteContentRect;
					GUIBase first = module.Workspace.AllNodes[0];
					rect node = first.AbsoluteContentRect;
					foreach ((float x, float y, eMouseButtons buttons) in new[] { (icons.x + 16, icons.bottom - 16, eMouseButtons.None), (icons.x + 16, icons.bottom - 16, eMouseButtons.Left),
						(node.x + 20, node.CentreV - 40, eMouseButtons.Left), (node.x + 20, node.CentreV, eMouseButtons.Left), (node.x + 20, node.CentreV + 2, eMouseButtons.Left), (node.x + 20, node.CentreV + 2, eMouseButtons.None) })
					{
						// SDL's motion on the desktop's window (the drag's ghost follows the screen mouse), then the window manager's
						var e = new SDL2.SDL.SDL_Event { type = SDL2.SDL.SDL_EventType.SDL_MOUSEMOTION };
						e.motion.windowID = (uint)SolbeTec.Graphics.DesktopManager.Current.WindowDetails.WindowId;
						e.motion.x = (int)x;
						e.motion.y = (int)y;
						SDL2.SDL.SDL_PushEvent(ref e);
						global::Core.CoreOS.System.SystemPlatform.Update();
						misc.Desk.Manager.HandleMouse((int)x, (int)y, buttons);
						misc.Frame();
					}
					misc.Pump(() => module.Workspace.RootChain.Nodes.Count == 2);
					Assert.Same(first, module.Workspace.RootChain.Nodes[0]);
				});
			});
		}
	}
}
