/*
 * Builds the project's macros script from the constants of a GMX configuration. Only the "Default"
 * configuration is read, and each "constant" element becomes a "#macro name value" line whose
 * value goes through GMXFile.GML1XReparse. The script resource is kept in static state. The first
 * non-empty read creates and registers it, later reads reuse it and rewrite its file, and Reset
 * clears it so the next import creates a new one.
 */
using System;
using System.Xml;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    internal sealed class GMMacros : GMXResource
    {
        /// <summary>
        /// Serializes reads so that two imports cannot both create the macros script or write its
        /// file at the same time.
        /// </summary>
        static object ResourceLock = new object();

        static GMScript_Model MacrosScriptResource
        {
            get;
            set;
        }

        internal static void Reset()
        {
            if (MacrosScriptResource != null)
            {
                MacrosScriptResource = null;
            }
        }

        /// <summary>
        /// This function converts 1.x XML macros format into MacrosScriptResource
        /// </summary>
        internal static void ReadFromXmlNode(XmlNode _node, string _configName, GMXFile _gmx)
        {
            //only write this when the config name is the default
            if (_configName.Equals("Default"))
            {
                lock (ResourceLock)
                {
                    ReadMacrosFromXml(_node, _configName, _gmx);
                }
            }
        }

        private static void ReadMacrosFromXml(XmlNode _node, string _configName, GMXFile _gmx)
        {
            StringBuilder script = new StringBuilder();

            if (_node != null)
            {
                XmlNodeList macroNodes = _node.SelectNodes("constant");
                foreach (XmlNode n in macroNodes)
                {
                    string id = n.Attributes["name"].Value;
                    if (id != null)
                    {
                        script.Append("#macro ");
                        script.Append(id);
                        script.Append(" ");
                        script.Append(SolbeTec.GMX.GMXFile.GML1XReparse(n.InnerText, string.Format("MACRO: {0}", id), true, true));
                        script.Append(Environment.NewLine);
                    }
                }
            }

            string macroScript = script.ToString();
            // When no constant produced any text, nothing is created or written.
            if (string.IsNullOrWhiteSpace(macroScript) == false)
            {
                //This should only be done if there's actually something in the file
                Guid scriptId;
                if (MacrosScriptResource == null)
                {
                    MacrosScriptResource = IDE.ModelManager.CreateObject<GMScript_Model>("GMScript");
                    string macrosName = "macros";
                    // While a resource named "macros" or a generated name already exists, a new
                    // name is tried: "macros_" followed by a random file name with its dot
                    // removed.
                    while (_gmx.FindResourceByName(macrosName) != null)
                    {
                        macrosName = "macros_" + System.IO.Path.GetRandomFileName().Replace(".", "");
                    }
                    MacrosScriptResource.name = macrosName;
                    // The new script is registered under "scripts" at index 0, and its id is used
                    // below to find the file path.
                    ResourceManager.ResourceImported(MacrosScriptResource, "scripts", 0);

                    scriptId = MacrosScriptResource.id;
                }
                else
                {
                    scriptId = MacrosScriptResource.id;
                }

                //Just write to the file but don't create a UI
                string codePath = ResourceManager.GetScriptPath(scriptId);
                FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(codePath), null, null).wait();
                // The directory is created first, and Create mode replaces the file contents, so a
                // later read for the same resource overwrites the earlier macros instead of adding
                // to them.
                FileSystem.WriteText(codePath, macroScript, null, null, eFileMode.Create | eFileMode.NO_HEADER).wait();
            }
        }
    }
}
