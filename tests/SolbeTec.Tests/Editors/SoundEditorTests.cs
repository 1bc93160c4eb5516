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
	/// The sound editor plugin loaded by the plugin manager: its editor and its mixer opened on a
	/// sound of an open project by their create commands.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class SoundEditorTests
	{
		/// <summary>A sound with its file in the project, opened by _command.</summary>
		private static (GMSound, Window) Open(GuiDesk _desk, IdeProject _project, string _command)
		{
			var sound = new GMSound { name = "snd_hit" };
			Assert.True(_project.Project.AddResourceToProject(sound, _project.Project, true, true));
			Directory.CreateDirectory(Path.Combine(_project.Dir, "sounds", "snd_hit"));
			File.WriteAllBytes(Path.Combine(_project.Dir, "sounds", "snd_hit", "snd_hit.wav"), new byte[44]);
			sound.SetSoundPath(".wav");
			Command.execute(_command, (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sound });
			return (sound, Assert.IsType<Window>(_desk.Manager.ActiveWindow ?? _desk.Manager.ActiveGadget?.GetParentWindow()));
		}

		[Fact]
		public void VolumeAndCompressionEditedInTheSoundEditorAreSavedToTheSoundsYy()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (_, window) = Open(desk, project, "open_sound_editor");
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
			});
		}

		[Fact]
		public void TheMixerListsASoundAndPlaysAndStopsItThroughTheAudioEngine()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Sound.SoundDeviceManager.Initialise();
				var (_, window) = Open(desk, project, "open_sound_mixer");

				Assert.Equal("snd_hit", window.FindGadget<Label>("sound_name").Caption);
				var play = window.FindGadget<Button>("play_button");
				play.ClickButton();
				Assert.Contains("pause", play.Icon);
				window.FindGadget<Button>("stop_button").ClickButton();
				Assert.Contains("play", play.Icon);
				window.Close(eWindowCloseReason.Cancel);
			});
		}
	}
}
