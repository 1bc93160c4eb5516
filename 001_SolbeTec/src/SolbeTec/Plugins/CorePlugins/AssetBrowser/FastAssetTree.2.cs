/*
 * Wraps the project's room order tree as drag-and-drop quick-access nodes, and holds the sort and
 * filter state for the asset browser. QARoomOrderChild builds a fresh child wrapper each time its
 * children are asked for, checks drops before moving nodes through the project, and lets only
 * group nodes be renamed. SortFilterParams keeps the sort order, search term, type list and tag
 * list, and raises OnSortFilterChanged only when a value really changes. It marks each event as a
 * sort change or a filter change. It also writes its filter to a single "type:… tags:… search:…"
 * string and reads it back, and that string is the form stored in preferences.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Core.Utils;
using System.Text;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    internal class QARoomOrderChild : QuickAccessNode
    {
        AssetBrowserModule  m_assetBrowser  = null;
        GMRoomOrderNode     m_node          = null;
        public QARoomOrderChild(AssetBrowserModule _assetBrowser, GMRoomOrderNode _node) : base(string.Empty, null)
        {
            m_assetBrowser = _assetBrowser;
            m_node = _node;
            bGroup = _node.IsGroupNode;

            // Group nodes take the folder asset's icon, preferring the font icon over the image
            // path, while room nodes use their room resource's icon.
            if (bGroup)
            {
                IDEAssetData iconData = IDEAssetData.GetData(typeof(GMFolder).Name);
                if (iconData != null)
                    IconPath = iconData.fontIcon ?? iconData.iconPath;
            }
            else
            {
                IconPath = ResourcesHelper.GetResourceIcon(m_node.roomId);
            }
        }

        public override System.Collections.IEnumerable GetChildren()
        {
            if (m_node.children != null)
            {
                // New wrappers are built on every call, so no child state is cached, and a node
                // with no children or an empty child list both report null.
                List<QARoomOrderChild> l = m_node.children.Select((GMRoomOrderNode _node) => { return new QARoomOrderChild(m_assetBrowser, _node); }).ToList();
                if (!l.Any())
                    return null;
                return l;
            }
            return null;
        }

        public GMRoomOrderNode  RoomOrderNode  { get { return m_node; } }

        public override IdReference ResourceId() { return m_node.roomId; }

        public override string GetName()
        {
            if (m_node.IsGroupNode)
                return m_node.groupName;
            return m_node.roomId.name;
        }

        public override bool    AllowReorder    { get { return true; } }
        public override bool    AllowDrag       { get { return true; } }
        public override bool    ExpandOnClick   { get { return false; } }

        /// <summary>
        /// Handles a drop on the tree's root: with _bDoDrop false it only checks that every key
        /// resolves to a room order node, and with it true it moves each node to the top level with
        /// parent null and index -1.
        /// </summary>
        public static bool RootDropHandler(List<object> _nodeKeys, bool _bDoDrop, FastAssetTree.eDropLocation  _dropLocation)
        {
            // The query is lazy, so each later Any, Contains or foreach resolves the keys again.
            IEnumerable<GMRoomOrderNode> nodes = _nodeKeys.Select((object _key) => { return FastAssetTree.RoomOrderNodeFromKey(_key); });
            if (nodes.Any((GMRoomOrderNode _node) => { return _node == null; }))
                return false;

            if (_bDoDrop)
            {
                GMProject project = ProjectInfo.Current;
                foreach (GMRoomOrderNode node in nodes)
                    project.MoveRoomOrder(node, null, -1);
            }
            return true;
        }

        /// <summary>
        /// A call with _bDoDrop false only checks whether the drop is allowed, for drag feedback,
        /// and a call with it true makes the same checks and then moves the nodes.
        /// </summary>
        public override bool HandleDroppedNodes(List<object> _nodeKeys, bool _bDoDrop, FastAssetTree.eDropLocation _dropLocation)
        {
            IEnumerable<GMRoomOrderNode> nodes = _nodeKeys.Select((object _key) => { return FastAssetTree.RoomOrderNodeFromKey(_key); });
            if (nodes.Any((GMRoomOrderNode _node) => { return _node == null; }))
                return false;

            // can't drop a node on itself
            if (nodes.Contains(RoomOrderNode))
                return false;

            // Dropping onto a group puts the nodes inside it, and any other drop makes them
            // siblings of this node, where a null parent means the top level.
            GMRoomOrderNode newParent = null;
            if (RoomOrderNode.IsGroupNode && _dropLocation==FastAssetTree.eDropLocation.OnNode)
                newParent = RoomOrderNode;
            else
                newParent = RoomOrderNode.parent;

            // can't drop any node into one of it's children (circular drag)
            for (GMRoomOrderNode node = newParent; node != null; node = node.parent)
            {
                if (nodes.Contains(node))
                    return false;
            }

            if (_bDoDrop)
            {
                GMProject project = m_assetBrowser.Project;
                // An OnNode drop keeps -1 for the index, while Above and Below work out a position
                // from this node's index among its siblings.
                int nodeIndex = -1;
                if (_dropLocation != FastAssetTree.eDropLocation.OnNode)
                {
                    List<GMRoomOrderNode> _children = newParent?.children ?? project.RoomOrderNodes;
                    nodeIndex = _children.IndexOf(RoomOrderNode);
                    // Below inserts after the target, so a target at index 2 gives index 3, and a
                    // target that is not found leaves the index at -1.
                    if (_dropLocation == FastAssetTree.eDropLocation.Below && nodeIndex != -1)
                        nodeIndex++;
                }

                // Each moved node sets the next insert position to just after itself, which keeps
                // the dragged nodes in order: a first node placed at 3 sends the second to 4.
                foreach (GMRoomOrderNode node in nodes)
                {
                    int newIndex = project.MoveRoomOrder(node, newParent, nodeIndex);
                    if (newIndex != -1)
                        nodeIndex = (newIndex + 1);
                }
            }
            return true;
        }

        /// <summary>
        /// Only group nodes offer a rename handler, so rooms cannot be renamed from this tree.
        /// </summary>
        public override RenameDelegate RenameDelegate()
        {
            if (bGroup)
                return GroupRename;
            return null;
        }

        void GroupRename(string _newName)
        {
            // The new name is applied only if the validator accepts it, and a rejected name leaves
            // the group unchanged.
            if (ResourceValidation.RoomOrderGroupNameValidator(RoomOrderNode, _newName, true))
            {
                m_assetBrowser.Project.RenameRoomOrderGroup(RoomOrderNode, _newName);
            }
        }
    }

    public class AssetExtContext
    {
        public List<IdReference> AssetList;

        /// <summary>
        /// The last entry of AssetList counts as the selected asset, and a null or empty list gives
        /// null.
        /// </summary>
        public IdReference SelectedAsset
        {
            get { return (AssetList != null && AssetList.Any()) ? AssetList[AssetList.Count - 1] : null; }
        }

        public AssetExtContext(List<IdReference> _assetList)
        {
            AssetList = _assetList;
        }
    }

    public class IconParams
    {
        public string StyleName;
        public bool ShowOnHover;
        public ClickDelegate ClickAction;
    }

    /// <summary>
    /// Listeners get two flags: the first is true when the sort changed and the second is true when
    /// the filter changed.
    /// </summary>
    class SortFilterParams
    {
        public delegate void SortFilterChange(bool _sortChanged, bool _filterChanged);
        public WeakEvent<SortFilterChange> OnSortFilterChanged;

        eSortType       m_sortType;
        /// <summary>
        /// The sort setters raise an event only when the value differs, so setting the same value
        /// again does not re-sort.
        /// </summary>
        public eSortType SortType { get { return m_sortType;}
                                    set { if (value != m_sortType) { m_sortType = value;
                                                                     OnSortFilterChanged?.Throw(true, false); } } }

        bool            m_bFoldersFirst;
        public bool FoldersFirst{   get {return m_bFoldersFirst;}
                                    set { if (value != m_bFoldersFirst) { m_bFoldersFirst = value;
                                                                          OnSortFilterChanged?.Throw(true, false); } } }

        string m_searchTerm;
        public string SearchTerm{   get {return m_searchTerm;}
                                    set { if (value != m_searchTerm) { m_searchTerm = value;
                                                                       OnSortFilterChanged?.Throw(false, true); } } }

        /// <summary>
        /// Changing WholeWord raises no event.
        /// </summary>
        public bool WholeWord;

        List<Type>      m_types;
        public List<Type> Types
        {
            get { return m_types; }
            // A null value is ignored, and a list with the same count and no new members counts as
            // unchanged, so reordering the same types raises nothing.
            set { if (value != null) {
                    if (m_types == null || value.Count != m_types.Count || value.Except(m_types).Any())
                    {
                        m_types = value;
                        OnSortFilterChanged?.Throw(false, true);
                    }
                  }
                }
        }

        List<string>    m_tagList;
        public List<string> TagList {   get {return m_tagList;} 
                                        // The value is de-duplicated, and null becomes an empty
                                        // list, so m_tagList is never set to null through this
                                        // setter.
                                        set { var list = value != null ? value.Distinct().ToList() : new List<string>();

                                               if (list.Count != m_tagList.Count || list.Except(m_tagList).Any())
                                               {
                                                   m_tagList = list;
                                                   OnSortFilterChanged?.Throw(false, true);
                                               }
                                            }
                                    }

        public string TagString { get { return string.Join(",", m_tagList); } }
                
        public bool IsFiltered
        {
            get
            {
                // Turning on sort options or WholeWord alone does not make the params count as
                // filtered.
                return !string.IsNullOrEmpty(SearchTerm) || TagList.Any() || Types.Any();
            }
        }

        public void RemoveType(Type _type)
        {
            if (m_types.Remove(_type))
            {
                OnSortFilterChanged.Throw(false, true);
            }
        }

        public void RemoveTag(string _tag)
        {
            if (m_tagList.Remove(_tag))
            {
                OnSortFilterChanged.Throw(false, true);
            }
        }

        /// <summary>
        /// m_tagList has to exist before TagList or IsFiltered reads it. Events raised here reach
        /// no one, because OnSortFilterChanged is still unset.
        /// </summary>
        public SortFilterParams()
        {
            SearchTerm = string.Empty; WholeWord=false;
            SortType = AssetBrowserModule.Preferences.defaultSortOrder;
            FoldersFirst = AssetBrowserModule.Preferences.defaultSortFoldersFirst;
            m_tagList = new List<string>();
            Types = new List<Type>();
        }

        /* FILTER STRING 
         * The filter string is a string all filter options, as they appear in the filter controls.
         * Used to built filter options and also to persist recently selected filter options
         * in prefernces
         * */
        public string ToFilterString()
        {
            StringBuilder sb = new StringBuilder();

            if (Types.Any())
            {
                // Type names lose a leading "GM" and are lower-cased, so GMSprite is written as
                // "sprite", which FromFilterString maps back.
                var TypesAsStrings = Types.Select((Type _t) => { return _t.Name.StartsWith("GM") ? _t.Name.Substring(2).ToLower() : _t.Name.ToLower(); });
                sb.AppendFormat("type:{0} ", string.Join(",", TypesAsStrings));
            }

            var tagString = TagString;
            if (!string.IsNullOrEmpty(tagString))
                sb.AppendFormat("tags:{0} ", tagString);

            if (!string.IsNullOrEmpty(SearchTerm))
                sb.AppendFormat("search:{0}", SearchTerm);

            // With types GMSprite and GMObject, tags ui and hud and search "door", this gives
            // "type:sprite,object tags:ui,hud search:door". Trim drops the trailing space when
            // there is no search term.
            return sb.ToString().Trim();
        }

        // Used to print out the filter string as it appears in the filter list
        public static string FilterDisplayString(string _filterString)
        {
            if (string.IsNullOrEmpty(_filterString))
                return "Default";
            return _filterString;
        }

        // Parse the filter string from the filter drop down, or from preferences
        public void FromFilterString(string str)
        {
            // Splits the string at each known key written as " key:". The value of each key runs
            // from just after its colon to the start of the next key, and text before the first
            // key is ignored.
            string[] parts = new string[] { "type", "tags", "search" };
            Dictionary<string, string> _params = new Dictionary<string, string>();

            string currentParam = null;
            int strStart = 0;

            // The leading space lets a key at the very start match the " key:" pattern.
            str = " " + str.Trim();

            for (int idx = 0; idx < str.Length - 1; ++idx)
            {
                if (str[idx] == ':')
                {
                    ++idx;
                    for (int idx2 = 0; idx2 < parts.Length; ++idx2)
                    {
                        var part = " " + parts[idx2] + ":";
                        // The colon has already been passed, so the text just before idx must be
                        // the whole " key:" pattern. A colon in any other place is skipped.
                        if (idx >= part.Length && str.Substring(idx - part.Length, part.Length) == part)
                        {
                            if (currentParam != null)
                            {
                                // For " type:sprite tags:ui", reaching "tags:" closes the type
                                // value as the text between the two keys, "sprite " with its
                                // trailing space.
                                _params[currentParam] = str.Substring(strStart, idx - strStart - part.Length);
                            }
                            currentParam = parts[idx2];
                            strStart = idx;
                        }
                    }
                }
            }

            if (currentParam != null)
                _params[currentParam] = str.Substring(strStart);

            foreach (string key in _params.Keys)
            {
                Console.WriteLine("{0}:{1}", key, _params[key]);
            }

            // The fields are set directly rather than through the setters, so no events fire for
            // each change and one event is raised at the end.
            m_types.Clear();
            string ss;           
            if (_params.TryGetValue("type", out ss))
            {
                string[] types = ss.Split(',');
                List<Type> sortTypes = new List<Type>();

                var metaData = SerialiseInfo.MetaData();

                foreach (string tname in types)
                {
                    // A name matches a type's full name or its name without the "GM" prefix,
                    // ignoring case. Names that match no type are dropped without notice.
                    SerialiseMetaData md = metaData.FirstOrDefault((SerialiseMetaData _md) =>
                    {
                        var name = _md.type.Name;
                        if (name.Equals(tname, StringComparison.OrdinalIgnoreCase))
                            return true;
                        // allow e.g "sprite" to match "GMSprite"
                        else if (name.StartsWith("GM") && name.Substring(2).Equals(tname, StringComparison.OrdinalIgnoreCase))
                            return true;
                        return false;
                    });

                    if (md != null)
                        sortTypes.Add(md.type);
                }
                m_types = sortTypes;
            }

            m_tagList.Clear();
            if (_params.TryGetValue("tags", out ss))
            {
                m_tagList = ss.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
            }

            m_searchTerm = string.Empty;
            if (_params.TryGetValue("search", out ss))
            {
                m_searchTerm = ss;
            }
            // Sort settings are untouched, so the event reports only a filter change.
            OnSortFilterChanged?.Throw(false, true);
        }

        public void ResetFilter()
        {
            // Clears the search, type and tag filters and raises an event only if one of them was
            // active. The sort options and WholeWord are kept.
            if (IsFiltered)
            {
                m_searchTerm = string.Empty;
                m_types.Clear();
                m_tagList.Clear();
                OnSortFilterChanged?.Throw(false, true);
            }
        }

    }

}
