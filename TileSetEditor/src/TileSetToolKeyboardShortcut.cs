/*
 * Holds a shortcut name, its callback, and whether the shortcut also activates the tool.
 */
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.TileSetEditor
{
	public class TileSetToolKeyboardShortcut
	{
		public string KeyboardShortcut;
		public TileSetToolKeyboardShortcutCallback Callback;
		public bool AutoActivateTool;
	}
}
