/*
 * Constant names for font editor hotkeys: add range, open options, regenerate texture.
 */
namespace SolbeTec.Plugins.FontEditor.Hotkeys
{
	public static class HotkeyNames
	{
		public const string AddRange = "Add Range";
		public const string OpenOptions = "Open Options";
		public const string RegenerateFontTexture = "Regenerate Font Texture";
	}
}
