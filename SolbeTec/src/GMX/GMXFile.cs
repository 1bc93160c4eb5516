/*
 * Sets up a GMX project importer, part of a larger class. The constructor resets the static
 * References, Errors, Objects and ConversionLog, so a new instance wipes what an earlier one
 * collected. It also prepares sixteen per-type resource lists. The static logging helpers append
 * lines to that shared log. VisitAllNodes walks a GML syntax tree and hands each node to a
 * caller-supplied visitor, and PatchData keeps the controllers added during an import so their
 * cross-references can be patched afterwards.
 */
using System;
using System.IO.Compression;
using System.Text;
using Graphics;
using GMXExtensionConverter;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Collections.Concurrent;
using SolbeTec.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.GMLParserLibrary;
using SolbeTec.MVC;

namespace SolbeTec.GMX
{
    public partial class GMXFile
    {
        public const string ProjectDir = "${project_dir}";
        public string m_GMXPath { get; internal set; }
        public string ProjectBase { get; internal set; }
        public string ProjectName { get; internal set; }
        public bool ExtensionImport { get; private set; }
        internal GMXTree m_Tree;
        /// <summary>
        /// Static, so all instances share it; the constructor clears it.
        /// </summary>
        public static Dictionary<string, string> References { get; private set; }
        public static StringBuilder ConversionLog { get; private set; }
        public static List<string> Errors { get; private set; }
        internal static List<GMObject> Objects { get; private set; }
        /// <summary>
        /// 20 is only the starting capacity; the stack grows past it.
        /// </summary>
        private Stack<string> FolderStack = new Stack<string>(20);

        public event EventHandler<LoadCompleteArgs> OnLoadComplete;
        public event EventHandler<LoadProgressArgs> OnLoadProgress;

        private List<int> RoomSpeeds = new List<int>();
        private List<List<GMXResource>> m_ResourceLists;
        /// <summary>
        /// Sixteen slots matching the lists, but the constructor leaves every entry null.
        /// </summary>
        private Dictionary<string, int>[] m_ResourceIndexMaps;
        private int m_ResourceFileCount;
        private int m_FileLoadCount, m_FileErrorCount;

        public static List<string> ObjectNames;
        public static List<string> ScriptNames;

        private class PatchData
        {
            public long m_patchVersion = 0;

            /// <summary>
            /// Every resource added while the import runs, in order; the references between them
            /// are patched once all have loaded.
            /// </summary>
            public List<ControllerBase> m_added = new List<ControllerBase>();

            /// <summary>
            /// Appends in call order without checking, so a controller added twice appears twice.
            /// </summary>
            public void OnResourceAdded(ControllerBase _controller)
            {
                m_added.Add(_controller);
            }

            /// <summary>
            /// Without a recording hook (a failed or plain load), the project's resources are
            /// taken as they are.
            /// </summary>
            public void BuildResourceLists()
            {
                // Replaces the list outright, discarding anything OnResourceAdded recorded before.
                m_added = ResourceManager.RetrieveResourceListByType<ControllerBase>();
            }
        }

        private PatchData m_patchData;

        private class ResourceFile
        {
	        public GMResourceType mType; // Type of the file
            public string       mName; // Subfolder name (no path)
	        public GMLobby		mResourceDataLobby; // Resource data from the selected tab in the lobby for this resource
	        public GMResource	mResourceData;      // Resource data from the files
            public GMXResource  resource;           // The importer's record of the resource
            public string       xmlData;            // The text read from its file; null when unread

            public ResourceFile(GMXResource _resource, string _xmlData)
            {
                resource = _resource;
                xmlData = _xmlData;
            }
        }

        private Dictionary<int, ResourceFile> m_loadedResourceFiles;
        private int m_nextResourceID = 0;

        private const int EVENT_COLLISION = 4;

        public GMXFile()
        {
            m_Tree = new GMXTree();

            // A null References means first construction. Errors and Objects are created in the
            // same branch, so the else branch assumes all three already exist.
            if (References == null)
            {
                References = new Dictionary<string, string>();
                Errors = new List<string>();
                Objects = new List<GMObject>();
            }
            else
            {
                References.Clear();
                Errors.Clear();
                Objects.Clear();
            }

            // Replaced rather than cleared, so code still holding the old builder keeps the old
            // text.
            ConversionLog = new StringBuilder();

            m_ResourceLists = new List<List<GMXResource>>(16);
            m_ResourceIndexMaps = new Dictionary<string, int>[16];
            // Fills every list slot so indexes 0 to 15 are usable at once.
            for (int i = 0; i < 16; i++)
                m_ResourceLists.Add(new List<GMXResource>());
        }

        internal static void WriteConversionLog(string _msg)
        {
            ConversionLog.AppendLine(_msg);
        }

        internal static void WriteConversionLog(string _msg, params object[] _params)
        {
            // string.Format throws if the message names a placeholder index beyond the supplied
            // parameters.
            string formattedmsg = string.Format(_msg, _params);
            ConversionLog.AppendLine(formattedmsg);
        }

        internal static void WriteLocalisedConversionLog(string _msg, params string[] _params)
        {
            ConversionLog.AppendLine(Language.GetString(_msg, _params));
        }
		
        internal delegate void NodeVisitor(YYGMLAstNode _node, object _data);

        /// <summary>
        /// Pre-order, depth first. The visitor sees a node before its children, and siblings are
        /// followed through m_pNext. For A with children B and C, where B has child D, the order is
        /// A, B, D, C. A null node does nothing, and recursion depth equals tree depth.
        /// </summary>
        internal static void VisitAllNodes(YYGMLAstNode _node, object _data, NodeVisitor _del)
        {
            if (_node != null)
            {
                _del(_node, _data);
                for (YYGMLAstNode child = _node.m_pChild; child != null; child = child.m_pNext)
                    VisitAllNodes(child, _data, _del);
            }
        }
    }
}
