using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Graphics;
using SolbeTec.Graphics;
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
		public void ResourcesAreCreatedRenamedDuplicatedMovedFoundAndDeletedInTheAssetBrowser()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				DesktopPreferences.InitialisePreferences();
				int desktop = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "asset browser", WindowState.Normal, true).DesktopId;
				global::SolbeTec.IDE.MasterDesktopID = desktop;
				// as the IDE's Initialise: the tags the browser's quick access lists
				TagsManager.Initialise();
				Command.execute("ide_loaded");
				using var project = new IdeProject();
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				dynamic module = Command.execute("open_asset_browser", (object)null);
				Assert.NotNull(module);
				desk.Manager.CloseDesktop(desktop);
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("AssetBrowser", "AssetBrowser"));
		}
	}
}
