using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    /// <summary>
    /// A script of a .gmx project: a plain .gml file, imported as a script resource with its code
    /// reparsed for the current language.
    /// </summary>
    internal sealed class GMXScript : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".gml";
        }

        internal override bool ReadFromFile(string _text, string _respath, GMXFile _gmx)
        {
            GMScript_Model script = IDE.ModelManager.CreateObject<GMScript_Model>("GMScript");
            script.name = ValidateResourceName(Name);
            ResourceManager.ResourceImported(script, ResourceTreePath, ResourceIndex);

            var action = new SourceControlAction("GMX: import script " + Name);
            action.AddNewTextFile(ResourceManager.GetScriptPath(script.id), GMXFile.GML1XReparse(_text ?? string.Empty, Name, false, true));
            action.End(true);
            return true;
        }
    }

    /// <summary>
    /// A shader of a .gmx project: one .shader file holding the vertex and the fragment shader,
    /// split by the marker line.
    /// </summary>
    internal sealed class GMXShader : GMXResource
    {
        const string ShaderMarker = "//######################_==_YOYO_SHADER_MARKER_==_######################@~";

        internal override string GetResFileExt()
        {
            return string.Empty;
        }

        internal override bool ReadFromFile(string _text, string _respath, GMXFile _gmx)
        {
            GMShader_Model shader = IDE.ModelManager.CreateObject<GMShader_Model>("GMShader");
            shader.name = ValidateResourceName(Name);
            shader.type = eShaderType.GLSLES;
            ResourceManager.ResourceImported(shader, ResourceTreePath, ResourceIndex);

            string text = _text ?? string.Empty;
            int marker = text.IndexOf(ShaderMarker, StringComparison.Ordinal);
            string vertex = marker < 0 ? text : text.Substring(0, marker);
            string fragment = marker < 0 ? string.Empty : text.Substring(marker + ShaderMarker.Length);

            var action = new SourceControlAction("GMX: import shader " + Name);
            action.AddNewTextFile(ResourceManager.GetVertexPath(shader.id), vertex.Trim());
            action.AddNewTextFile(ResourceManager.GetFragmentPath(shader.id), fragment.Trim());
            action.End(true);
            return true;
        }
    }

    /// <summary>
    /// A sound of a .gmx project (.sound.gmx): its settings, and the audio file beside it copied
    /// into the project.
    /// </summary>
    internal sealed class GMXSound : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".sound.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            GMSound_Model sound = IDE.ModelManager.CreateObject<GMSound_Model>("GMSound");
            sound.name = ValidateResourceName(Name);
            string dataFile = null;

            foreach (XmlNode node in _doc.SelectNodes("/sound/*"))
            {
                switch (node.Name)
                {
                    case "volume":
                        // The volume is stored as <volume><volume>1</volume></volume>.
                        sound.volume = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "preload":
                        sound.preload = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "bitRate":
                        sound.bitRate = Convert.ToInt32(node.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "sampleRate":
                        sound.sampleRate = Convert.ToInt32(node.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "data":
                        dataFile = node.InnerText;
                        break;
                    default:
                        GMXHelper.LogUnknownNode("GMSound", node);
                        break;
                }
            }
            ResourceManager.ResourceImported(sound, ResourceTreePath, ResourceIndex);

            if (!string.IsNullOrEmpty(dataFile))
            {
                string src = RalvoVel.Combine(_gmx.m_GMXPath, "sound", "audio", dataFile);
                var action = new SourceControlAction("GMX: import sound " + Name);
                action.CopyFile(src, RalvoVel.Combine(RalvoVel.GetDirectoryName(ResourceManager.GetSoundPath(sound.id)), dataFile));
                action.End(true);
            }
        }
    }

    /// <summary>
    /// A room of a .gmx project (.room.gmx): its size and persistence; its creation code becomes
    /// the room's creation code file.
    /// </summary>
    internal sealed class GMXRoom : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".room.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            GMRoom_Model room = IDE.ModelManager.CreateObject<GMRoom_Model>("GMRoom");
            room.name = ValidateResourceName(Name);
            string code = null;

            foreach (XmlNode node in _doc.SelectNodes("/room/*"))
            {
                switch (node.Name)
                {
                    case "width":
                        room.Width = Convert.ToInt32(node.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "height":
                        room.Height = Convert.ToInt32(node.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case "persistent":
                        room.persistent = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "code":
                        code = node.InnerText;
                        break;
                    default:
                        GMXHelper.LogUnknownNode("GMRoom", node);
                        break;
                }
            }
            ResourceManager.ResourceImported(room, ResourceTreePath, ResourceIndex);

            if (!string.IsNullOrWhiteSpace(code))
            {
                var action = new SourceControlAction("GMX: import room code " + Name);
                action.AddNewTextFile(ResourceManager.GetRoomCreationCodePath(room.id), GMXFile.GML1XReparse(code, Name, false, true));
                action.End(true);
            }
        }
    }

    public partial class GMXFile
    {
        /// <summary>
        /// Functions of the older language that the compatibility library (one NAME.gml script per
        /// function in ${lib_compatibility_path}) provides, and the ones the imported code calls.
        /// </summary>
        static HashSet<string> ms_compatibilityFunctions;
        static readonly HashSet<string> ms_compatibilityFunctionsUsed = new HashSet<string>();

        static HashSet<string> CompatibilityFunctions()
        {
            if (ms_compatibilityFunctions == null)
            {
                ms_compatibilityFunctions = new HashSet<string>();
                string dir = MacroExpansion.Expand("${lib_compatibility_path}");
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir, "*.gml"))
                        ms_compatibilityFunctions.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            return ms_compatibilityFunctions;
        }

        /// <summary>
        /// Brings code of the older language over: calls of functions that only the compatibility
        /// library still provides are recorded (and logged when _log), so AddCompatibilityScripts
        /// adds those scripts to the project. The code text itself is kept.
        /// </summary>
        internal static string GML1XReparse(string _code, string _name, bool _isMacro, bool _log)
        {
            if (string.IsNullOrEmpty(_code))
                return _code;
            HashSet<string> functions = CompatibilityFunctions();
            if (functions.Count == 0)
                return _code;
            foreach (Match call in Regex.Matches(_code, @"\b([A-Za-z_][A-Za-z0-9_]*)\s*\("))
            {
                string function = call.Groups[1].Value;
                if (functions.Contains(function) && ms_compatibilityFunctionsUsed.Add(function) && _log)
                    WriteConversionLog("{0}: {1} is provided by a compatibility script", _name, function);
            }
            return _code;
        }

        /// <summary>
        /// Adds one script per compatibility function the imported code calls, then forgets them.
        /// </summary>
        private void AddCompatibilityScripts(string _path)
        {
            string dir = MacroExpansion.Expand(_path);
            foreach (string function in ms_compatibilityFunctionsUsed)
            {
                string file = Path.Combine(dir, function + ".gml");
                if (!File.Exists(file) || FindResourceByName(function) != null)
                    continue;
                GMScript_Model script = IDE.ModelManager.CreateObject<GMScript_Model>("GMScript");
                script.name = function;
                ResourceManager.ResourceImported(script, "scripts\\compatibility", 0);
                var action = new SourceControlAction("GMX: compatibility script " + function);
                action.AddNewTextFile(ResourceManager.GetScriptPath(script.id), File.ReadAllText(file));
                action.End(true);
            }
            ms_compatibilityFunctionsUsed.Clear();
        }

        /// <summary>
        /// Objects name their sprite, mask and parent; once every resource has loaded, the names
        /// are turned into links. Names that no resource has are left unset.
        /// </summary>
        private void PatchReferences()
        {
            foreach (GMObject reader in Objects)
            {
                if (!(ResourceManager.RetrieveResourceByName(reader.Name) is GMObject_Controller obj))
                    continue;
                if (!string.IsNullOrEmpty(reader.SpriteName) && ResourceManager.RetrieveResourceByName(reader.SpriteName) is GMSprite_Controller sprite)
                    obj.spriteModelView = sprite.view;
                if (!string.IsNullOrEmpty(reader.MaskName) && ResourceManager.RetrieveResourceByName(reader.MaskName) is GMSprite_Controller mask)
                    obj.maskSpriteView = mask.view;
                if (!string.IsNullOrEmpty(reader.ParentName) && ResourceManager.RetrieveResourceByName(reader.ParentName) is GMObject_Controller parent)
                    obj.parentObjectView = parent.view;
            }
        }
    }
}
