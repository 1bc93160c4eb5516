/*
 * Imports one included data file from GMX project data into the current project. ReadFromXmlNode
 * builds a GMIncludedFile model from this resource's tree path and name and then overwrites its
 * fields from the known child elements of the XML node. The model is then either thrown away, for
 * a duplicate resource or an unusable file name, or its file is copied on disk and the model is
 * registered with ResourceManager. Child elements with other names are ignored, and a null node
 * keeps the defaults taken from the resource.
 */
using System;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    internal sealed class GMDataFile : GMXResource
    {
        internal void ReadFromXmlNode(XmlNode _node, GMXFile _gmx)
        {
            // The model starts with this resource's tree path and name, so a node without a "name"
            // element keeps that name.
            GMIncludedFile_Model res = IDE.ModelManager.CreateObject<GMIncludedFile_Model>("GMIncludedFile");
            res.filePath = ResourceTreePath;
            res.name = Name;

            //
            // Go over all the child nodes
            //
            if (_node != null)
            {
                foreach (XmlNode n in _node.ChildNodes)
                {
                    switch (n.Name)
                    {
                        case "exportAction":
                            // Convert.ToInt32 throws FormatException on non-numeric text, so a
                            // malformed "exportAction" or "size" value stops this import with an
                            // exception.
                            res.exportAction = System.Convert.ToInt32(n.InnerText);
                            break;
                        case "exportDir":
                            res.exportDir = n.InnerText;
                            break;
                        case "overwrite":
                            res.overwrite = GMXHelper.GetBoolean(n.InnerText);
                            break;
                        case "freeData":
                            res.freeData = GMXHelper.GetBoolean(n.InnerText);
                            break;
                        case "removeEnd":
                            res.removeEnd = GMXHelper.GetBoolean(n.InnerText);
                            break;
                        case "store":
                            res.store = GMXHelper.GetBoolean(n.InnerText);
                            break;
                        case "filename":
                            res.fileName = n.InnerText;
                            break;
                        case "name":
                            // The "name" element sets both the original and the working name, and
                            // the working name is the one the checks and file paths below use.
                            res.origName = n.InnerText;
                            res.name = res.origName;
                            break;
                        case "exists":
                            res.exists = GMXHelper.GetBoolean(n.InnerText);
                            break;
                        case "size":
                            res.size = System.Convert.ToInt32(n.InnerText);
                            break;
                        case "ConfigOptions":
                            //read the copy to mask options
                            String copyValueTest;
                            // Only the first "Config" child is read, and its "CopyToMask" text is
                            // parsed as a 64-bit integer.
                            XmlNodeList configNodes = n.SelectNodes("Config");
                            if (configNodes != null && configNodes.Count > 0)
                            {
                                XmlNode configNode = configNodes[0];
                                copyValueTest = configNode.SelectSingleNode("CopyToMask").InnerText;
                                res.CopyToMask = System.Convert.ToInt64(copyValueTest);
                            }
                            break;
                    }
                }
            }

            if (ResourceManager.RetrieveResourceByName(res.resourceName()) != null)
            {
                Log.WriteLine(eLog.Default, "WARNING: Duplicate DataFile resource encountered");
                // A rejected model is deleted and destroyed before returning, so nothing is copied
                // or registered for it.
                res.Delete();
                res.Destroy();
                return;
            }

            // A null name, "." or "..", or any character from Path.GetInvalidFileNameChars would
            // not form a single file name under res.filePath in the paths built below, so such
            // entries are rejected.
            if (res.name == null
                || res.name == "."
                || res.name == ".."
                || res.name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                Log.WriteLine(eLog.Default, "WARNING: DataFile resource with an invalid file name encountered");
                res.Delete();
                res.Destroy();
                return;
            }

            string oldpath = RalvoVel.Combine(_gmx.m_GMXPath, res.filePath, res.name);
            string newpath = RalvoVel.Combine("${project_dir}", res.filePath, res.name);
            // The copy is waited on before fileName is set and the model registered, so the file
            // is already at the path rooted at "${project_dir}" when the resource is added.
            FileSystem.CopyFile(oldpath, newpath, null, null).wait();
            res.fileName = res.name;

            ResourceManager.ResourceImported(res, ResourceTreePath, ResourceIndex);
        }
    }
}
