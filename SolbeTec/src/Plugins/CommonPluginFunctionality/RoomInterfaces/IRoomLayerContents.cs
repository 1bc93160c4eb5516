using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces
{
    /// <summary>
    /// Specific mechanism for determining the subject of a mouse click. This changes for the
    /// various layer types (since there is no common representation, though we could find one
    /// if this system is used more extensively), so particular editors will sub-class this
    /// class to return the appropriate values.
    /// </summary>
    public interface IRoomLayerContents
    {
        /// <summary>
        /// Lets a layer accept or refuse a room mouse event before the editor handles it.
        /// _anyLayerSelectActive tells the layer whether a layer-select action is under way.
        /// </summary>
        bool AllowRoomMouseEvent(float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive);

        // Find the nearest item to the place the user has clicked
        ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, bool _clearPrevious);

        // Select items in the given area
        List<ResourceBase> SelectItemsInArea(rect _area);

        // Get a list of item bounding rects in the current layer, excluding the given items
        List<rect> GetItemAABounds(List<GMRItem> _exclusions);

        // Check whether controllers are of a type that may be painted to this layer.
        bool CanPaintControllers(List<ResourceBase> _controllers);

        /// <summary>
        /// A paint sequence is preview calls, then PaintControllers, then EndPaintControllers.
        /// </summary>
        void PreviewPaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY);

        /// <summary>
        /// Returns the items that were created. _selectedItems holds the current selection for the
        /// layer to take into account.
        /// </summary>
        List<GMRItem> PaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems);
        void EndPaintControllers();

        // Whenever the mouse hovers over the canvas, this is issued to get content-specific information
        // over the item the mouse hovered over. In the case of objects layer, the item would be the
        // instance of the object. For tile layer, it returns the number of the tile and whether it is a
        // keyframe
        void GetLayerStatusInfo(float _mouseX, float _mouseY, out string _localisedcaption, out string[] _localisedarguments);
    }
}
