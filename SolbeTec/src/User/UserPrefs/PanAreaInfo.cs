using System;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User.UserPrefs
{
    /// <summary>
    /// Information about a single PanArea (limits, zoom, ...)
    /// </summary>
    public class PanAreaInfo
    {
        private String xmlNodeName = "PanArea";

        public String XmlNodeName { get { return xmlNodeName; } set { xmlNodeName = value; } }

        public Single zoom;
        public point pan;

        /// <summary>
        /// Constructor to use when serializing to remember all values from the runtime version.
        /// </summary>
        /// <param name="panArea">The PanArea to get the values from.</param>
        public PanAreaInfo(PanArea _panArea, String _xmlNodeName = "PanArea")
        {
            xmlNodeName = _xmlNodeName;

            zoom = _panArea.Zoom;
            pan = _panArea.Pan;
        }

        /// <summary>
        /// Constructor to use when deserializing to get values from the XML file.
        /// </summary>
        public PanAreaInfo(String _xmlNodeName = "PanArea")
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

                // Invariant culture keeps the decimal point as "." so the file reads the same in
                // any locale, e.g. 1.5 is stored as "1.5".
                subnode.SetAttribute("zoom", zoom.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Read back through the point(string) constructor, which must accept this format.
                subnode.SetAttribute("pan", pan.ToString());

                newElem = subnode;
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Error saving WorkspaceInfo");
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

                        if (attr.Name.Equals("zoom"))
                        {
                            // Same invariant culture as when saving; a malformed number throws
                            // FormatException, which is not caught here.
                            this.zoom = Single.Parse(attr.Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        if (attr.Name.Equals("pan"))
                        {
                            this.pan = new point(attr.Value);
                        }
                    }

                    newNode = node;
                }
            }
            catch (System.Xml.XmlException e)
            {
                Console.WriteLine("Error load WorkspaceChainInfo");
            }

            return newNode;
        }
    }
}
