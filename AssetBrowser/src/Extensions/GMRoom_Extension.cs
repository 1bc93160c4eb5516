/*
 * Gives rooms an info icon: the project's first room gets its own icon, and every other room gets
 * a room-order icon shown only on hover. Clicking either icon opens the room manager for that
 * room. Double-click is never handled here.
 */
using System;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

class GMRoom_Extension : IAssetExtension
{
    public Type ResourceType
    {
        get { return typeof(GMRoom); }
    }

    public bool DoubleClickFunction(ResourceBase _resId)
    {
        return false;
    }

    public IconParams InfoIconStyle(ResourceBase resId)
    {
        // A room without a project gets no icon, because null is returned.
        IconParams iconParams = null;

        GMProject proj = resId.project;
        if (proj != null)
        {
            iconParams = new IconParams();

            if (proj.FirstRoom == resId)
            {
                iconParams.StyleName = "ab_first_room_icon";
            }
            else
            {
                iconParams.StyleName = "ab_tree_room_order_icon";
                iconParams.ShowOnHover = true;
            }

            iconParams.ClickAction = (_caller) =>
            {
                _caller.OpenRoomManagerWindow(resId);
            };
        }

        return iconParams;
    }
}
