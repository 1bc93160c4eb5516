using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.Tests.MiscPlugins;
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
		/// <summary>A sound with its file in the project (_file, else an empty .wav), opened by _command.</summary>
		private static (GMSound, Window, object) Open(GuiDesk _desk, IdeProject _project, string _command, string _name = "snd_hit", string _file = null)
		{
			var sound = AddSound(_project, _name, _file);
			object module = Command.execute(_command, (IReadOnlyList<ResourceBase>)new List<ResourceBase> { sound });
			return (sound, Assert.IsType<Window>(_desk.Manager.ActiveWindow ?? _desk.Manager.ActiveGadget?.GetParentWindow()), module);
		}

		/// <summary>A sound with its file in the project (_file, else an empty .wav).</summary>
		internal static GMSound AddSound(IdeProject _project, string _name, string _file = null)
		{
			var sound = new GMSound { name = _name };
			Assert.True(_project.Project.AddResourceToProject(sound, _project.Project, true, true));
			Directory.CreateDirectory(Path.Combine(_project.Dir, "sounds", _name));
			File.WriteAllBytes(Path.Combine(_project.Dir, "sounds", _name, _name + Path.GetExtension(_file ?? ".wav")), _file == null ? new byte[44] : File.ReadAllBytes(_file));
			sound.SetSoundPath(Path.GetExtension(_file ?? ".wav"));
			return sound;
		}

		[Fact]
		public void VolumeAndCompressionEditedInTheSoundEditorAreSavedToTheSoundsYy()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (_, window, _) = Open(desk, project, "open_sound_editor");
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
			public void ShowDialog(global::Core.CoreOS.FileAPI.FileOpCompleteCallback _oncomplete, global::Core.CoreOS.FileAPI.FileOpErrorCallback _onerror) => _oncomplete(File, null);
		}

		/// <summary>A second of 8 kHz 16-bit mono PCM (a tone), as a .wav file.</summary>
		private static byte[] Wav()
		{
			var stream = new MemoryStream();
			using (var w = new BinaryWriter(stream))
			{
				w.Write("RIFF"u8.ToArray()); w.Write(36 + 16000); w.Write("WAVEfmt "u8.ToArray());
				w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
				w.Write("data"u8.ToArray()); w.Write(16000);
				for (int i = 0; i < 8000; i++)
					w.Write((short)(Math.Sin(i * 0.2) * 8000));
			}
			return stream.ToArray();
		}

		[Fact]
		public void AWavPickedInTheSoundEditorIsCopiedIntoTheSoundAtFullVolume()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				var (sound, window, _) = Open(desk, project, "open_sound_editor");
				byte[] wav = Wav();
				PickedFile.File = Path.Combine(project.Dir, "tone.wav");
				File.WriteAllBytes(PickedFile.File, wav);
				var dialog = global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog;
				global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = new PickedFile();
				try
				{
					// a sound whose file is not there yet
					sound.SetSoundPath(".ogg");
					sound.volume = 0.5f;
					window.FindGadget<Button>("OpenSoundButton").ClickButton();
					Assert.True(SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return sound.soundFile.EndsWith(".wav"); }, 10000), "not imported");
					Assert.Equal(1f, sound.volume);
					Assert.Equal(wav, File.ReadAllBytes(Path.Combine(project.Dir, "sounds", "snd_hit", "snd_hit.wav")));
				}
				finally
				{
					global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = dialog;
				}
				window.Close(eWindowCloseReason.Cancel);
			});
		}

		[Fact]
		public void AGroupChosenInTheMixerListsItsSoundAndTheGroupsGainSetsTheSoundsVolume()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Sound.SoundDeviceManager.Initialise();
				var (sound, window, _) = Open(desk, project, "open_sound_mixer");
				var group = new GMAudioGroup { name = "audiogroup_sfx" };
				Assert.True(project.Project.AddResourceToProject(group, project.Project, true, true));
				sound.audioGroupId = group;

				window.FindGadget<Button>("add_group").ClickButton();
				var combos = new List<GUIBase>();
				window.FindGadgets(ref combos, _g => _g.LayoutID?.Name == "group_list");
				var combo = Assert.IsType<ComboBox>(combos.Last());
				combo.SelectionListBox.SelectListItem(combo.SelectionListBox.Items.ToList().FindIndex(_i => _i.Tag == group), true);
				GUIBase column = combo;
				while (column.LayoutID?.Name != "soundmixer_group")
					column = column.FocusParent;
				Assert.Equal("snd_hit", column.FindGadget<Label>("sound_name").Caption);

				column.FindGadget<Slider>("group_volume").OnSliderChangeComplete.Throw(0.5f);
				Assert.Equal(0.5f, sound.volume);
				desk.Manager.PostLayout();
				window.Close(eWindowCloseReason.Cancel);
			});
		}

		// The sound editor's play button, pressed with the mouse, plays the sound through the audio engine to its end,
		// which the editor shows; a press on its volume slider sets the sound's gain in the engine.
		[Fact]
		public void ASoundPlayedFromTheSoundEditorPlaysToItsEndAndItsVolumeReachesTheAudioEngine()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.IDE.StartAudio();
				// a second of a tone as a .wav, which the play converts into the audio cache (ffmpeg)
				string wav = Path.Combine(project.Dir, "tone.wav");
				File.WriteAllBytes(wav, Wav());
				var (_, window, module) = Open(desk, project, "open_sound_editor", "snd_tone", wav);
				var play = window.FindGadget<Button>("PlaySoundButton");
				ProjectLifeCycleTests.Pump(() => !play.Deactivated);

				// the editor's window on the desktop (in the IDE its workspace tab lays it out), its play button pressed with the mouse
				desk.Manager.AddWindow(window);
				RoomEditorTests.Click(play);
				Assert.Contains("pause", play.Icon);
				// the engine ends it, and the editor shows it stopped
				ProjectLifeCycleTests.Pump(() => play.Icon.Contains("play"));

				var volume = window.FindGadget<Slider>("VolumeSlider");
				// a press on its bar, left of the thumb (at full volume)
				RoomEditorTests.Click(volume);
				Assert.Equal(0.9f, volume.SliderValue, 3);
				var instance = (SolbeTec.Sound.SoundInstance)module.GetType().GetField("m_soundInstance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(module);
				Assert.Equal(volume.SliderValue, (float)Command.execute("yyal_audio_get_gain", instance.AssetHandle));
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
				var (_, window, _) = Open(desk, project, "open_sound_mixer");

				Assert.Equal("snd_hit", window.FindGadget<Label>("sound_name").Caption);
				var play = window.FindGadget<Button>("play_button");
				play.ClickButton();
				Assert.Contains("pause", play.Icon);
				window.FindGadget<Button>("stop_button").ClickButton();
				Assert.Contains("play", play.Icon);
				// the mixer shows play-state changes after the next layout pass, as a frame of the program runs it
				desk.Manager.PostLayout();
				window.Close(eWindowCloseReason.Cancel);
			});
		}

		/// <summary>The left button pressed at _from, moved to _to and let go there, through the window manager.</summary>
		private static void Drag(WindowManager _manager, (float x, float y) _from, (float x, float y) _to)
		{
			foreach (var (x, y, buttons) in new[] { (_from.x, _from.y, eMouseButtons.None), (_from.x, _from.y, eMouseButtons.Left), (_to.x, _to.y, eMouseButtons.Left), (_to.x, _to.y, eMouseButtons.None) })
			{
				_manager.HandleMouse((int)x, (int)y, buttons);
				_manager.UpdateLayout(1024, 768);
				_manager.PostLayout();
			}
		}

		// The mixer opened on two sounds stacks their controls under the group's header: one sound's volume
		// slider dragged by the mouse to a quarter sets that sound's volume (0..1) alone, and it is saved.
		[Fact]
		public void ASoundsVolumeDraggedInTheMixerChangesThatSoundAloneAndIsSaved()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Sound.SoundDeviceManager.Initialise();
				GMSound first = AddSound(project, "snd_one"), second = AddSound(project, "snd_two");
				Command.execute("open_sound_mixer", (IReadOnlyList<ResourceBase>)new List<ResourceBase> { first, second });
				var window = Assert.IsType<Window>(desk.Manager.ActiveWindow ?? desk.Manager.ActiveGadget?.GetParentWindow());
				desk.Manager.AddWindow(window);
				desk.Manager.UpdateLayout(1024, 768);
				desk.Manager.PostLayout();

				var controls = new List<GUIBase>();
				window.FindGadgets(ref controls, _g => _g.LayoutID?.Name == "volume_slider");
				// the slider of the control (the grid in the group's column) that names snd_two
				static GUIBase Control(GUIBase _g) => _g.parent.LayoutID?.Name == "mixer_column" ? _g : Control(_g.parent);
				var slider = controls.Cast<Slider>().Single(_s => Control(_s).FindGadget<Label>("sound_name").Caption == "snd_two");
				rect r = slider.AbsoluteContentRect;
				float thumb = slider.Thumb.AbsoluteContentRect.w;
				Drag(desk.Manager, (slider.Thumb.AbsoluteContentRect.x + thumb / 2, r.y + r.h / 2), (r.x + thumb / 2 + (r.w - thumb) / 4, r.y + r.h / 2));
				Assert.Equal(0.25f, second.volume, 2);
				Assert.Equal(1f, first.volume);

				var done = new ManualResetEventSlim();
				bool ok = false;
				project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
				Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");
				Assert.Equal(0.25f, (float)JObject.Parse(File.ReadAllText(Path.Combine(project.Dir, "sounds", "snd_two", "snd_two.yy")))["volume"], 2);
				Assert.Equal(1f, (float)JObject.Parse(File.ReadAllText(Path.Combine(project.Dir, "sounds", "snd_one", "snd_one.yy")))["volume"]);
				window.Close(eWindowCloseReason.Cancel);
			});
		}

		// The mixer's only group: its close button, clicked with the mouse, leaves the mixer as it was.
		[Fact]
		public void ALoneMixerGroupsCloseButtonDoesNothing()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Sound.SoundDeviceManager.Initialise();
				var (_, window, _) = Open(desk, project, "open_sound_mixer");
				desk.Manager.AddWindow(window);
				var close = window.FindGadget<Button>("close_group");
				RoomEditorTests.Click(close);
				Assert.Equal("snd_hit", window.FindGadget<Label>("sound_name").Caption);
				Assert.False(window.Closing);
				window.Close(eWindowCloseReason.Cancel);
			});
		}

		// Two groups of the mixer joined by the link button between them: a volume set on one is set on the other.
		[Fact]
		public void TwoMixerGroupsLinkedShareTheirVolume()
		{
			using var desk = new GuiDesk();
			EditorPlugin.Run(() =>
			{
				using var project = new IdeProject();
				SolbeTec.Sound.SoundDeviceManager.Initialise();
				var (_, window, _) = Open(desk, project, "open_sound_mixer");
				window.FindGadget<Button>("add_group").ClickButton();
				window.FindGadget<Button>("add_group").ClickButton();
				var sliders = new List<GUIBase>();
				window.FindGadgets(ref sliders, _g => _g.LayoutID?.Name == "group_volume");
				Assert.True(sliders.Count >= 2);
				window.FindGadget<Button>("link_button").ClickButton();
				((Slider)sliders[0]).OnSliderChangeComplete.Throw(0.25f);
				Assert.Equal(0.25f, ((Slider)sliders[1]).SliderValue);
				window.Close(eWindowCloseReason.Cancel);
			});
		}
	}
}
