/*
 * Captures one desktop window's id, position, size and state, writes them as attributes of one XML
 * element and reads them back, and can move a live desktop back to the stored place. Either
 * constructor fills the fields: from a live desktop, or left at defaults for LoadLayout to
 * overwrite. SaveLayout and LoadLayout must be given the same node name, since LoadLayout ignores
 * any other.
 */
using System;
using System.Globalization;
using System.Xml;
using Core.CoreOS.Graphics;
using SolbeTec.Graphics;

namespace SolbeTec.User.UserPrefs
{
    /// <summary>
    /// Where a desktop (an OS window of the IDE) was, saved into a layout file: its id, place, size
    /// and state; ApplyDesktopInfo puts a desktop back there.
    /// </summary>
    public class DesktopInfo
    {
        /// <summary>
        /// Element name used by both SaveLayout and LoadLayout; fixed at construction.
        /// </summary>
        private readonly string xmlNodeName;

        /// <summary>
        /// Stays -1 unless the desktop constructor or a loaded "id" attribute sets it.
        /// </summary>
        public int id = -1;
        public int x;
        public int y;
        public int width;
        public int height;
        public WindowState state = WindowState.Normal;

        /// <summary>
        /// Constructor to use when deserializing (then LoadLayout).
        /// </summary>
        public DesktopInfo(string _xmlNodeName = "Desktop")
        {
            xmlNodeName = _xmlNodeName;
        }

        /// <summary>
        /// Takes the desktop's place now, under _id.
        /// </summary>
        public DesktopInfo(Desktop _desktop, int _id, string _xmlNodeName = "Desktop")
            : this(_xmlNodeName)
        {
            id = _id;
            x = _desktop.X;
            y = _desktop.Y;
            width = _desktop.Width;
            height = _desktop.Height;
            state = _desktop.WindowState;
        }

        //---------------------------------------------------------------------------
        public void ApplyDesktopInfo(Desktop _desktop)
        {
            if (_desktop == null)
                return;
            // Going back to Normal first makes the position and size land on the restored bounds;
            // the saved state is applied last, on top of them.
            _desktop.WindowState = WindowState.Normal;
            _desktop.SetPosition(x, y);
            // Clamped to at least 1: a layout read with no width attribute leaves width at 0,
            // which becomes 1 here.
            _desktop.SetSize(Math.Max(1, width), Math.Max(1, height));
            _desktop.WindowState = state;
        }

        //---------------------------------------------------------------------------
        public XmlElement SaveLayout(XmlDocument _xmlDoc, XmlElement _currentNode)
        {
            XmlElement node = _xmlDoc.CreateElement(xmlNodeName);
            _currentNode.AppendChild(node);

            // Invariant culture keeps locale formatting out of the digits, so LoadLayout's
            // invariant parse reads them back on any machine.
            node.SetAttribute("id", id.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("x", x.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("y", y.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("width", width.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("height", height.ToString(CultureInfo.InvariantCulture));
            // Written as the enum member name, which Enum.TryParse in LoadLayout accepts.
            node.SetAttribute("state", state.ToString());
            return node;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Reads a node SaveLayout wrote; a node of another name leaves everything as it is and
        /// gives null.
        /// </summary>
        public XmlNode LoadLayout(XmlNode _currentNode)
        {
            if (_currentNode == null || _currentNode.Name != xmlNodeName)
                return null;

            // Attributes may come in any order; unknown names are skipped and missing ones leave
            // the field as it was.
            foreach (XmlAttribute attr in _currentNode.Attributes)
            {
                string v = attr.Value;
                switch (attr.Name)
                {
                    // A value that fails to parse still overwrites the field: int.TryParse writes
                    // 0 on failure, so a bad id becomes 0 rather than staying -1, and
                    // Enum.TryParse likewise sets state to the enum's zero value.
                    case "id": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out id); break;
                    case "x": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out x); break;
                    case "y": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out y); break;
                    case "width": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out width); break;
                    case "height": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out height); break;
                    case "state": Enum.TryParse(v, out state); break;
                }
            }
            return _currentNode;
        }
    }
}
