using System;
using System.Linq;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Containers;

namespace SolbeTec.User.UserPrefs
{
    /// <summary>
    /// Information about the FloatingWorkspaceArea overlay.
    /// </summary>
    public class FloatingWorkspaceAreaInfo
    {
        private String xmlNodeName = "FloatingWorkspaceArea";

        public String XmlNodeName { get { return xmlNodeName; } set { xmlNodeName = value; } }

        public GUIMeasurement left;
        public GUIMeasurement top;

        /// <summary>
        /// Constructor to use when serializing to remember all values from the runtime version.
        /// </summary>
        /// <param name="_workspace">The FloatingWorkspaceArea to get the values from.</param>
        public FloatingWorkspaceAreaInfo(FloatingWorkspaceArea _workspace, String _xmlNodeName = "FloatingWorkspaceArea")
        {
            xmlNodeName = _xmlNodeName;

            left = _workspace.Left;
            top = _workspace.Top;
        }

        /// <summary>
        /// Constructor to use when deserializing to get values from the XML file.
        /// </summary>
        public FloatingWorkspaceAreaInfo(String _xmlNodeName = "FloatingWorkspaceArea")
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

                _currentNode.AppendChild(subnode);

                // Written with the measurement's own ToString, while DockContainerInfo uses
                // GUIMeasurement.ToString; both are read back with GUIMeasurement.Parse.
                subnode.SetAttribute("left", left.ToString());
                subnode.SetAttribute("top", top.ToString());

                newElem = subnode;
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Error saving FloatingWorkspaceAreaInfo");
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

                if (node.Name.Equals(xmlNodeName))
                {
                    for (Int32 i = 0; i < node.Attributes.Count; ++i)
                    {
                        XmlNode attr = node.Attributes.Item(i);

                        // Attributes other than left and top are ignored; a missing one leaves its
                        // field unchanged.
                        if (attr.Name.Equals("left"))
                        {
                            this.left = GUIMeasurement.Parse(attr.Value);
                        }
                        if (attr.Name.Equals("top"))
                        {
                            this.top = GUIMeasurement.Parse(attr.Value);
                        }
                    }

                    newNode = node;
                }
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Error load FloatingWorkspaceAreaInfo");
            }

            return newNode;
        }
    }
}
