/*
 * Copies one view element of a room into a view model owned by the given room. Every attribute
 * must be present, and the integer attributes must parse. A missing attribute throws
 * NullReferenceException, and a non-numeric one throws FormatException. The name of the followed
 * object is passed back through objName and is not stored on the model, so the caller has to
 * resolve it.
 */
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    /// <summary>
    /// A class to represent a resource in a .gmx project file.
    /// </summary>

    //these are actually part of the room.
    internal sealed class GMRView
    {
        internal static GMRView_Model ReadFromXmlNode(XmlNode _n, GMRoom_View _room, out string objName)
        {
            // Passing the room at creation makes the view belong to that room.
            GMRView_Model view = (GMRView_Model)IDE.ModelManager.CreateObject<GMRView_Model>("GMRView", _room);

            view.visible        = GMXHelper.GetBoolean(_n.Attributes["visible"].Value);
            objName             = _n.Attributes["objName"].Value;
            // The view fields give the area seen in the room, the port fields give where that area
            // is shown, and the border and speed fields are copied unchanged.
            view.xview          = System.Convert.ToInt32(_n.Attributes["xview"].Value);
            view.yview          = System.Convert.ToInt32(_n.Attributes["yview"].Value);
            view.wview          = System.Convert.ToInt32(_n.Attributes["wview"].Value);
            view.hview          = System.Convert.ToInt32(_n.Attributes["hview"].Value);
            view.xport          = System.Convert.ToInt32(_n.Attributes["xport"].Value);
            view.yport          = System.Convert.ToInt32(_n.Attributes["yport"].Value);
            view.wport          = System.Convert.ToInt32(_n.Attributes["wport"].Value);
            view.hport          = System.Convert.ToInt32(_n.Attributes["hport"].Value);
            view.hborder        = System.Convert.ToInt32(_n.Attributes["hborder"].Value);
            view.vborder        = System.Convert.ToInt32(_n.Attributes["vborder"].Value);
            view.hspeed         = System.Convert.ToInt32(_n.Attributes["hspeed"].Value);
            view.vspeed         = System.Convert.ToInt32(_n.Attributes["vspeed"].Value);

            return view;
        }
    }
}
