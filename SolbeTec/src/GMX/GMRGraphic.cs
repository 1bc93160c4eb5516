/*
 * Turns a room tile element into a graphic model owned by the given room. The graphic's depth and
 * sprite name are handed back through out parameters. Every attribute is read, and a missing one
 * throws NullReferenceException.
 */
using System;
using System.Globalization;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    //these are actually part of the room.
    internal sealed class GMRGraphic
    {
        internal static GMRGraphic_Model ReadFromXmlNode(XmlNode _n, GMRoom_View _room, out int _depth, out string _spriteRef)
        {
            GMRGraphic_Model grph = (GMRGraphic_Model)IDE.ModelManager.CreateObject<GMRGraphic_Model>("GMRGraphic", _room);
            _spriteRef = _n.Attributes["bgName"].Value;
            grph.name = _n.Attributes["name"].Value;
            float scaleX = Convert.ToSingle(_n.Attributes["scaleX"].Value, CultureInfo.InvariantCulture.NumberFormat);
            float scaleY = Convert.ToSingle(_n.Attributes["scaleY"].Value, CultureInfo.InvariantCulture.NumberFormat);
            int w = Convert.ToInt32(_n.Attributes["w"].Value);
            int h = Convert.ToInt32(_n.Attributes["h"].Value);
            grph.x = Convert.ToInt32(_n.Attributes["x"].Value);
            grph.y = Convert.ToInt32(_n.Attributes["y"].Value);

            // The drawn size is scaled and rounded down; for example, w 10 with scaleX 0.25 gives
            // 2.
            grph.w = (int)Math.Floor((double)(w * scaleX));
            grph.h = (int)Math.Floor((double)(h * scaleY));

            grph.u0 = Convert.ToInt32(_n.Attributes["xo"].Value);
            grph.v0 = Convert.ToInt32(_n.Attributes["yo"].Value);
            // The source rectangle uses the unscaled size, starting from the xo and yo offsets.
            grph.u1 = w + grph.u0;
            grph.v1 = h + grph.v0;

            uint colBuffer = Convert.ToUInt32(_n.Attributes["colour"].Value);
            // Swaps the lowest and third bytes and keeps the other two; for example, 0x80112233
            // becomes 0x80332211.
            grph.colour = new Colour((uint)(((int)colBuffer & 0xFF00FF00) | ((colBuffer & 0xFF0000) >> 16)  | ((colBuffer & 0xFF) << 16)));

            // The depth is only passed out and is not stored on the model.
            _depth = Convert.ToInt32(_n.Attributes["depth"].Value);

            return grph;
        }

    }
}
