using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.MiscPlugins.Extensions;
using SolbeTec.Resources;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	/// <summary>The extension editor module as the program makes it, opened on an extension of the open project.</summary>
	[Collection("CoreOS SDL")]
	public class ExtensionEditorTests
	{
		private static TabItem ms_workspace;

		/// <summary>The named gadget in the desktop's windows or the workspace.</summary>
		private static T Find<T>(IdeBundles _ide, string _name) where T : GUIBase
		{
			var roots = _ide.Details.WindowList.Concat(_ide.Details.OnTopWindowList).Append(_ide.Desk.Manager.GetWorkspaceArea(ms_workspace));
			return roots.Where(_w => _w != null).Select(_w => _w is T self && self.LayoutID?.ToString() == _name ? self : _w.FindGadget<T>(_name)).FirstOrDefault(_g => _g != null);
		}

		/// <summary>The editor opened on an extension "ext_tools" with one file (tools.js) of one function (tools_run, two arguments).</summary>
		private static void WithEditor(Action<IdeBundles, ExtensionEditorModule, GMExtension> _test, string _licensed = null)
		{
			MarketplaceTests.WithProject((ide, project) =>
			{
				using var gadgets = MarketplaceTests.RegisterPluginGadgets();
				ExtensionEditorModule.PluginInitialised();
				// the signed-in user the account manager holds after a sign-in (offline; their
				// licence grants no platform, or by the test's own licence _licensed's)
				var user = new SolbeTec.User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null);
				if (_licensed != null)
					typeof(SolbeTec.User.User).GetProperty("License", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(user, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = _licensed }, true));
				SolbeTec.IDE.UserManager.A(user);
				try
				{
					var ext = new GMExtension { name = "ext_tools" };
					var file = new GMExtensionFile { filename = "tools.js", kind = 5 };
					var function = new GMExtensionFunction { name = "tools_run", kind = 5, returnType = 2, argCount = 2 };
					function.args = new ResourceList<int> { 1, 2 };
					file.functions.Add(function);
					ext.files.Add(file);
					file.parent = ext;
					project.Project.AddResourceToProject(ext, project.Project);

					// the desktop's workspace, where the editor's windows open
					ms_workspace = ide.Desk.Manager.OpenLocalisedWorkspaceTab("ExtensionEditor_Title");
					var module = new ExtensionEditorModule();
					module.Initialise(new ModulePackage(new WindowInterface(SolbeTec.IDE.WindowManager, module), new object[] { (IReadOnlyList<ResourceBase>)new List<ResourceBase> { ext } }));
					MarketplaceTests.Pump(ide, () => Find<ListBox>(ide, "extEditorExtensionList") != null);
					_test(ide, module, ext);
				}
				finally
				{
					SolbeTec.IDE.UserManager.A((SolbeTec.User.User)null);
				}
			});
		}

		// The editor opens on the extension in the workspace, with its name and its files listed.
		[Fact]
		public void TheEditorOpensOnTheExtensionWithItsFiles()
		{
			WithEditor((ide, module, ext) =>
			{
				Assert.Equal("ext_tools", Find<TextBox>(ide, "extEditorMainName").Text);
				var rows = new List<GUIBase>();
				Find<ListBox>(ide, "extEditorExtensionList").FindGadgets(typeof(Label), rows);
				Assert.Equal("tools.js", ((Label)rows.Single(_r => _r.Tag == ext.files[0])).Caption);
			});
		}

		// A bookmark on a file's function window opens it (its arguments table from the layout, a
		// row per argument); its add button gives the function another argument.
		[Fact]
		public void TheFunctionWindowListsAndAddsArguments()
		{
			WithEditor((ide, module, ext) =>
			{
				var function = ext.files[0].functions[0];
				module.GetBookmark(new ExtensionEditorModule.ExtensionEditorBookmark { _extensionId = ext, _window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FUNC_PROPS, _extFileId = ext.files[0], _functionsOpen = new List<GMExtensionFunction> { function } });
				MarketplaceTests.Pump(ide, () => Find<TableGadget>(ide, "extEditorFunctionArgumentsTable") != null);

				var table = Find<TableGadget>(ide, "extEditorFunctionArgumentsTable");
				Assert.Equal(2, table.ItemCount);
				Find<Button>(ide, "extEditorFunctionPropAddArgument").OnButtonClick.Throw();

				Assert.Equal(new[] { 1, 2, 1 }, function.args);
				Assert.Equal(3, table.ItemCount);
			});
		}
		// The constants window's add button gives the file a constant; undo takes it away again.
		[Fact]
		public void AnAddedConstantIsUndone()
		{
			WithEditor((ide, module, ext) =>
			{
				var file = ext.files[0];
				module.GetBookmark(new ExtensionEditorModule.ExtensionEditorBookmark { _extensionId = ext, _window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.CONST_PROPS, _extFileId = file });
				MarketplaceTests.Pump(ide, () => Find<Button>(ide, "extEditorAddMacro") != null);
				UndoManager.SetContext(module);

				Find<Button>(ide, "extEditorAddMacro").OnButtonClick.Throw();
				Assert.Equal("ext_tools_Macro1", Assert.Single(file.constants).name);

				ext.project.ProjectUndo.Undo(UndoManager.GetParentContext());
				Assert.Empty(file.constants);
			});
		}
		// A bookmark whose extension is gone (deleted since it was set) is dropped: the editor
		// deactivates instead of throwing on the missing extension.
		[Fact]
		public void ABookmarkWithNoExtensionIsDroppedWithoutThrowing()
		{
			WithEditor((ide, module, ext) =>
			{
				var bookmark = new ExtensionEditorModule.ExtensionEditorBookmark { _extensionId = null, _window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FILE_PROPS, _extFileId = ext.files[0] };
				Assert.Null(Record.Exception(() => module.GetBookmark(bookmark)));
			});
		}
		// A constants or functions bookmark whose file has since been removed from the extension opens no
		// window and throws nothing.
		[Fact]
		public void AConstantsOrFunctionsBookmarkOnARemovedFileOpensNothing()
		{
			WithEditor((ide, module, ext) =>
			{
				var file = ext.files[0];
				var function = file.functions[0];
				// (removed as the editor's Delete File removes it: the list given back to the extension)
				var files = ext.files;
				files.Remove(file);
				ext.files = files;
				foreach (var window in new[] { ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.CONST_PROPS, ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FUNC_PROPS })
				{
					var bookmark = new ExtensionEditorModule.ExtensionEditorBookmark { _extensionId = ext, _window = window, _extFileId = file, _functionsOpen = new List<GMExtensionFunction> { function } };
					Assert.Null(Record.Exception(() => module.GetBookmark(bookmark)));
				}
				Assert.Null(Find<Button>(ide, "extEditorAddMacro"));
				Assert.Null(Find<TableGadget>(ide, "extEditorFunctionArgumentsTable"));
			});
		}
		// The Options button asks first; its Yes opens the options window, whose Add Option adds an option row.
		[Fact]
		public void TheOptionsWindowAddsAnOption()
		{
			WithEditor((ide, module, ext) =>
			{
				// (the Options button lies below the desktop's bottom edge: the workspace dragged up)
				PanWorkspace(ide, 0, 600);
				ide.Click(Find<Button>(ide, "extEditorOptionsButton"));
				ClickYes(ide);
				MarketplaceTests.Pump(ide, () => Find<TableGadget>(ide, "table_options") != null);

				var table = Find<TableGadget>(ide, "table_options");
				Assert.Equal(0, table.ItemCount);
				ide.Click(Find<Button>(ide, "button_add"));
				Assert.Single(ext.options);
				Assert.Equal(1, table.ItemCount);
			});
		}
		// An added option made a string (its row's type combo), its value typed in its row's value box
		// (a click, the text, Enter): the project's save (Ctrl+S) writes it into the extension's .yy
		// (as its default value: the options window edits the default; per-config values are kept apart).
		[Fact]
		public void AnOptionsValueTypedInItsRowIsSavedInTheExtension()
		{
			WithEditor((ide, module, ext) =>
			{
				PanWorkspace(ide, 0, 600);
				ide.Click(Find<Button>(ide, "extEditorOptionsButton"));
				ClickYes(ide);
				MarketplaceTests.Pump(ide, () => Find<TableGadget>(ide, "table_options") != null);
				ide.Click(Find<Button>(ide, "button_add"));
				// (the options window opens beside the extension's, past the desktop's right edge)
				PanWorkspace(ide, 400);
				var row = Find<TableGadget>(ide, "table_options").GetRows().Single();
				var combo = row.FindGadget<ComboBox>("combo_type");
				// (frames, animations ticked, until the new row has stopped moving)
				float y = float.NaN;
				MarketplaceTests.Pump(ide, () => { SolbeTec.GUI.Animation.AnimationManager.Tick(); bool still = y == row.AbsoluteContentRect.y; y = row.AbsoluteContentRect.y; return still; });
				ide.Click(combo);
				ide.Click(combo.SelectionListBox.Items.Single(_i => _i.Tag?.ToString() == "String"));
				ide.Click(row.FindGadget<TextBox>("input"));
				SdlKeys.Type("hello");
				// (the frame's post-input pass hands the typed text to the box)
				ide.Desk.Manager.PostInput();
				SdlKeys.Press(Key.Enter, Scancode.Return);

				ProjectLifeCycleTests.CtrlS();
				string yy = System.IO.File.ReadAllText(System.IO.Path.Combine(ProjectManager.CurrentProjectDir, ext.GetHostedFilePath())).Replace(" ", "");
				Assert.Contains("\"defaultValue\":\"hello\"", yy);
			});
		}
		// The platform list's iOS and HTML5 rows ticked by their clicks (each opens its platform's
		// window): the project's save (Ctrl+S) writes both into the extension's .yy
		[Fact]
		public void IosAndHtml5TickedByTheirClicksAreSavedInTheExtension()
		{
			WithEditor((ide, module, ext) =>
			{
				var list = Find<ListBox>(ide, "extEditorFeatureList");
				foreach (string platform in new[] { "iOS", "HTML5" })
					ide.Click(list.Items.OfType<CheckBox>().Single(_c => _c.Label == platform));

				ProjectLifeCycleTests.CtrlS();
				string yy = System.IO.File.ReadAllText(System.IO.Path.Combine(ProjectManager.CurrentProjectDir, ext.GetHostedFilePath())).Replace(" ", "");
				Assert.Contains("\"iosProps\":true", yy);
				Assert.Contains("\"html5Props\":true", yy);
			});
		}

		// With tvOS licensed, iOS and tvOS ticked by their clicks open their windows (one layout); a class
		// name typed in each (a click, the text, Enter) and compiler flags in tvOS's are saved in the
		// extension's .yy as its iOS and tvOS values, and the iOS window's box keeps the iOS name.
		[Fact]
		public void TvosTickedByItsClickSavesItsOwnClassNameAndFlags()
		{
			WithEditor((ide, module, ext) =>
			{
				var list = Find<ListBox>(ide, "extEditorFeatureList");
				void Type(TextBox _box, string _text)
				{
					ide.Click(_box);
					SdlKeys.Type(_text);
					ide.Desk.Manager.PostInput();
					SdlKeys.Press(Key.Enter, Scancode.Return);
				}
				GUIBase Win(string _title)
				{
					var windows = new List<GUIBase>();
					ide.Desk.Manager.GetWorkspaceArea(ms_workspace).FindGadgets(ref windows, _g => _g is Window w && w.LocaliseTitle == _title);
					return windows.Single();
				}
				foreach (string platform in new[] { "iOS", "tvOS" })
					ide.Click(list.Items.OfType<CheckBox>().Single(_c => _c.Label == platform));
				TextBox iosName = Win("ExtensionEditor_IosTitle").FindGadget<TextBox>("extEditorIosClassName");
				GUIBase tvos = Win("ExtensionEditor_TvosProperties");
				// (frames, animations ticked, until the workspace has stopped panning)
				float y = float.NaN;
				MarketplaceTests.Pump(ide, () => { SolbeTec.GUI.Animation.AnimationManager.Tick(); bool still = y == iosName.AbsoluteContentRect.y; y = iosName.AbsoluteContentRect.y; return still; });
				// (the iOS window opens beside the extension's, past the desktop's right edge, and tvOS's
				// below it: the workspace dragged left, then up)
				PanWorkspace(ide, 400);
				Type(iosName, "IosGlue");
				PanWorkspace(ide, 0, 600);
				Type(tvos.FindGadget<TextBox>("extEditorIosClassName"), "TvGlue");
				Type(tvos.FindGadget<TextBox>("extEditorIosCompilerFlags"), "-DTV");

				Assert.Equal("IosGlue", iosName.Text);
				ProjectLifeCycleTests.CtrlS();
				string yy = System.IO.File.ReadAllText(System.IO.Path.Combine(ProjectManager.CurrentProjectDir, ext.GetHostedFilePath())).Replace(" ", "");
				Assert.Contains("\"classname\":\"IosGlue\"", yy);
				Assert.Contains("\"tvosclassname\":\"TvGlue\"", yy);
				Assert.Contains("\"tvosmaccompilerflags\":\"-DTV\"", yy);
				Assert.Contains("\"maccompilerflags\":\"\"", yy);
			}, "tvos");
		}

		/// <summary>A click on Yes of the question the editor asks (once it has opened).</summary>
		private static void ClickYes(IdeBundles _ide)
		{
			ConfirmDialog asked = null;
			MarketplaceTests.Pump(_ide, () => (asked = SolbeTec.IDE.WindowManager.Desktops.Select(SolbeTec.IDE.WindowManager.GetDesktopDetails).SelectMany(_d => _d.OnTopWindowList.Concat(_d.WindowList)).OfType<ConfirmDialog>().FirstOrDefault(_d => !_d.Closing)) != null);
			_ide.Click(asked.Button_Yes);
		}

		// Add File on the extension's "+" menu with a file whose name its folder already holds asks
		// first; Yes replaces the file there, and the extension lists it.
		[Fact]
		public void AnAddedFileThatExistsReplacesItAfterYes()
		{
			WithEditor((ide, module, ext) =>
			{
				string name = "solbetec-" + Guid.NewGuid().ToString("N") + ".js";
				string folder = System.IO.Path.Combine(ProjectManager.CurrentProjectDir, System.IO.Path.GetDirectoryName(ext.GetHostedFilePath()));
				System.IO.Directory.CreateDirectory(folder);
				System.IO.File.WriteAllText(System.IO.Path.Combine(folder, name), "old");
				PickedFile.File = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name);
				System.IO.File.WriteAllText(PickedFile.File, "function more_run() {}");
				var dialog = global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog;
				global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = new PickedFile();
				try
				{
					ide.Click(Find<Window>(ide, "extEditorMainExtensionWindow").UserButton);
					ide.Click(Find<MenuEntry>(ide, Language.GetString("ExtensionEditor_AddFile")));
					ClickYes(ide);
					MarketplaceTests.Pump(ide, () => ext.files.Count == 2);
				}
				finally
				{
					global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = dialog;
					System.IO.File.Delete(PickedFile.File);
				}
				Assert.Equal(name, ext.files[1].filename);
				Assert.Equal("function more_run() {}", System.IO.File.ReadAllText(System.IO.Path.Combine(folder, name)));
			});
		}

		/// <summary>The open-file dialog the program's file system makes: the user picks File.</summary>
		private sealed class PickedFile : global::Core.CoreOS.FileAPI.IOpenFileDialog
		{
			public static string File;
			public string InitialDirectory { get; set; }
			public bool MultiSelect { get; set; }
			public bool SelectFolder { get; set; }
			public string Title { get; set; }
			public bool AppsAsFolder { get; set; }
			public bool ShowNewFolder { get; set; }
			public Func<string> FindInitialDirectoryStrategy { get; set; }
			public List<Tuple<string, string>> Filters { get; set; } = new List<Tuple<string, string>>();
			public void ShowDialog(global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete, global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror) => _oncomplete(new List<string> { File }, null);
		}

		// a right-button drag on the workspace's empty right, _by to the left and _up upwards
		private static void PanWorkspace(IdeBundles _ide, int _by, int _up = 0)
		{
			foreach (var (x, y, buttons) in new[] { (1010, 100 + _up, eMouseButtons.None), (1010, 100 + _up, eMouseButtons.Right), (1010 - _by / 2, 100 + _up / 2, eMouseButtons.Right), (1010 - _by, 100, eMouseButtons.Right), (1010 - _by, 100, eMouseButtons.None) })
			{
				_ide.Desk.Manager.HandleMouse(x, y, buttons);
				_ide.Layout();
			}
		}

		// The extension's "+" opens its menu, whose Add File adds the file picked; the new file's row
		// double-clicked opens its window, whose "+" menu's Add Function gives it a function (all by mouse).
		[Fact]
		public void TheAddButtonsMenusAddAFileAndAFunction()
		{
			WithEditor((ide, module, ext) =>
			{
				PickedFile.File = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solbetec-" + Guid.NewGuid().ToString("N") + ".js");
				System.IO.File.WriteAllText(PickedFile.File, "function more_run() {}");
				var dialog = global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog;
				global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = new PickedFile();
				try
				{
					ide.Click(Find<Window>(ide, "extEditorMainExtensionWindow").UserButton);
					ide.Click(Find<MenuEntry>(ide, Language.GetString("ExtensionEditor_AddFile")));
					MarketplaceTests.Pump(ide, () => ext.files.Count == 2);
				}
				finally
				{
					global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = dialog;
					System.IO.File.Delete(PickedFile.File);
				}
				var file = ext.files[1];
				Assert.Equal(System.IO.Path.GetFileName(PickedFile.File), file.filename);

				var rows = new List<GUIBase>();
				Find<ListBox>(ide, "extEditorExtensionList").FindGadgets(typeof(Label), rows);
				GUIBase row = rows.Single(_r => _r.Tag == file);
				ide.Click(row);
				ide.Click(row);
				MarketplaceTests.Pump(ide, () => Find<Window>(ide, "extEditorFilePropResWindow") != null);
				// (the file's window opens beside the extension's, past the desktop's right edge: the workspace dragged left)
				PanWorkspace(ide, 640);
				ide.Click(Find<Window>(ide, "extEditorFilePropResWindow").UserButton);
				ide.Click(Find<MenuEntry>(ide, Language.GetString("ExtensionEditor_AddFunction")));

				var function = Assert.Single(file.functions);
				Assert.Equal("ext_tools_Function1", function.name);

				// the new function's window (beside the file's): the workspace pans to it (its animation
				// ticked as the IDE's loop does) and its Add Argument is clicked on the 1024-wide desktop
				MarketplaceTests.Pump(ide, () =>
				{
					SolbeTec.GUI.Animation.AnimationManager.Tick();
					var r = Find<Button>(ide, "extEditorFunctionPropAddArgument")?.AbsoluteContentRect;
					return r != null && r.w > 0 && r.x >= 0 && r.right <= 1024;
				});
				ide.Click(Find<Button>(ide, "extEditorFunctionPropAddArgument"));
				Assert.Equal(new[] { 1 }, function.args);
			});
		}
	}
}
