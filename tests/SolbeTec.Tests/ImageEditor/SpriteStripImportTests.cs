using System;
using System.IO;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.ImageEditor
{
	[Collection("CoreOS SDL")]
	public class SpriteStripImportTests
	{
		const uint Red = 0xff0000ff, Green = 0xff00ff00, Blue = 0xffff0000;

		// The sprite editor's "import strip": the strip dialog on a PNG, its fields set and OK pressed;
		// the editor hands the dialog's result to the sprite's adapter, which cuts the frames.
		[Fact]
		public void A_strip_accepted_in_the_strip_dialog_becomes_the_sprite_frames()
		{
			using var desk = new GuiDesk();
			IdeProject.SetUpIde();
			using var project = new IdeProject();
			// the sprite's adapters come with the image editor plugin's assembly, found by the scan at ide_loaded
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SolbeTec.Plugins.SpriteEditor.SpriteEditorEntryPoint).TypeHandle);
			SolbeTec.Tests.IDE.IdeSetUp.ScanResources();
			// the dialog's number fields are views of the IDE's code editor
			Directory.CreateDirectory(Path.Combine(project.Dir, "prefs"));
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Initialise(Path.Combine(project.Dir, "prefs"));
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(SolbeTec.TextEditor.GMLPreferences));
			SolbeTec.TextEditor.TextEditorManager.Initialise();
			try
			{
			var sprite = (GMSprite)project.Project.FindResourceByName("spr_enemy", typeof(GMSprite));
			string png = Path.Combine(project.Dir, "strip.png");
			var pixels = new uint[48 * 16];
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = new[] { Red, Green, Blue }[i % 48 / 16];
			File.WriteAllBytes(png, TelvoTia.GetBinaryPNG(48, 16, pixels));

			var dialog = new StripImportDialog(png);
			dialog.OnResult.DoEveryTime((StripImportParams _params) => sprite.adapter<GMSpriteAdapter>().ImportImageStrip(png, _params, false));
			dialog.FindGadget<NumericTextBox>("NumFrames", true).Value = 3;
			dialog.FindGadget<NumericTextBox>("FramesPerRow", true).Value = 3;
			dialog.FindGadget<NumericTextBox>("FrameWidth", true).Value = 16;
			dialog.Accept();

			Assert.Equal(3, sprite.frames.Count);
			Assert.Equal(16, sprite.width);
			Assert.Equal(new[] { Red, Green, Blue }, sprite.frames.Select(_f =>
				_f.GetCompositeImage().adapter<GMSpriteBitmapAdapter>().ImageRef.ReadRaw[0]).ToArray());
			}
			finally
			{
				SolbeTec.TextEditor.TextEditorManager.Quit();
			}
		}
	}
}
