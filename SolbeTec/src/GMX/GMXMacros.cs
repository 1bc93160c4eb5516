/*
 * Gathers macro constants from one or more configurations into a single script resource, which
 * every call shares until Reset. Each call renders its constants as #macro lines and creates and
 * registers the script on the first non-empty batch. It then appends the batch to the accumulated
 * text and rewrites the whole script file, so later configurations add to earlier ones. A lock
 * serializes the calls because both the resource and the text are static.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;

using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Core;

namespace SolbeTec.GMX
{
    // do not change this
    internal class GMXMacros : GMXResource
    {
        static private object ResourceLock = new object();

        static private GMScript_Model MacrosScriptResource { get; set; }

        static private StringBuilder MacrosScriptText = new StringBuilder();

        /// <summary>
        /// Clearing the text only when a resource exists is enough, because text is appended only
        /// after the resource has been created.
        /// </summary>
        internal static void Reset()
        {
            if (MacrosScriptResource != null)
            {
                MacrosScriptResource = null;
                MacrosScriptText.Clear();
            }
        }

        internal static void ReadFromXmlNode(XmlNode _node, string _configName, GMXFile _gmx)
        {
            lock (ResourceLock)
            {
                ReadMacrosFromXml(_node, _configName, _gmx);
            }
        }

        private static void ReadMacrosFromXml(XmlNode _node, string _configName, GMXFile _gmx)
        {
            StringBuilder macrosText = new StringBuilder();

            if (_node != null)
            {
                foreach (XmlNode child in _node.SelectNodes("constant"))
                {
                    string macroName = child.Attributes["name"].Value;
                    if (macroName != null)
                    {
                        macrosText.Append("#macro ");
                        // Non-default configurations prefix the name: a constant FOO whose text
                        // reparses to 1 gives "#macro Debug:FOO 1" in config Debug and "#macro FOO
                        // 1" in Default.
                        if (!_configName.Equals("Default"))
                        {
                            macrosText.Append(_configName);
                            macrosText.Append(':');
                        }

                        macrosText.Append(macroName);
                        macrosText.Append(" ");
                        macrosText.Append(GMXFile.GML1XReparse(child.InnerText, String.Format("MACRO: {0}", macroName), true, true));
                        macrosText.Append(Environment.NewLine);
                    }
                }
            }

            // Blank string condition -- don't bother making an asset if there are no macros
            string text = macrosText.ToString();
            if (string.IsNullOrWhiteSpace(text)) return;

            // No possibility of collision with user resource names apart from 'macros', which will handled by appending random characters
            Guid ResId;
            if (MacrosScriptResource == null)
            {
                MacrosScriptResource = IDE.ModelManager.CreateObject<GMScript_Model>("GMScript");
                string ResName = "macros";
                // If "macros" is taken, a random file name with its dot removed is appended, and
                // the lookup repeats until the name is free.
                while (_gmx.FindResourceByName(ResName) != null) { ResName = "macros_" + System.IO.Path.GetRandomFileName().Replace(".", ""); }
                MacrosScriptResource.name = ResName;
                ResourceManager.ResourceImported(MacrosScriptResource, "scripts", 0);
                ResId = MacrosScriptResource.id;
            }
            else ResId = MacrosScriptResource.id;

            string GMMacrosScriptPath = ResourceManager.GetScriptPath(ResId);
            FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(GMMacrosScriptPath)).wait();
            MacrosScriptText.Append(text);
            // The file is rewritten with all the text accumulated so far, not only this batch.
            FileSystem.WriteText(GMMacrosScriptPath, MacrosScriptText.ToString()).wait();
        }
    }
}
