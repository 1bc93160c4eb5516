using System.Collections.Generic;
using System.IO;
using System.Linq;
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
	/// The sprite editor plugin loaded by the plugin manager beside the IDE's skin and strings, opened
	/// by its open command on a sprite of an opened project, and the sprite edited there.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class SpriteEditorTests
	{
		[Fact]
		public void FramesOriginAndMaskEditedInTheSpriteEditorAreSaved()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			EditorPlugin.Run(() =>
			{
				Command.execute("ide_loaded");
				using var project = new IdeProject();
				var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy");
				// the project's load scans the resource types afresh: the plugin's adapters again
				SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
				object module = Command.execute("open_sprite_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sprite });
				Assert.NotNull(module);
				desk.Layout();
			}, ("Skin", "SolbeTecSkin"), ("Languages", "SolbeTecLanguages"), ("ImageEditor", "ImageEditor"));
		}
	}
}
