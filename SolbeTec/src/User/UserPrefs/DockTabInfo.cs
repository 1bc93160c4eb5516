using System;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Utils;

namespace SolbeTec.User.UserPrefs
{
    /// <summary>
    /// Information about a single Tab that belongs to a DockContainer.
    /// </summary>
    class DockTabInfo
    {
        /// <summary>
        /// Element name used both when writing and when matching on load; a node whose name differs
        /// is ignored by LoadLayout.
        /// </summary>
        private String xmlNodeName = "DockTab";

        public String XmlNodeName { get { return xmlNodeName; } set { xmlNodeName = value; } }

        public String title;
        public String localise_title;
        public String[] localise_arguments;
        public int[] cell_sizes;
        public LayoutID tab_layoutid;


        /// <summary>
        /// Constructor to use when serializing to remember all values from the runtime version.
        /// </summary>
        /// <param name="_dockTab">The DockTabPanel to get the values from.</param>
        public DockTabInfo(DockTabPanel _dockTab, String _xmlNodeName = "DockTab")
        {
            xmlNodeName = _xmlNodeName;

            TabItem item = _dockTab.TabItem;
            title = item.Label;
            localise_title = item.LocalisedLabel;
            localise_arguments = item.LocalisationArguments;
            cell_sizes = _dockTab.GetCellSizes();
            tab_layoutid = item.LayoutID;
        }

        /// <summary>
        /// Constructor to use when deserializing to get values from the XML file.
        /// </summary>
        public DockTabInfo(String _xmlNodeName = "DockTab")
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
                // The element is appended before its attributes are set, so if an XmlException is
                // thrown partway, a partly filled element stays in the document while null is
                // returned.
                XmlElement subnode = _xmlDoc.CreateElement(xmlNodeName);

                _currentNode.AppendChild(subnode);

                // A localised title takes precedence: when present, the plain title is not
                // written, so after a round trip only localise_title is set.
                if (!String.IsNullOrEmpty(localise_title)) subnode.SetAttribute("localise_title", localise_title);
                else if (!String.IsNullOrEmpty(title)) subnode.SetAttribute("title", title);
                // Arguments are stored as a JSON string array inside a single attribute and read
                // back with DeserializeStringArray.
                if (localise_arguments != null)
                {
                    String args = JsonHelper.SerializeObject(localise_arguments);
                    subnode.SetAttribute("localise_arguments", args);
                }

                // save cell sizes
                if (cell_sizes != null)
                {
                    String cellsize_list = JsonHelper.SerializeObject(cell_sizes);
                    subnode.SetAttribute("cell_sizes", cellsize_list);
                }

                // Name and GUID are written together; loading rebuilds the LayoutID only when both
                // are present and non-empty.
                if (tab_layoutid != null)
                {
                    subnode.SetAttribute("layout_id", tab_layoutid.Name);
                    subnode.SetAttribute("layout_guid", tab_layoutid.ID.ToString());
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

                // Nodes with another name leave this instance unchanged and return null, which
                // callers can treat as "not loaded".
                if (node.Name.Equals(xmlNodeName))
                {
                    // Empty strings mark "not found", so an attribute present but empty counts as
                    // missing.
                    string id = "";
                    string guid = "";

                    for (int i = 0; i < node.Attributes.Count; ++i)
                    {
                        XmlNode attr = node.Attributes.Item(i);

                        switch (attr.Name)
                        {
                            case "title":
                                title = attr.Value;
                                break;
                            case "localise_title":
                                localise_title = attr.Value;
                                break;
                            case "localise_arguments":
                                localise_arguments = JsonHelper.DeserializeStringArray(attr.Value);
                                break;
                            case "cell_sizes":
                                cell_sizes = JsonHelper.DeserializeIntArray(attr.Value);
                                break;
                            case "layout_id":
                                id = attr.Value;
                                break;
                            case "layout_guid":
                                guid = attr.Value;
                                break;
                            // Unknown attributes are skipped, so files with extra attributes still
                            // load.
                            default:
                                break;
                        }
                    }


                    newNode = node;

                    // A layout id with only one of the two parts is dropped and tab_layoutid keeps
                    // its previous value.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(guid))
                    {
                        tab_layoutid = new LayoutID(id, guid);
                    }
                }
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Error load DockTabInfo");
            }

            return newNode;
        }
    }
}
