/*
 * Captures one dock container's layout and round-trips it through an XML element. The runtime
 * constructor copies state, type, id, orientation and active tab from a DockContainer, then takes
 * the parent window's edges and size for floating docks or the restore size for every other type.
 * SaveLayout appends one element carrying these values as attributes, and LoadLayout reads them
 * back by attribute name into an instance built with the name-only constructor. Save and load must
 * use the same node name, because LoadLayout skips any node whose name differs.
 */
using System;
using System.Linq;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User.UserPrefs
{
    /// <summary>
    /// Information about a single DockContainer (type, state, valid layout, ...)
    /// </summary>
    public class DockContainerInfo
    {
        /// <summary>
        /// Element name used both when writing and when matching on load; changing it on one side
        /// only makes LoadLayout return null for saved nodes.
        /// </summary>
        private String xmlNodeName = "Dock";
        /// <summary>
        /// Floating docks keep this default because the runtime constructor only overwrites it for
        /// non-floating types, yet SaveLayout still writes it for every dock.
        /// </summary>
        public GridLayout restoreSize = DockContainer.DefaultExpandSize;

        public String XmlNodeName { get { return xmlNodeName; } set { xmlNodeName = value; } }

        public eDockContainerType type;
        public eDockState state;
        public Int32 active_tab;
        /// <summary>
        /// Guid.Empty stands for "no id": SaveLayout leaves the dockId attribute out in that case.
        /// </summary>
        public Guid id;
        public eDockOrientation orientation;

        /// <summary>
        /// These edge and size fields are filled only for floating docks; for other types they keep
        /// their default values and are not saved.
        /// </summary>
        public GUIMeasurement left;
        public GUIMeasurement right;
        public GUIMeasurement top;
        public GUIMeasurement bottom;
        public GUIMeasurement width;
        public GUIMeasurement height;

        /// <summary>
        /// Constructor to use when serializing to remember all values from the runtime version.
        /// </summary>
        /// <param name="dock">The DockContainer to get the values from.</param>
        internal DockContainerInfo(DockContainer dock, String _xmlNodeName = "Dock")
        {
            xmlNodeName = _xmlNodeName;

            state = dock.DockState;
            type = dock.DockType;
            id = dock.ID;
            orientation = dock.DockOrientation;
            Int32 activeTab = dock.ActiveTabIndex;
            active_tab = activeTab;

            // Floating docks are positioned by their own window, so the window's edges and size
            // are stored instead of a grid restore size.
            if (dock.DockType == eDockContainerType.eFloating)
            {
                Window window = dock.ParentWindow;

                left = window.Left;
                right = window.Right;
                top = window.Top;
                bottom = window.Bottom;
                width = window.Width;
                height = window.Height;
            }
            else
            {
                restoreSize = dock.RestoreSize;
            }
        }

        /// <summary>
        /// Constructor to use when deserializing to get values from the XML file.
        /// </summary>
        public DockContainerInfo(String _xmlNodeName = "Dock")
        {
            xmlNodeName = _xmlNodeName;
        }

        /// <summary>
        /// Writes an entry to store this class's values into a layout XML file.
        /// </summary>
        /// <param name="_xmlDoc">The document to add the new element to</param>
        /// <param name="_currentNode">The element to append the new element to</param>
        /// <returns>True if a new node was successfully created.</returns>
        public XmlElement SaveLayout(XmlDocument _xmlDoc, XmlElement _currentNode)
        {
            XmlElement newElem = null;

            try
            {
                XmlElement subnode = _xmlDoc.CreateElement(xmlNodeName);

                // The element is attached before its attributes are set, so if an XmlException
                // occurs partway through, a partly filled element stays in the document even
                // though null is returned.
                _currentNode.AppendChild(subnode);

                subnode.SetAttribute("state", state.ToString());
                subnode.SetAttribute("type", type.ToString());
                subnode.SetAttribute("restore_size", restoreSize.ToString());
                subnode.SetAttribute("active_tab", active_tab.ToString());
                // A dock without an id produces no dockId attribute, and on load id then stays
                // Guid.Empty.
                if (id != Guid.Empty)
                {
                    subnode.SetAttribute("dockId", id.ToString());
                }

                // Orientation is written only for floating docks, so a docked container loaded
                // back keeps the default orientation.
                if (type == eDockContainerType.eFloating)
                {
                    subnode.SetAttribute("orientation", orientation.ToString());

                    subnode.SetAttribute("left", GUIMeasurement.ToString(left));
                    subnode.SetAttribute("right", GUIMeasurement.ToString(right));
                    subnode.SetAttribute("top", GUIMeasurement.ToString(top));
                    subnode.SetAttribute("bottom", GUIMeasurement.ToString(bottom));
                    subnode.SetAttribute("width", GUIMeasurement.ToString(width));
                    subnode.SetAttribute("height", GUIMeasurement.ToString(height));
                }

                newElem = subnode;
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Error saving DockContainerInfo");
            }

            return newElem;
        }
        /// <summary>
        /// Loads the settings from an existing layout to initialise this class instance.
        /// </summary>
        /// <param name="_currentNode">The node to read the settings from</param>
        /// <returns>True if the node was valid and was successfully loaded.</returns>
        public XmlNode LoadLayout(XmlNode _currentNode)
        {
            XmlNode newNode = null;

            try
            {
                XmlNode node = _currentNode;

                // A node with another name is not read at all and the method returns null, which
                // tells the caller the node was not this dock's entry.
                if (node.Name.Equals(xmlNodeName))
                {
                    // Attributes are matched by name in any order; unknown names fall to the
                    // default case and missing ones leave their fields unchanged.
                    for (Int32 i = 0; i < node.Attributes.Count; ++i)
                    {
                        XmlNode attr = node.Attributes.Item(i);

                        switch (attr.Name)
                        {
                            case ("state"):
                                // Enum.Parse is case-sensitive and throws ArgumentException for
                                // unknown names, and Int32.Parse and the float parse throw
                                // FormatException; none of these is an XmlException, so they leave
                                // this method uncaught.
                                this.state = (eDockState)Enum.Parse(typeof(eDockState), attr.Value);
                                break;

                            case ("type"):
                                string type_str = attr.Value;

                                this.type = (eDockContainerType)Enum.Parse(typeof(eDockContainerType), type_str);
                                break;

                            case ("restore_size"):
                                // When GridLayout.Parse returns null, the value is read as a bare
                                // invariant-culture number in pixels: "250" gives a 250-pixel
                                // layout and "1,250" gives 1250 because thousands separators are
                                // allowed.
                                restoreSize = GridLayout.Parse(attr.Value);
                                if (restoreSize == null)
                                    restoreSize = new GridLayout (
                                        float.Parse(attr.Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture), 
                                        eGridLayoutMode.Pixel 
                                    );
                                break;

                            case ("active_tab"):
                                this.active_tab = Int32.Parse(attr.Value);
                                break;

                            case ("orientation"):
                                this.orientation = (eDockOrientation)Enum.Parse(typeof(eDockOrientation), attr.Value);
                                break;

                            case ("dockId"):
                                // TryParse does not throw; an unreadable value leaves id as
                                // Guid.Empty, the same as an absent attribute.
                                Guid.TryParse(attr.Value, out this.id);
                                break;

                            case ("left"):
                                this.left = GUIMeasurement.Parse(attr.Value);
                                break;

                            case ("right"):
                                this.right = GUIMeasurement.Parse(attr.Value);
                                break;

                            case ("top"):
                                this.top = GUIMeasurement.Parse(attr.Value);
                                break;

                            case ("bottom"):
                                this.bottom = GUIMeasurement.Parse(attr.Value);
                                break;

                            case ("width"):
                                this.width = GUIMeasurement.Parse(attr.Value);
                                break;

                            case ("height"):
                                this.height = GUIMeasurement.Parse(attr.Value);
                                break;

                            default:
                                break;
                        }
                    }


                    // Set only after every attribute has been read, so a non-null result means the
                    // whole node was processed; it is the same node that was passed in.
                    newNode = node;
                }
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Error load DockContainerInfo");
            }

            return newNode;
        }
    }
}
