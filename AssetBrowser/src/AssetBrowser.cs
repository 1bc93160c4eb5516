/*
 * Wraps the project's room order tree as quick-access nodes for the asset tree. Each
 * QARoomOrderChild holds one GMRoomOrderNode, shows a folder icon for a group or the room's icon
 * otherwise, and builds wrappers for the node's children on demand. Drag and drop goes through
 * HandleDroppedNodes, or RootDropHandler for drops on the root: both turn dropped tree keys back
 * into room order nodes and ask the project to move them. Group nodes can also be renamed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

using SolbeTec.Plugins.AssetBrowser.Gadgets;

namespace SolbeTec.Plugins.AssetBrowser
{
    /// <summary>
    /// Bundles a style name, a hover-only flag and a click callback for an icon.
    /// </summary>
    public class IconParams
    {
        public string StyleName;
        public bool ShowOnHover;
        public ClickDelegate ClickAction;
    }

    class QARoomOrderChild : QuickAccessNode
    {
        private AssetBrowserModule m_assetBrowser;
        private GMRoomOrderNode m_node;

        public QARoomOrderChild(AssetBrowserModule _assetBrowser,
                                GMRoomOrderNode _node)
            : base(string.Empty, null, (int)eCustomNodeId.QARoomOrderChild)
        {
            m_assetBrowser = _assetBrowser;
            m_node = _node;
            // Group nodes get the folder asset's icon and other nodes get their room's resource
            // icon. If no folder asset data is found, IconPath is not set here.
            bGroup = _node.IsGroupNode;
            if (bGroup)
            {
                IDEAssetData assetData = IDEAssetData.GetData(typeof(GMFolder).Name);
                if (assetData != null)
                {
                    // Prefers the font icon and falls back to the icon path only when fontIcon is
                    // null.
                    IconPath = assetData.fontIcon ?? assetData.iconPath;
                }
            }
            else
            {
                IconPath = ResourcesHelper.GetResourceIcon(m_node.roomId);
            }
        }

        public override IEnumerable GetChildren()
        {
            if (m_node.children != null)
            {
                // Every child is wrapped afresh on each call, so wrappers are not reused between
                // calls. An empty child list is reported as null, the same as having no list.
                List<QARoomOrderChild> list =  (from _node in m_node.children
                                                select new QARoomOrderChild( m_assetBrowser, _node ))
                                                .ToList();
                return list.Any() ? list : null;
            }

            return null;
        }

        public GMRoomOrderNode RoomOrderNode
        {
            get
            {
                return m_node;
            }
        }

        public override ResourceBase ResourceId()
        {
            return m_node.roomId;
        }

        public override string GetName()
        {
            if ( m_node.IsGroupNode )
            {
                return m_node.groupName;
            }
            return m_node.roomId.name;
        }

        public override bool AllowReorder
        {
            get
            {
                return true;
            }
        }

        public override bool AllowDrag
        {
            get
            {
                return true;
            }
        }

        public override bool ExpandOnClick
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Handles a drop onto the tree root. Every key must resolve to a room order node or the
        /// drop is refused, and when _bDoDrop is false only this check runs. Each node is then
        /// moved with a null parent and index -1, and the drop location is not used.
        /// </summary>
        public static bool RootDropHandler( List<object> _nodeKeys,
                                            bool _bDoDrop,
                                            FastAssetTree.eDropLocation _dropLocation )
        {
            // The query is deferred, so each later Any, Contains or foreach resolves the keys
            // again.
            IEnumerable<GMRoomOrderNode> nodes = from _key in _nodeKeys select FastAssetTree.RoomOrderNodeFromKey( _key );

            // Check all the nodes are good
            bool bAnyNodeInvalid = nodes.Any( _node => _node == null );
            if ( bAnyNodeInvalid )
            {
                return false;
            }

            if ( _bDoDrop )
            {
                GMProject project = ProjectInfo.Current;
                foreach ( GMRoomOrderNode node in nodes )
                {
                    project.MoveRoomOrder( node, null, -1 );
                }
            }
            return true;
        }

        public override bool HandleDroppedNodes(    List<object> _nodeKeys,
                                                    bool _bDoDrop,
                                                    FastAssetTree.eDropLocation _dropLocation )
        {
            IEnumerable<GMRoomOrderNode> nodes = from _key in _nodeKeys select FastAssetTree.RoomOrderNodeFromKey( _key );

            // Check all the nodes are good
            bool bAnyNodeInvalid = nodes.Any( _node => _node == null );
            if ( bAnyNodeInvalid )
            {
                return false;
            }

            // Dropping a node onto itself is refused.
            if ( nodes.Contains( RoomOrderNode ) )
            {
                return false;
            }

            // Dropping Into a group makes that group the new parent. Any other location makes the
            // nodes siblings of this node under its parent, where a null parent means the top
            // level.
            GMRoomOrderNode parentNode = ( RoomOrderNode.IsGroupNode && _dropLocation == FastAssetTree.eDropLocation.Into ) ? RoomOrderNode : RoomOrderNode.parent;
            // Can't drag below self or child
            for ( GMRoomOrderNode node = parentNode; node != null; node = node.parent )
            {
                if ( nodes.Contains( node ) )
                {
                    return false;
                }
            }

            if ( _bDoDrop )
            {
                GMProject project = m_assetBrowser.Project;

                // An Into drop passes -1. For Above or Below, the index is this node's position in
                // its parent's children, or in the project's top-level list when it has no parent.
                // Below adds one, so a target at index 2 gives 3.
                int childIdx = -1;
                if ( _dropLocation != FastAssetTree.eDropLocation.Into )
                {
                    childIdx = ( parentNode?.children ?? project.RoomOrderNodes ).IndexOf( RoomOrderNode );
                    if ( _dropLocation == FastAssetTree.eDropLocation.Below && childIdx != -1 )
                    {
                        ++childIdx;
                    }
                }

                // do action
                foreach ( GMRoomOrderNode node in nodes )
                {
                    int newIdx = project.MoveRoomOrder( node, parentNode, childIdx );
                    if ( newIdx != -1 )
                    {
                        // Each moved node lands right after the previous one, which keeps the
                        // dropped nodes in key order. If the first lands at 3, the next is asked
                        // for 4. A -1 result leaves the index unchanged.
                        childIdx = newIdx + 1;
                    }
                }
            }
            return true;
        }

        // rename - group only
        public override RenameDelegate RenameDelegate()
        {
            if ( bGroup )
            {
                return new RenameDelegate(GroupRename);
            }

            return null;
        }

        private void GroupRename( string _newName )
        {
            // The rename happens only when the validator accepts the name; otherwise the group
            // keeps its old name.
            if ( ResourceValidation.RoomOrderGroupNameValidator( RoomOrderNode, _newName, true ) )
            {
                // New name is valid, perform the rename
                m_assetBrowser.Project.RenameRoomOrderGroup( RoomOrderNode, _newName );
            }
        }
    }
}
