/*
 * Declares the resource kinds and callback signatures used when importing GMX projects, plus an
 * abstract base for imported resources. ReadFromFile parses the given text into an XmlDocument and
 * passes it to the overridable ReadFromXml. It returns false and prints the exception instead of
 * throwing when parsing or reading fails. ValidateResourceName asks ResourceManager whether the
 * intended name is already taken. On a clash it adds a suffix built from the tree path, then
 * counting digits, until the name is free, and it logs the rename.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Xml;
using SolbeTec.MVCFormat;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GMLParserLibrary;
using SolbeTec.Plugins;

namespace SolbeTec.GMX
{
    public partial class GMXFile
    {
        public enum eResourceType
        {
            eSprite,
            eSound,
            eBackground,
            ePath,
            eScript,
            eShader,
            eFont,
            eTimeline,
            eObject,
            eRoom,
            eDataFile,
            eExtension,
            eConstants,
            eAudioGroup,
            eConfig,
            eHelp,
            /// <summary>
            /// Count sentinel rather than a real resource kind: the sixteen kinds before it give it
            /// the value 16.
            /// </summary>
            eNumTypes
        }
        public delegate void ImportResultCallback(bool _bSuccess, GMExtension_Controller _resource, bool _bAddCompatibilityScripts);
        private delegate void NodeReader(GMXResource res, XmlNode _node);
    }

    internal abstract class GMXResource
    {
        internal string Name { get; set; }
        internal string ResourceTreePath { get; set; }
        internal string ResourceFileName { get; set; }
        internal int ResourceIndex { get; set; }

        internal virtual string GetResFileExt()
        {
            // Base resources report no file extension; subclasses can override this to supply one.
            return null;
        }

        internal string GmxFilePath
        {
            get { return RalvoVel.GetDirectoryName(ResourceFileName); }
        }

        internal virtual bool ReadFromFile(string _text, string _respath, GMXFile _gmx)
        {
            bool _retval = false;

            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops LoadXml from fetching external DTDs or entities named in
                // the text.
                doc.XmlResolver = null;
                doc.LoadXml(_text);
                // Only reached if LoadXml succeeded, and success is reported only if ReadFromXml
                // also returns without throwing.
                ReadFromXml(doc, _gmx);
                _retval = true;
            }
            catch (Exception _e)
            {
                Console.WriteLine("GMX exception: " + _e.ToString());
            }
            return _retval;
        }
        internal virtual void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
        }

        protected virtual string ValidateResourceName(string _intendedName)
        {
            string _actualName = _intendedName;
            GMResource_Controller _existingResource = ResourceManager.RetrieveResourceByName(_actualName);
            if (_existingResource != null)
            {
                string _nameWithTreePath = ResourceTreePath.Replace('\\', '_').Replace('/', '_');
                if (!String.IsNullOrWhiteSpace(_nameWithTreePath))
                {
                    _actualName += "_" + _nameWithTreePath;
                }

                _existingResource = ResourceManager.RetrieveResourceByName(_actualName);
                int _attemptNum = 0;
                while (_existingResource != null)
                {
                    // Digits pile up because the result is reassigned each time: "a" then "a0",
                    // "a01", "a012" until no resource matches.
                    _actualName = _actualName + (_attemptNum++).ToString();
                    _existingResource = ResourceManager.RetrieveResourceByName(_actualName);
                }

                // Written only when the name actually changed.
                GMXFile.WriteLocalisedConversionLog("ConversionLog_ResourceNameInUse", new[] { _intendedName, _actualName });
            }
            return _actualName;
        }
    }
}
