using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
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
	/// The sound editor plugin loaded by the plugin manager, opened on a sound of an open project by
	/// its create command, the sound's volume and compression changed in it and the project saved.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class SoundEditorTests
	{
		[Fact]
		public void VolumeAndCompressionEditedInTheSoundEditorAreSavedToTheSoundsYy()
		{
			using var desk = new GuiDesk();
			using var plugin = new EditorPlugin("SoundEditor", desk);
			using var project = new IdeProject();
			var sound = new GMSound { name = "snd_hit" };
			Assert.True(project.Project.AddResourceToProject(sound, project.Project, true, true));
			Directory.CreateDirectory(Path.Combine(project.Dir, "sounds", "snd_hit"));
			File.WriteAllBytes(Path.Combine(project.Dir, "sounds", "snd_hit", "snd_hit.wav"), new byte[44]);
			sound.SetSoundPath(".wav");

			Command.execute("open_sound_editor", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sound });
			var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
			window.FindGadget<Slider>("VolumeSlider").OnSliderChangeComplete.Throw(0.25f);
			var radio = window.FindGadget<SolbeTec.GUI.Gadgets.Radio.RadioGroup>("compression_radio");
			radio.SelectedIndex = (int)eGMSoundCompression.Compressed;
			radio.OnValueChanged.Throw(radio.ValueToString());

			var done = new ManualResetEventSlim();
			bool ok = false;
			project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
			Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");
			var yy = JObject.Parse(File.ReadAllText(Path.Combine(project.Dir, "sounds", "snd_hit", "snd_hit.yy")));
			Assert.Equal(0.25f, (float)yy["volume"]);
			Assert.Equal((int)eGMSoundCompression.Compressed, (int)yy["compression"]);
			window.Close(eWindowCloseReason.Cancel);
		}
	}
}
