/*
 * Stores a workspace chain's left and top positions and writes them to, or reads them from, an XML
 * element named by XmlNodeName. The values come either from a WorkspaceChain at construction or
 * from LoadLayout, which reads the matching node's attributes and falls back to zero native pixels
 * for missing ones. SaveLayout appends a new child element carrying both positions as persistent
 * strings. Both methods return the node they handled, or null on failure.
 */
using System;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User.UserPrefs
{
    public class WorkspaceChainInfo
    {
        public string XmlNodeName { get; set; }

        public GUIMeasurement left;
        public GUIMeasurement top;

        #region Initialisation

        public WorkspaceChainInfo(WorkspaceChain _workspace, string _xmlNodeName = "WorkspaceChain")
        {
            XmlNodeName = _xmlNodeName;
            left = _workspace.Left;
            top = _workspace.Top;
        }

        /// <summary>
        /// Leaves left and top unset until LoadLayout assigns them.
        /// </summary>
        public WorkspaceChainInfo(string _xmlNodeName = "WorkspaceChain")
        {
            XmlNodeName = _xmlNodeName;
        }
        #endregion

        #region Save and Load Data
        public XmlElement SaveLayout(XmlDocument _xmlDoc, XmlElement _currentNode)
        {
            XmlElement returnValue = null;
            try
            {
                XmlElement XMLWorkspaceChainNode;
                XMLWorkspaceChainNode = _xmlDoc.CreateElement(XmlNodeName);
                // The element is appended before its attributes are set, so a failure while
                // formatting left or top still leaves an incomplete child under _currentNode.
                _currentNode.AppendChild(XMLWorkspaceChainNode);
                XMLWorkspaceChainNode.SetAttribute("left", left.ToPersistentString());
                XMLWorkspaceChainNode.SetAttribute("top", top.ToPersistentString());
                returnValue = XMLWorkspaceChainNode;
            }
            catch (XmlException)
            {
                Console.WriteLine("Error saving WorkspaceInfo");
            }
            catch (NullReferenceException)
            {
                Console.WriteLine("Error saving WorkspaceInfo");
            }
            return returnValue;
        }

        public XmlNode LoadLayout(XmlNode _currentNode)
        {
            XmlNode returnValue = null;
            try
            {
                XmlNode WorkspaceChainNode = _currentNode;
                // A node with a different name is ignored, left and top stay untouched, and null
                // is returned.
                if (WorkspaceChainNode.Name.Equals(XmlNodeName))
                {
                    for (var i = 0; i < WorkspaceChainNode.Attributes.Count; i++)
                    {
                        XmlNode tempNode = WorkspaceChainNode.Attributes.Item(i);
                        switch (tempNode.Name)
                        {
                            case "left":
                                left = GUIMeasurement.Parse(tempNode.Value);
                                break;
                            case "top":
                                top = GUIMeasurement.Parse(tempNode.Value);
                                break;
                            default:
                                break;
                        }
                    }
                    // Missing attributes default to zero, but a value already set by the
                    // constructor or an earlier load is kept.
                    if (left == null)
                    {
                        left = GUIMeasurement.ZeroNativePixels;
                    }
                    if (top == null)
                    {
                        top = GUIMeasurement.ZeroNativePixels;
                    }
                    returnValue = WorkspaceChainNode;
                }
            }
            catch (XmlException)
            {
                // Only XmlException is caught here, so unlike SaveLayout a null _currentNode is
                // not caught.
                Console.WriteLine("Error load WorkspaceChainInfo");
            }
            return returnValue;
        }

        #endregion

    }
}
