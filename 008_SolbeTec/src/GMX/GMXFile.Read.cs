using System.Collections.Generic;
using System.Xml;
using SolbeTec.MVC;

namespace SolbeTec.GMX
{
    /// <summary>
    /// Reading the .project.gmx: its resource tree gives the resources to import.
    /// </summary>
    public partial class GMXFile
    {
        // #############################################################################################
        /// <summary>
        ///		Walks the project's resource tree (groups named by their "name" attribute, leaves
        ///		holding "type\name"), adds each resource as the extension import does, then reads
        ///		their files (LoadComplete when there are none).
        /// </summary>
        // #############################################################################################
        private void ReadGMX(string _text)
        {
            m_patchData = new PatchData();
            ObjectNames = new List<string>();
            ScriptNames = new List<string>();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(_text);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                ReadGMXNode(node, new List<string>());

            foreach (var script in m_ResourceLists[(int)eResourceType.eScript])
                ScriptNames.Add(script.Name);
            foreach (GMXResource gmObject in m_ResourceLists[(int)eResourceType.eObject])
                ObjectNames.Add(gmObject.Name);

            m_ResourceFileCount = 0;
            foreach (List<GMXResource> list in m_ResourceLists)
                foreach (GMXResource res in list)
                    if (res.ResourceFileName != null)
                        ++m_ResourceFileCount;
            m_FileLoadCount = 0;
            m_FileErrorCount = 0;

            ResourceManager.OnAdd += m_patchData.OnResourceAdded;
            if (m_ResourceFileCount > 0)
                LoadAllResourceFiles();
            else
                LoadComplete(true);
        }

        private void ReadGMXNode(XmlNode _node, List<string> _groups)
        {
            if (_node.NodeType != XmlNodeType.Element)
                return;
            if (_node.Name == "datafile")
            {
                GMDataFile dataFile = new GMDataFile();
                dataFile.Name = _node.SelectSingleNode("name")?.InnerText;
                dataFile.ResourceTreePath = string.Join("\\", _groups);
                dataFile.ReadFromXmlNode(_node, this);
                return;
            }
            string groupName = (_node as XmlElement)?.GetAttribute("name");
            if (!string.IsNullOrEmpty(groupName))
            {
                // A group: the first level is the type's root, deeper levels are sub-folders.
                List<string> groups = new List<string>(_groups) { groupName };
                foreach (XmlNode child in _node.ChildNodes)
                    ReadGMXNode(child, groups);
                return;
            }
            string text = _node.InnerText.Trim();
            if (_node.Name == "Config")
            {
                GMConfig config = new GMConfig();
                config.Name = text.Substring(text.LastIndexOf('\\') + 1);
                config.ResourceFileName = text;
                m_ResourceLists[(int)eResourceType.eConfig].Add(config);
                return;
            }
            if (_node.HasChildNodes && _node.FirstChild.NodeType == XmlNodeType.Text && text.Contains("\\"))
            {
                // "sprites\spr_a" under groups "sprites", "enemies" becomes "sprites\enemies\spr_a".
                string[] parts = text.Split('\\');
                List<string> path = new List<string> { parts[0] };
                for (int i = 1; i < _groups.Count; ++i)
                    path.Add(_groups[i]);
                path.Add(parts[parts.Length - 1]);
                AddExtensionResource(string.Join("\\", path));
            }
            else
            {
                foreach (XmlNode child in _node.ChildNodes)
                    ReadGMXNode(child, _groups);
            }
        }
    }
}
