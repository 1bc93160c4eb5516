/*
 * Delegate types for settings change notifications. One passes the full RoomEditorSettings; the
 * other passes only a ToolWidget grid settings value.
 */
using System.Xml.Serialization;

using Core.CoreOS;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layouts;
using SolbeTec.GUI.Menu;
using SolbeTec.GUI.Menu.Built_In_Elements;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Resources;
using SolbeTec.WindowsFormsAdaptor;
using System.Drawing;
using Icon = SolbeTec.GUI.Gadgets.Icon;

namespace SolbeTec.Plugins.CorePlugins
{
    public delegate void OnRoomEditorSettingsChanged(RoomEditorSettings _settings);
    public delegate void OnRoomEditorGridSettingsChanged(ToolWidget.GridSettings _settings);
}
