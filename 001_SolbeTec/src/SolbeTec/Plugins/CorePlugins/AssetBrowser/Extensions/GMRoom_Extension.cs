/*
 * Gives rooms in the asset browser an info icon that opens the room manager window for that room
 * when clicked. Double-click is left unhandled.
 */
using System;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class GMRoom_Extension : IAssetExtension
    {
        #region Implementation of IAssetExtension

        public Type ResourceType
        {
          get
          {
            return typeof(GMRoom);
          }
        }

        public bool DoubleClickFunction(IdReference _resId)
        {
            return false;
        }

        public IconParams InfoIconStyle(IdReference resId)
        {
            // The room's project is resolved through null-conditional steps; if any link is
            // missing, the method returns null.
            GMProject project = resId.resource?.project?.resource as GMProject;
            IconParams iconParams = null;
            if ( project != null )
            {
                iconParams = new IconParams(){ClickAction = _caller => _caller.OpenRoomManagerWindow(resId)};
                // The project's first room gets a fixed marker icon. Every other room gets a
                // room-order icon that is shown only on hover.
                if ( project.FirstRoom == resId )
                {
                    iconParams.StyleName = "ab_first_room_icon";
                }
                else
                {
                    iconParams.StyleName = "ab_tree_room_order_icon";
                    iconParams.ShowOnHover = true;
                }
            }
            return iconParams;
        }
        #endregion // IAssetExtension Members
    }
}
