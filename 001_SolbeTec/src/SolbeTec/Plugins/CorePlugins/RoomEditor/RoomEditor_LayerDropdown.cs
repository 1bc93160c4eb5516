/*
 * Delegate type for handlers asked to delete the contents nodes of the given layer.
 */
using System.Xml.Serialization;
using SolbeTec.Localisation;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Graphics.Sprites;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Core;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public delegate void DeleteContentsNodes(GMRLayer _selectedLayer);
}
