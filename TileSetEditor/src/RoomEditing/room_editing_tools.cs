/*
 * Plain data holders describing room-editing tools: a toolbar button and a keyboard shortcut, each
 * pairing naming or layout strings with a callback delegate and a flag.
 */
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.TileSetEditor.RoomEditing;

public class ToolButton
{
	public string ToolType;
	public string HotkeyName { get; init; }
	public string Style;
	public string LayoutID;
	public ButtonStateChange Callback;
	public bool Toggle;
}

public class ToolKeyboardShortcut
{
	public string ShortcutName = "";
	public string ShortcutGroup = "";
	public string KeyboardShortcut;
	public string MenuEntryLocalisationCaption;
	public ToolKeyboardShortcutCallback Callback;
	public bool AutoActivateTool;
}
