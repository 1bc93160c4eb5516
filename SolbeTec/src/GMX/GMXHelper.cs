using System;
using System.Xml;
using SolbeTec.Core.Utils;

namespace SolbeTec.GMX
{
    /// <summary>
    /// Small helpers for reading the XML of an older (.gmx) project.
    /// </summary>
    internal static class GMXHelper
    {
        /// <summary>
        /// A .gmx boolean is "-1" (or any non-zero number) for true and "0" for false; "true" and
        /// "false" are read as well. Anything else is false.
        /// </summary>
        public static bool GetBoolean(string _text)
        {
            string text = _text?.Trim();
            if (bool.TryParse(text, out bool b))
                return b;
            if (int.TryParse(text, out int i))
                return i != 0;
            return false;
        }

        /// <summary>
        /// Notes a node the importer does not know in the conversion log; the node is skipped.
        /// </summary>
        public static void LogUnknownNode(string _owner, XmlNode _node)
        {
            GMXFile.WriteConversionLog("{0}: unknown node '{1}' ignored", _owner, _node?.Name);
        }
    }

    public partial class GMXFile
    {
        public class LoadProgressArgs : EventArgs
        {
            public string FileName { get; }
            public int Loaded { get; }
            public int Total { get; }

            public LoadProgressArgs(string _fileName, int _loaded, int _total)
            {
                FileName = _fileName;
                Loaded = _loaded;
                Total = _total;
            }
        }

        public class LoadCompleteArgs : EventArgs
        {
            public bool Success { get; }
            public int FilesLoaded { get; }
            public int FileErrors { get; }

            public LoadCompleteArgs(bool _success, int _filesLoaded, int _fileErrors)
            {
                Success = _success;
                FilesLoaded = _filesLoaded;
                FileErrors = _fileErrors;
            }
        }
    }
}
