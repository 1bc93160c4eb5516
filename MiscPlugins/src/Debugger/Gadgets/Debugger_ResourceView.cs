/*
 * Shows the project's code-bearing resources as a lazily built tree. BuildFilterList first marks
 * every resource that holds code itself or through a descendant, and BuildTree then creates data
 * nodes for just those, A to Z with folders first. ConstructNode turns each data node into its GUI
 * row when the tree asks for it. m_nodeIdMap links resources and sub-resources to their nodes, so
 * a ScriptLocation from OnViewSource can select the matching row. When the connection becomes
 * Connected, rows whose code the debugger lacks are removed or greyed. Extension function rows
 * come from reading extension files and splitting them at #define lines into a static cache.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    internal class Debugger_ResourceView : LazyTreeView, IDebugView
    {
        /// <summary>
        /// Static, so every instance shares it. It maps an extension function's external name to
        /// the text that followed its #define line, and a null or empty value marks a name with no
        /// code. Destroy replaces it with a fresh dictionary.
        /// </summary>
        private static IDictionary<string, string> m_extensionFuncCache = new Dictionary<string, string>();

        /// <summary>
        /// Tree data for one row. Resource is the owning resource, and SubResource, when set, is
        /// the event, moment, room instance or extension function whose code the row stands for.
        /// </summary>
        private class ResourceDataNode : TreeDataNode
        {
            public string Label;
            public string ImagePath;

            public ResourceBase Resource;
            public ResourceBase SubResource;

            /// <summary>
            /// Kept on the data node so that a row which ConstructNode builds later still gets the
            /// greyed style and tooltip.
            /// </summary>
            public bool Deactivated;


            public ResourceDataNode() { }

            public ResourceDataNode(ResourceBase _resId, ResourceBase _subId, string _label, string _imagePath)
            {
                Resource = _resId;
                SubResource = _subId;
                Label = _label;
                ImagePath = _imagePath;
            }
        }

        private LayoutID m_NodeLabelId = new LayoutID("node_label");
        private LayoutID m_NodeImageId = new LayoutID("node_image");

        /// <summary>
        /// Keyed by SubResource when one is set, otherwise by Resource, as AddNodeLookup does. Only
        /// non-container resources, sub-resource rows and rooms with creation code are added.
        /// Folder, object, timeline and extension rows are not, so a ScriptLocation cannot select
        /// them. Reset replaces the map and Destroy sets it to null.
        /// </summary>
        private Dictionary<ResourceBase, ResourceDataNode> m_nodeIdMap = new Dictionary<ResourceBase, ResourceDataNode>();

        /// <summary>
        /// Looked up by the runtime type name from GetType().Name, so only these exact types get a
        /// tooltip. The values are localisation keys shown on greyed rows.
        /// </summary>
        static Dictionary<string, string> ms_tooltipMap = new Dictionary<string, string>
                                                    {
                                                        {"GMRoom", "Debugger_RoomNoCode"},
                                                        {"GMObject", "Debugger_ObjectNoCode"},
                                                        {"GMScript", "Debugger_ScriptNoCode"},
                                                        {"GMTimeline", "Debugger_TimeLineNoCode"},
                                                        {"GMExtension", "Debugger_ExtensionNoCode"},
                                                    };

        /// <summary>
        /// The last location received from OnViewSource, kept so that Reset can select it again
        /// after rebuilding the tree.
        /// </summary>
        private ScriptLocation m_scriptLocation = null;


        public Debugger_ResourceView()
        {
            // Before the project has loaded, the view stays empty and is not subscribed to
            // connection changes, so Reset is the only way it gets filled.
            if(!IDE.IsProjectLoadingComplete)
            {
                CreateNodeFunc = ConstructNode;
                DebuggerManager.OnViewSource.DoEveryTime(DebuggerViewSource);
                LayoutCreated();
                ShowTreeLines = true;
                HideTreeLinesAtRoot = true;
                return;
            }
            
            // Once loading is complete, the tree is built at once, and the view listens for the
            // connection so that UpdateEmptySourceNodes can prune it.
            CreateNodeFunc = ConstructNode;
            DebuggerManager.OnViewSource.DoEveryTime(DebuggerViewSource);
            DebuggerManager.OnConnectionChanged.DoEveryTime(DebuggerOnConnectionChanged);

            BuildTreeStructure();

            LayoutCreated();
            ShowTreeLines = true;
            HideTreeLinesAtRoot = true;

            if(m_scriptLocation != null)
            {
                SelectScriptNode(m_scriptLocation);
            }
        }

        /// <summary>
        /// Called through CreateNodeFunc for each data node that needs a row. Folders get the
        /// folder expander style and their own name as the caption. Other rows get an icon when
        /// ImagePath is set, the stored label, and an expander only when they have child nodes.
        /// </summary>
        private LazyTreeViewNode ConstructNode(TreeDataNode _dataNode)
        {
            ResourceDataNode resNode = _dataNode as ResourceDataNode;
            LazyTreeViewNode treeNode = new LazyTreeViewNode();
            GMFolder folder = resNode.Resource as GMFolder;

            if(folder != null)
            {
                treeNode.SetExpandCollapseStyleName("treeview_folder");
            }
            else
            {
                // Icon
                if(resNode.ImagePath != null)
                {
                    Image icon = new Image();
                    icon.HandleMouseEvents = false;
                    icon.StyleName = "resource_icon";
                    icon.LayoutID = m_NodeImageId;
                    icon.FontImagePath = resNode.ImagePath;
                    treeNode.NodeAddGadget(icon, -1);
                }

                bool hasChildren = (resNode.Nodes != null) && (resNode.Nodes.Count > 0);
                treeNode.HideExpandCollapse = !hasChildren;
            }

            // Label
            Label label = new Label();
            label.AcceptsFlow = false;
            label.StyleName = "resource_label";
            label.LayoutID = m_NodeLabelId;
            treeNode.NodeAddGadget(label, -1);

            if(folder == null)
            {
                label.Caption = resNode.Label;
            }
            else
            {
                label.Caption = folder.name;
            }

            // Applies a deactivation that was set on the data node before its row existed.
            if(resNode.Deactivated)
            {
                DeactivateNode(treeNode, resNode.Resource, true);
            }

            // Double click opens the source
            if(folder == null)
            {
                // The type checks are exact, so only sub-resource rows, rooms and scripts open
                // their source on double-click.
                if((resNode.SubResource != null) || (resNode.Resource.GetType() == typeof(GMRoom)) || (resNode.Resource.GetType() == typeof(GMScript)))
                {
                    treeNode.OnMouseLeftDoubleClick.DoEveryTime(new MouseCallback((float _x, float _y, eMouseButtons _buttons) =>
                    {
                        // Deactivated is read when the click happens, so greying a row out after
                        // it is built also disables the click. Line -1 makes DebuggerViewSource
                        // store the location without selecting, so the click does not re-select
                        // the row.
                        if(!resNode.Deactivated && DebuggerManager.OnViewSource.HasListeners)
                        {
                            DebuggerManager.OnViewSource.Throw(new object[] { new ScriptLocation(resNode.Resource, resNode.SubResource, -1) });
                        }
                    }));
                }
            }

            return treeNode;
        }

        /// <summary>
        /// Looks up the sub-resource first, matching the key AddNodeLookup used. For example, an
        /// object event location finds the GMEvent row, not the GMObject row. Does nothing when
        /// neither value is set or no row is mapped.
        /// </summary>
        private void SelectScriptNode(ScriptLocation _scriptlocation)
        {
            ResourceBase resource = null;
            if(_scriptlocation.Subresource != null)
            {
                resource = _scriptlocation.Subresource;
            }
            else if(_scriptlocation.Resource != null)
            {
                resource = _scriptlocation.Resource;
            }
            ResourceDataNode node;
            if((resource != null) && m_nodeIdMap.TryGetValue(resource, out node))
            {
                SelectDataNode(node, true, false); 
            }
        }

        /// <summary>
        /// Every location is stored, even one with Line -1, so that a later Reset can select it.
        /// Only locations with a real line select a row now.
        /// </summary>
        private void DebuggerViewSource(ScriptLocation _scriptlocation)
        {
            m_scriptLocation = _scriptlocation;
            if(_scriptlocation.Line==-1) { return; }

            SelectScriptNode(_scriptlocation);
        }

        /// <summary>
        /// Pruning runs once per subscription. After the first Connected state the handler
        /// unsubscribes, and only Reset subscribes it again.
        /// </summary>
        private void DebuggerOnConnectionChanged(eConnectionState _connection)
        {
            if(_connection == eConnectionState.Connected)
            {
                UpdateEmptySourceNodes();
                DebuggerManager.OnConnectionChanged.Remove(DebuggerOnConnectionChanged);
            }
        }

        /// <summary>
        /// A later node with the same key replaces the earlier one.
        /// </summary>
        private void AddNodeLookup(ResourceDataNode _dataNode)
        {
            if(_dataNode.SubResource != null)
            {
                m_nodeIdMap[_dataNode.SubResource] = _dataNode;
            }
            else if(_dataNode.Resource != null)
            {
                m_nodeIdMap[_dataNode.Resource] = _dataNode;
            }
        }

        /// <summary>
        /// Records the state on the data node and restyles the row only if it already exists.
        /// Otherwise ConstructNode applies the state when it builds the row.
        /// </summary>
        private void DeactivateNode(ResourceDataNode _dataNode, bool _bDeactivate = true)
        {
            _dataNode.Deactivated = _bDeactivate;
            if(_dataNode.GuiNode != null)
            {
                DeactivateNode(_dataNode.GuiNode, _dataNode.Resource, _bDeactivate);
            }
        }

        /// <summary>
        /// A tooltip is set only for types listed in ms_tooltipMap, but reactivation clears it for
        /// any type. A missing label or icon is skipped; rows built without an ImagePath have no
        /// icon.
        /// </summary>
        private void DeactivateNode(TreeViewNode _node, ResourceBase _resource, bool _bDeactivate = true)
        {
            Label label = _node.FindGadget<Label>(m_NodeLabelId.Name, true);
            Image icon = _node.FindGadget<Image>(m_NodeImageId.Name, true);

            if(_bDeactivate)
            {
                // Tooltip
                string tooltip;
                if((_resource != null) && ms_tooltipMap.TryGetValue(_resource.GetType().Name, out tooltip))
                {
                    _node.ToolTipLocalisationCaption = tooltip;
                }

                // Colour
                if(label != null)
                {
                    label.StyleName = "label_deactivated";
                }
                if(icon != null)
                {
                    icon.StyleName = "image_deactivated";
                }
            }
            // Reactivate
            else
            {
                // Tooltip
                _node.ToolTipLocalisationCaption = null;

                // Colour
                if(label != null)
                {
                    label.StyleName = "label_reactivated";
                }
                if(icon != null)
                {
                    icon.StyleName = "image_reactivated";
                }               
            }
        }

        /// <summary>
        /// A node whose code key is null or empty counts as having code. A sub-resource row without
        /// code is removed. If that leaves its parent with no children, the parent loses its
        /// expander and is greyed out, unless the removed row was a room instance. A node without a
        /// sub-resource that has no code is greyed out in place.
        /// </summary>
        private void UpdateEmptySourceNodes()
        {
            // Destroy sets the map to null, so the method returns early after destruction.
            if(m_nodeIdMap==null) { return; }

            foreach(ResourceDataNode node in m_nodeIdMap.Values)
            {
                bool bHasCode = true;
                string codeKey = DebuggerHelpers.ResourceView.CodeKeyName(node.Resource, node.SubResource);
                if(!string.IsNullOrEmpty(codeKey))
                {
                    bHasCode = DebuggerManager.ScriptHasCode(codeKey);
                }

                if(!bHasCode)
                {
                    if(node.SubResource != null)
                    {
                        // Taken before the node is removed, then checked afterwards for remaining
                        // children.
                        ResourceDataNode parent = node.ParentNode as ResourceDataNode;
                        RemoveDataNode(node);

                        if(parent != null)
                        {
                            if((parent.Nodes==null) || (parent.Nodes.Count==0))
                            {
                                if(node.SubResource.GetType() != typeof(GMRInstance))
                                {
                                    // When there is no creating code with populated instances.
                                    DeactivateNode(parent, true);
                                }
                                if(parent.GuiNode != null)
                                {
                                    parent.GuiNode.HideExpandCollapse = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        DeactivateNode(node);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds from scratch: it clears the rows and the lookup map, subscribes to connection
        /// changes again and builds the tree. It then selects the last viewed location. Removing
        /// the handler first avoids registering it a second time.
        /// </summary>
        public void Reset()
        {
            RemoveAllNodes();
            m_nodeIdMap = new Dictionary<ResourceBase, ResourceDataNode>();
            DebuggerManager.OnConnectionChanged.Remove(DebuggerOnConnectionChanged);
            DebuggerManager.OnConnectionChanged.DoEveryTime(DebuggerOnConnectionChanged);

            BuildTreeStructure();

            if(m_scriptLocation != null)
            {
                SelectScriptNode(m_scriptLocation);
            }
        }
        
        /// <summary>
        /// Makes two passes over the project's resources. The first fills resMap with every
        /// resource that holds code itself or through any descendant. The second builds nodes only
        /// for those, so folders with no code inside are left out.
        /// </summary>
        private void BuildTreeStructure()
        {
            IEnumerable<ResourceBase> resRefs = ProjectManager.Current.GetResources(ContainerSorting.None, true);
            HashSet<ResourceBase> resMap = new HashSet<ResourceBase>();

            // For filtering
            foreach(ResourceBase resId in resRefs)
            {
                BuildFilterList(resId, resMap);
            }

            // For display
            foreach(ResourceBase resId in ContainerSorting.AtoZFoldersFirst(resRefs.Where(resId => resMap.Contains(resId))))
            {
                BuildTree(resId, resMap, RootDataNode);
            }
        }

        /// <summary>
        /// Creates the node for one resource and its children, and attaches it to the parent only
        /// after the children are added. Folders recurse into their filtered children. Objects,
        /// timelines, rooms and extensions get one row per event, moment, instance with creation
        /// code, or extension function. Other resources become a mapped leaf.
        /// </summary>
        private void BuildTree(ResourceBase _resId, HashSet<ResourceBase> _resMap, TreeDataNode _parentNode)
        {
            ResourceBase resRef = _resId;
            string imagePath = ResourcesHelper.GetResourceIcon(_resId);
            ResourceDataNode node = new ResourceDataNode(_resId, null, resRef.name, imagePath);

            if(resRef is IResourceContainer)
            {
                GMFolder folder = resRef as GMFolder;

                // Regular sub-folder - recursion.
                if(folder != null)
                {
                    foreach(ResourceBase subId in ContainerSorting.AtoZFoldersFirst(folder.GetResources(ContainerSorting.None, true).Where(_idRef => _resMap.Contains(_idRef))))
                    {
                        BuildTree(subId, _resMap, node);
                    }
                }
                else
                {
                    // Objects
                    GMObject obj;
                    if((obj = resRef as GMObject) != null)
                    {
                        // Sorted by eventType * 1000 + eventNum. For example, type 3 number 2
                        // gives 3002, which comes before type 4 number 0 at 4000. The order
                        // follows type, then number, while eventNum stays below 1000.
                        foreach(GMEvent evnt in obj.eventList.OrderBy(_evnt => _evnt.eventType * 1000 + _evnt.eventNum))
                        {
                            string caption = ResourcesHelper.GetLocalisedShortName(evnt);
                            string imagePath2 = EventNames.GetEventIconPath(evnt.eventType, evnt.eventNum);

                            ResourceDataNode subNode = new ResourceDataNode(_resId, evnt, caption, imagePath2);
                            AddDataNode(subNode, node);
                            AddNodeLookup(subNode);
                        }
                    }

                    // TimeLines
                    GMTimeline timeLine;
                    if((timeLine = resRef as GMTimeline) != null)
                    {
                        foreach(GMMoment moment in timeLine.momentList)
                        {
                            string caption = string.Format(Language.GetString("Debugger_TimelineMoment"), moment.moment.ToString());
                            ResourceDataNode subNode = new ResourceDataNode(_resId, moment.evnt, caption, null);
                            AddDataNode(subNode, node);
                            AddNodeLookup(subNode);
                        }
                    }

                    // Rooms
                    GMRoom room;
                    if((room = resRef as GMRoom) != null)
                    {
                        // Creation code defaults to "" when no script is present.
                        if(string.IsNullOrEmpty(room.creationCodeFile))
                        {
                            // A room without creation code stays in the tree greyed out and is not
                            // mapped, so it cannot be selected.
                            DeactivateNode(node, true);
                        }
                        else
                        {
                            AddNodeLookup(node);
                        }

                        // Room instances creation code.
                        foreach(GMRInstance rInstance in room.adapter<GMRoomAdapter>().AllInstances().Where(_inst => _inst.hasCreationCode))
                        {
                            ResourceDataNode subNode = new ResourceDataNode(_resId, rInstance, rInstance.name, null);
                            AddDataNode(subNode, node);
                            AddNodeLookup(subNode);
                        }
                    }

                    // Extensions
                    GMExtension ext;
                    if((ext = resRef as GMExtension) != null)
                    {
                        AddExtensionScriptNodes(ext, node);
                    }
                }
            }
            // Just a node
            else
            {
                AddNodeLookup(node);
            }

            AddDataNode(node, _parentNode);
        }

        /// <summary>
        /// A post-order check: a resource is kept if it qualifies itself or if any child does. The
        /// |= operator does not short-circuit, so every child is still visited and every qualifying
        /// descendant reaches _resMap.
        /// </summary>
        private bool BuildFilterList(ResourceBase _resId, HashSet<ResourceBase> _resMap)
        {
            bool included = false;

            ResourceBase resRef = _resId;
            if(IncludeResource(resRef))
            {
                included = true;
            }

            // Resources with script in sub resources -  eg. Object events.
            IResourceContainer container = resRef as IResourceContainer;
            if((container != null) && container.ContainsChildren())
            {
                foreach(ResourceBase subId in container.GetResources(ContainerSorting.None, true))
                {
                    included |= BuildFilterList(subId, _resMap);
                }
            }

            if(included)
            {
                _resMap.Add(_resId);
            }

            return included;
        }

        /// <summary>
        /// Scripts, rooms and extensions always qualify. Objects and timelines qualify only with at
        /// least one event or moment.
        /// </summary>
        private bool IncludeResource(ResourceBase _res)
        {
            if(_res is GMScript) { return true; }

            GMObject obj;
            if((obj = _res as GMObject) != null && obj.eventList.Any()) { return true; }

            GMTimeline timeLine;
            if((timeLine = _res as GMTimeline) != null && timeLine.momentList.Any()) { return true; }

            if(_res is GMRoom) { return true; }

            if(_res is GMExtension) { return true; }

            return false;
        }

        /// <summary>
        /// The function is the SubResource, so the lookup map is keyed by the function, not the
        /// extension.
        /// </summary>
        private void AddExtensionScriptNode(GMExtension _ext, GMExtensionFunction _func, ResourceDataNode _parentNode)
        {
            ResourceDataNode node = new ResourceDataNode(_ext, _func, _func.name, null);
            AddDataNode(node, _parentNode);
            AddNodeLookup(node);
        }

        /// <summary>
        /// The extension row starts greyed and is reactivated as soon as a function with code is
        /// added. Functions with both a name and an external name are looked up in the cache. On a
        /// miss, the first such function in a file triggers a read of that file. Later misses in
        /// the same file are queued in pendingFuncs and resolved when the read callback runs.
        /// </summary>
        private void AddExtensionScriptNodes(GMExtension _extension, ResourceDataNode _node)
        {
            Dictionary<GMExtensionFile, IList<GMExtensionFunction>> pendingFuncs = new Dictionary<GMExtensionFile, IList<GMExtensionFunction>>();
            DeactivateNode(_node, true);

            foreach(GMExtensionFile file in _extension.files)
            {
                // Tracked per file, so each file is read at most once per call.
                bool fileqInProgress = false;

                foreach(GMExtensionFunction function in file.functions)
                {
                    // Is a function/script - not a constant
                    if((!string.IsNullOrEmpty(function.name)) && (!string.IsNullOrEmpty(function.externalName)))
                    {
                        string scriptContent;
                        if(m_extensionFuncCache.TryGetValue(function.externalName, out scriptContent))
                        {
                            // A cached empty or null entry marks a constant, so only this
                            // function is skipped.
                            if(string.IsNullOrEmpty(scriptContent))
                            {
                                continue;
                            }
                            else
                            {
                                AddExtensionScriptNode(_extension, function, _node);
                                DeactivateNode(_node, false);
                            }
                        }
                        else
                        {
                            if(!fileqInProgress)
                            {
                                fileqInProgress = true;

                                // Read in the entire file
                                string filePath = DebuggerHelpers.GetResourceFilename(_extension, function);
                                GMExtensionFunction thisFunction = function;
                                GMExtensionFile thisFile = file;
                                ReadFile(filePath, delegate(string _content, bool _success)
                                {
                                    // A failed read leaves the cache unchanged, so the next build
                                    // tries the file again.
                                    if(!_success) { return; }

                                    ParseExtensionFile(_content);

                                    // Resolve constants
                                    string scriptContent2;
                                    // A name that is still missing after parsing is cached as
                                    // null, so later builds skip it without reading the file
                                    // again.
                                    if(m_extensionFuncCache.TryGetValue(thisFunction.externalName, out scriptContent2))
                                    {
                                        DebuggerHelpers.SaveExtensionFunction(thisFunction, scriptContent2);

                                        if(!string.IsNullOrEmpty(scriptContent2))
                                        {
                                            AddExtensionScriptNode(_extension, thisFunction, _node);
                                            DeactivateNode(_node, false);
                                        }
                                    }
                                    else
                                    {
                                        // This is a constant (Not code) Setting it to null to remove it.
                                        m_extensionFuncCache[thisFunction.externalName] = null;
                                    }

                                    // Resolved all pending constants
                                    if(pendingFuncs.ContainsKey(thisFile))
                                    {
                                        foreach(GMExtensionFunction pendingFunc in pendingFuncs[thisFile])
                                        {
                                            if(m_extensionFuncCache.TryGetValue(pendingFunc.externalName, out scriptContent2))
                                            {
                                                DebuggerHelpers.SaveExtensionFunction(pendingFunc, scriptContent2);

                                                AddExtensionScriptNode(_extension, pendingFunc, _node);
                                                DeactivateNode(_node, false);
                                            }
                                            else
                                            {
                                                // This is a constant (Not code) Setting it to null to remove it.
                                                m_extensionFuncCache[pendingFunc.externalName] = null;
                                            }
                                        }
                                    }
                                });
                            }
                            else
                            {
                                if(!pendingFuncs.ContainsKey(file))
                                {
                                    pendingFuncs[file] = new List<GMExtensionFunction>();
                                }
                                pendingFuncs[file].Add(function);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports through _complete with (text, true) when the file exists and is read. A missing
        /// file or either error callback gives (null, false).
        /// </summary>
        private static void ReadFile(string _path, System.Action<string, bool> _complete)
        {
            FileSystem.FileExists(_path,
            delegate (object _r, object _d)
            {
                FileError fileResult = (FileError) (int) _r;
                if(fileResult == FileError.OK)
                {
                    // Read in the file
                    FileSystem.ReadText(_path,
                    delegate (object _result, object _data)
                    {
                        string content = _result as string;
                        _complete(content, true);
                    },
                    delegate (FileError _error, string _result, object _data)
                    {
                        // Fail
                        _complete(null, false);
                    }
                    );
                }
                else
                {
                    // Fail
                    _complete(null, false);
                }
            },
            delegate (FileError _error, string _message, object _data)
            {
                // Fail
                _complete(null, false);
            }
            );
        }

        /// <summary>
        /// Splits the text into sections at lines starting with #define. The trimmed rest of that
        /// line names the section, and the lines up to the next #define form its body. For example,
        /// "#define foo" followed by "return 1;" caches foo as "return 1;" plus a newline. Lines
        /// before the first #define are dropped, and a name already in the cache keeps its first
        /// body.
        /// </summary>
        private static void ParseExtensionFile(string _content)
        {
            using(StringReader reader = new StringReader(_content))
            {
                string line;
                string currentFunction = null;
                StringBuilder currentContent = new StringBuilder();

                while((line = reader.ReadLine()) != null)
                {
                    if(line.StartsWith("#define"))
                    {
                        if((!string.IsNullOrEmpty(currentFunction)) && (!m_extensionFuncCache.ContainsKey(currentFunction)))
                        {
                            m_extensionFuncCache[currentFunction] = currentContent.ToString();
                        }

                        currentContent = new StringBuilder();
                        currentFunction = line.Remove(0, "#define".Length).Trim();
                    }
                    else
                    {
                        currentContent.AppendLine(line);
                    }
                }

                if((!string.IsNullOrEmpty(currentFunction)) && (!m_extensionFuncCache.ContainsKey(currentFunction)))
                {
                    m_extensionFuncCache[currentFunction] = currentContent.ToString();
                }
            }
        }
        
        /// <summary>
        /// Emptying the static cache affects every other instance of this view too.
        /// </summary>
        public override void Destroy()
        {
            DebuggerManager.OnViewSource.Remove(DebuggerViewSource);
            DebuggerManager.OnConnectionChanged.Remove(DebuggerOnConnectionChanged);

            m_nodeIdMap = null;
            m_extensionFuncCache = new Dictionary<string, string>();

            base.Destroy();
        }
    }
}
