/*
 * Turns one background entry of a room into a compatibility layer. The layer is added to either
 * the foreground or the background list and is also returned. It reads every attribute eagerly, so
 * a missing attribute throws NullReferenceException. The referenced background name is returned
 * separately, so the caller can resolve it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    //these are actually part of the room.
    internal sealed class GMRBackgroundLayer
    {
        internal static GMRBackgroundLayer_Model ReadFromXmlNode(XmlNode _n, int _index, GMRoom_View _room, List<GMRLayer_Model> _backlayers, List<GMRLayer_Model> _foreLayers, out string _backgroundRef)
        {
            _backgroundRef = _n.Attributes["name"].Value;
			if ( _backgroundRef.Equals("<undefined>") )
			{
				// The literal "<undefined>" means that no background is assigned.
				_backgroundRef = null;
			}
            bool foreground =    GMXHelper.GetBoolean(_n.Attributes["foreground"].Value);
                
            bool visible =       GMXHelper.GetBoolean(_n.Attributes["visible"].Value);
            int x    = Convert.ToInt32(_n.Attributes["x"].Value);
            int y    = Convert.ToInt32(_n.Attributes["y"].Value);
            bool htiled = GMXHelper.GetBoolean(_n.Attributes["htiled"].Value);
            bool vtiled = GMXHelper.GetBoolean(_n.Attributes["vtiled"].Value);
            int hspeed = Convert.ToInt32(_n.Attributes["hspeed"].Value);
            int vspeed = Convert.ToInt32(_n.Attributes["vspeed"].Value);
            bool stretch = GMXHelper.GetBoolean(_n.Attributes["stretch"].Value);

            //only create a background if it's not empty
            if (!string.IsNullOrEmpty(_backgroundRef) || foreground || visible || x != 0 || y != 0 || !htiled || !vtiled || hspeed != 0 || vspeed != 0 || stretch)
            {
                GMRBackgroundLayer_Model layer = (GMRBackgroundLayer_Model)IDE.ModelManager.CreateObject<GMRBackgroundLayer_Model>("GMRBackgroundLayer", _room);

                if (!string.IsNullOrEmpty(_backgroundRef))
                {
                    // For example, background index 2 with reference "bg_sky" is named
                    // "Compatibility_Background_2_bg_sky".
                    layer.name = "Compatibility_" + (foreground ? "Foreground_" : "Background_") + _index + "_" + _backgroundRef;
                }
                else
                {
                    layer.name = "Compatibility_" + (foreground ? "Foreground_" : "Background_") + _index;
                }

                layer.visible = visible;
                layer.x = x;
                layer.y = y;
                layer.htiled = htiled;
                layer.vtiled = vtiled;
                layer.hspeed = hspeed;
                layer.vspeed = vspeed;
                if (string.IsNullOrEmpty(_backgroundRef))
                {
                    // An all-zero colour is set only when there is no reference; otherwise the
                    // colour stays at the model's default.
                    layer.colour = new Colour(0, 0, 0, 0);
                }
                layer.stretch = stretch;

                if (foreground)
                    layer.depth = -2147482000;
                else
                    layer.depth = 2147483600;
                // Each index gets its own depth. Background index 0 gets 2147483500 and index 1
                // gets 2147483400, while foreground index 0 gets -2147482100.
                layer.depth -= 100 * (_index + 1);

                layer.userdefined_depth = true;

                if (foreground)
                    _foreLayers.Add((GMRLayer_Model)layer);
                else
                    _backlayers.Add((GMRLayer_Model)layer);

                return layer;
            }
            return null;
        }
    }
}
