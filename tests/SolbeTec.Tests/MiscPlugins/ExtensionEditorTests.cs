using System;
using System.Collections.Generic;
using System.Linq;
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
		private static void WithEditor(Action<IdeBundles, ExtensionEditorModule, GMExtension> _test)
		{
			MarketplaceTests.WithProject((ide, project) =>
			{
				using var gadgets = MarketplaceTests.RegisterPluginGadgets();
				ExtensionEditorModule.PluginInitialised();
				// the signed-in user the account manager holds after a sign-in (offline; their
				// licence grants no platform)
				SolbeTec.IDE.UserManager.A(new SolbeTec.User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null));
				try
				{
					var ext = new GMExtension { name = "ext_tools" };
					var file = new GMExtensionFile { filename = "tools.js", kind = 5 };
					var function = new GMExtensionFunction { name = "tools_run", kind = 5, returnType = 2, argCount = 2 };
					function.args = new ResourceList<int> { 1, 2 };
					file.functions.Add(function);
					ext.files.Add(file);
					file.parent = ext;
					project.Project.AddResource(ext);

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
	}
}
