/*
 * Adds tile-layer handling to the room-layer inspector. Its preview gadget is a tile-editing input
 * display that shows the layer's tileset and draws an empty background. Items that are not tile
 * layers get no preview.
 */
using System;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Plugins.RoomEditor.TileEditing;



namespace SolbeTec.Plugins.RoomEditor;

class TileLayerInspectorExt : RoomLayerBaseInspectorExt
{
    public override Type SupportedType => typeof(GMRTileLayer);

    public override bool HasPreviewGadget => true;

    public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
    {
        if (_item is GMRTileLayer tileLayer)
        {
            GMTileSet tileset = tileLayer.tilesetId;
            return new RoomEditor_TileEditing_InputDisplay() { StyleName = "inspector_preview_gadget", DrawEmptyBG = true, TileSet= tileset };
        }

        return null;
    }
}
