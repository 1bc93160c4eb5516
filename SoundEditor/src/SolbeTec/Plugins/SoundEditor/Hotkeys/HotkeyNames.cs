/*
 * Holds constant string identifiers for the sound editor's hotkeys: one uses a dotted prefix, the
 * rest are plain spaced phrases.
 */
namespace SolbeTec.Plugins.SoundEditor.Hotkeys
{
	public static class HotkeyNames
	{
		public const string PlaySound = "SoundEditor.Play";
		
		public const string LoopSound = "Loop Sound";
		
		public const string Rewind = "Rewind";
		
		public const string MuteSound = "Mute Sound";

		public const string OpenSoundMixer = "Open Sound Mixer";
	}
}
