using System.Collections.Generic;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    /// <summary>
    /// Delegate for deleting the content nodes of a layer
    /// </summary>
    public delegate void DeleteContentsNodes( GMRLayer _selectedLayer );

    /// <summary>
    /// Delegate for when the room editor grid settings change
    /// </summary>
    public delegate void OnRoomEditorGridSettingsChanged( GUI.Gadgets.ToolWidget.GridSettings _settings );

    /// <summary>
    /// Delegate for when the room editor settings change
    /// </summary>
    public delegate void OnRoomEditorSettingsChanged( RoomEditorSettings _settings );

    /// <summary>
    /// Delegate for selecting the content nodes of layers
    /// </summary>
    public delegate void SelectContentsNodes( ResourceList<GMRLayer> _selectedLayers, List<ResourceBase> _selectedContents, ResourceBase _scrollToSelection );

    /// <summary>
    /// Identifies one side of either a margin or a padding: four margin sides followed by four
    /// padding sides.
    /// </summary>
    public enum eMarginPadding
    {
        MarginLeft,
        MarginRight,
        MarginTop,
        MarginBottom,
        PaddingLeft,
        PaddingRight,
        PaddingTop,
        PaddingBottom,
    }
}
