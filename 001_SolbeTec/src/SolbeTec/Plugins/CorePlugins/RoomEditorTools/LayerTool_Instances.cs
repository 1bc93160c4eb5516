/*
 * Delegates for passing on a tool's keyboard shortcut with a callback that later receives the
 * tool, and for reporting a tile value along with whether the mouse was released.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Menu;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Localisation;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
    public delegate void ReceivedToolKeyboardShortcut(IRoomEditorTool _tool, bool _autoactivate, ToolKeyboardShortcutCallback _callback);
    public delegate void ToolKeyboardShortcutCallback(object _tool);
    public delegate void TileValue(uint _tileValue, bool _mouseup);
}
