using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Graphics;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The asset browser plugin loaded by the plugin manager beside the IDE's skin and strings, opened
	/// by its open command on an opened project, and the project's resources managed there.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class AssetBrowserTests
	{
		[Fact]
		public void ResourcesAreCreatedInAFolderRenamedMovedDuplicatedFoundAndDeletedInTheAssetBrowser()
		{
			SolbeTec.Tests.AssetBrowser.AssetBrowserWindowsTests.Browser((desk, module, project, frame) =>
			{
				dynamic tree = module.AssetTree;
				Func<string, ResourceBase> find = _name => project.Project.FindResourceByName(_name);

				// a folder, and a script created in it
				tree.AddNewResource(IDEAssetData.GetData<GMFolder>(), null, false);
				frame();
				var folder = (GMFolder)Assert.Single(tree.SelectedAssets);
				tree.SelectResourceNode(folder);
				frame();
				tree.AddNewResource(IDEAssetData.GetData<GMScript>(), tree.SelectedViewItem, false);
				frame();
				var script = (GMScript)Assert.Single(tree.SelectedAssets);
				Assert.Same(folder, script.parent);

				// renamed in its node's edit box
				Command.execute("ab_rename_resource");
				frame();
				// the node being renamed (the tree's own record of it) and its label's edit box
				dynamic renaming = ((GUIBase)tree).GetType().GetField("m_renamingNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tree);
				TextBox edit = renaming.LabelEditTextBox;
				edit.Text = "scr_renamed";
				edit.OnInputComplete.Throw(edit.Text);
				frame();
				Assert.Equal("scr_renamed", script.name);

				// dragged with the mouse and let go where nothing takes it (below the window), it stays
				tree.AddNewResource(IDEAssetData.GetData<GMFolder>(), null, false);
				frame();
				var other = (GMFolder)Assert.Single(tree.SelectedAssets);
				tree.SelectResourceNode(script);
				frame();
				// the tree's row gadgets (the plugin's node type, reached by name)
				var pool = new List<GUIBase>();
				((GUIBase)tree).FindGadgets(ref pool, _g => _g.GetType().Name == "FAssetTreeNode");
				Func<ResourceBase, GUIBase> row = _res => pool.First(_n => ((dynamic)_n).ViewItem?.ResId == _res);
				rect window = ((GUIBase)tree).GetParentWindow().AbsoluteContentRect;
				desk.Drag(row(script), window.x + window.w / 2, window.bottom + 20);
				frame();
				Assert.Same(folder, script.parent);
				// and onto the second folder's node, it moves there
				rect target = row(other).AbsoluteContentRect;
				desk.Drag(row(script), target.x + target.w / 2, target.y + target.h / 2);
				frame();
				Assert.Same(other, script.parent);

				// duplicated
				Command.execute("ab_duplicate_resource");
				frame();
				var copy = Assert.IsType<GMScript>(Assert.Single(tree.SelectedAssets));
				Assert.NotSame(script, copy);
				Assert.Same(other, copy.parent);

				// searched by name: fewer rows, the match among them
				int rows = tree.ItemCount;
				var search = ((GUIBase)tree).GetParentWindow().FindGadget<TextBox>("search_text");
				search.Text = copy.name;
				search.OnDelayedTextChanged.Throw(copy.name);
				frame();
				Assert.InRange((int)tree.ItemCount, 1, rows - 1);

				// the copy deleted
				Command.execute("ab_delete_resource");
				SpriteEditorTests.Top<ConfirmDialog>(desk).Button_Yes.OnButtonClick.Throw();
				var scripts = ResourcesHelper.RetrieveResourceListByType<GMScript>().ToList();
				Assert.Contains(script, scripts);
				Assert.DoesNotContain(copy, scripts);
			});
		}

		[Fact]
		public void AnImageFileDroppedOnTheWindowIsImportedAsASprite()
		{
			SolbeTec.Tests.AssetBrowser.AssetBrowserWindowsTests.Browser((desk, module, project, frame) =>
			{
				string png = System.IO.Path.Combine(project.Dir, "..", "spr_dropped.png");
				System.IO.File.WriteAllBytes(png, TelvoTia.GetBinaryPNG(8, 8, Enumerable.Repeat(0xFF0000FFu, 64).ToArray()));
				// the file dropped on the tree: SDL's drop events, at the mouse (put on the tree), as the desktop's
				// window gets them; then a frame of the main loop
				frame();
				Desktop desktop = desk.Manager.GetDesktop(WindowManager.CurrentDesktopID);
				rect tree = ((GUIBase)module.AssetTree).AbsoluteContentRect;
				uint id = (uint)desktop.WindowDetails.WindowId;
				SDL2.SDL.SDL_WarpMouseInWindow(SDL2.SDL.SDL_GetWindowFromID(id), (int)(tree.x + tree.w / 2), (int)(tree.y + tree.h / 2));
				foreach (var type in new[] { SDL2.SDL.SDL_EventType.SDL_DROPBEGIN, SDL2.SDL.SDL_EventType.SDL_DROPFILE, SDL2.SDL.SDL_EventType.SDL_DROPCOMPLETE })
				{
					var e = new SDL2.SDL.SDL_Event { type = type };
					e.drop.windowID = id;
					if (type == SDL2.SDL.SDL_EventType.SDL_DROPFILE)
						e.drop.file = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUTF8(png);
					SDL2.SDL.SDL_PushEvent(ref e);
				}
				global::Core.CoreOS.System.SystemPlatform.Update();
				desktop.DoUpdate();
				desk.Manager.DispatchEvents();
				// the import's question answered (the sprite's adapter comes with the image editor plugin)
				SpriteEditorTests.Top<ConfirmDialog>(desk).Button_Yes.OnButtonClick.Throw();
				frame();
				Assert.Contains("spr_dropped", ResourcesHelper.RetrieveResourceListByType<GMSprite>().Select(_s => _s.name));
				System.IO.File.Delete(png);
			}, ("ImageEditor", "ImageEditor"));
		}
	}
}
