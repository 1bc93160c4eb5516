using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    /// <summary>
    /// Helper class to track metadata for each node within a FASTAssetTree
    /// </summary>
    class ViewItem
    {
        public object DataObj = null;                          // dataobject, should be an IdReference
        public string Name;                                    // resource name
        public object Key;                                     // index in dictionary of items
        public bool HasChildren = false;                       // do we have children (directly, no drilling)
        public bool LastChild = false;                         // is this the last child in its direct parent
        public int Depth = 0;                                  // indent level
        public ViewItem Parent = null;                         // our parent (for direct determining last child/folder line draw)

        /// <summary>
        /// Keys that are not NodeKeys (plain resource ids from an id of 0) give 0.
        /// </summary>
        public int Id { get { NodeKey nk = (Key as NodeKey); return nk != null ? nk.Id : 0; } } // get our (sub)id, used for sorting children

        /// <summary>
        /// Give a bit of resource-specific functionality
        /// </summary>
        public IdReference ResId
        {
            // Any DataObj that is not an IdReference is cast to IDataNode, and that cast throws if
            // the object is neither.
            get { return ( DataObj is IdReference ) ? (IdReference)DataObj : ( (IDataNode)DataObj ).ResourceId(); }
        }

        /// <summary>
        /// Returns whether this ViewItem is a Container
        /// </summary>
        public bool IsContainer
        {
            get
            {
                if ( DataObj is IdReference )
                {
                    var containerObj = ( (IdReference)DataObj ).resource as IResourceContainer;
                    return containerObj != null && containerObj.ContainsChildren();
                }
                else
                {
                    return ( (IDataNode)DataObj ).IsGroup();
                }
            }
        }

        /// <summary>
        /// Returns whether this ViewItem is a Folder
        /// </summary>
        public bool IsFolder
        {
            get
            {
                // Room order children are checked first, because whether they are folders comes
                // from their room order node rather than from a resource.
                if ( DataObj is QARoomOrderChild )
                    return ( (QARoomOrderChild)DataObj ).RoomOrderNode.IsGroupNode;
                var resId = ( DataObj as IdReference ) ?? ( (IDataNode)DataObj ).ResourceId();
                return resId?.resource as GMFolder != null;
            }
        }

        // Ctor
        public ViewItem( object _dataObject, int _id )
        {
            DataObj = _dataObject;
            Name = FastAssetTree.NameGetter( _dataObject );
            // An id of 0 keys the item by its resource id alone, so only one such item per
            // resource fits in the item dictionary.
            if ( _id == 0 )
            {
                Key = ResId;
            }
            else if ( _dataObject is QARoomOrderChild )
            {
                Key = new RoomOrderNodeKey( ResId, _id, ( (QARoomOrderChild)_dataObject ).RoomOrderNode );
            }
            else
            {
                Key = new NodeKey( ResId, _id );
            }
        }
    }

    class RoomOrderNodeKey : NodeKey
    {
        public GMRoomOrderNode RoomOrderNode;

        public RoomOrderNodeKey( IdReference _resId, int _id, GMRoomOrderNode _node ) : base( _resId, _id )
        {
            RoomOrderNode = _node;
        }

        public override bool Equals( object obj )
        {
            // Comparing exact types keeps a NodeKey and a RoomOrderNodeKey with the same id and
            // resource from ever being equal, which keeps Equals symmetric across the two classes.
            if ( obj == null || GetType() != obj.GetType() )
                return false;

            RoomOrderNodeKey other = (RoomOrderNodeKey)obj;
            // The room order node is compared with ==, so two keys are equal only if they hold the
            // same node object.
            return ( Id == other.Id && ResId == other.ResId && RoomOrderNode == other.RoomOrderNode );
        }

        public override int GetHashCode()
        {
            int hash = ResId != null ? ResId.GetHashCode() : 0;
            // Multiplying by 373 before XOR spreads small ids across more bits, so nearby ids are
            // less likely to cancel into the same hash.
            hash ^= Id * 373;
            if ( RoomOrderNode != null )
                hash ^= RoomOrderNode.GetHashCode();
            return hash;
        }
    }

    class NodeKey
    {
        public int Id;
        public IdReference ResId = null;

        /// <summary>
        /// The low 16 bits hold the node type and the high 16 bits the sub id.
        /// </summary>
        public eCustomNodeId NodeType { get { return (eCustomNodeId)( Id & 0xffff ); } }
        public int SubId { get { return ( Id >> 16 ) & 0xffff; } }

        public NodeKey( IdReference _resId, int _id ) { ResId = _resId; Id = _id; }
        /// <summary>
        /// For example id 5 with sub id 2 gives 5 | (2 &lt;&lt; 16) = 0x20005; _id is not masked,
        /// so an id above 0xffff spills into the sub id bits.
        /// </summary>
        public static int MakeNodeId( int _id, int _subId ) { return ( _id | ( _subId & 0xffff ) << 16 ); }

        public override bool Equals( object obj )
        {
            if ( obj == null || GetType() != obj.GetType() )
                return false;

            NodeKey other = (NodeKey)obj;
            return ( Id == other.Id && ResId == other.ResId );
        }

        public override int GetHashCode()
        {
            int hash = ResId != null ? ResId.GetHashCode() : 0;
            hash ^= Id * 373;
            return hash;
        }
    }

    // Class required to support filtering.  Now uses IDataNodes, because when filtering we cannot use the Resource classes.
    class FilterNode : IDataNode
    {
        public IdReference ResId;
        public List< FilterNode > Children;

        /// <summary>
        /// Children stays null until a caller assigns it, so GetChildren can return null.
        /// </summary>
        public FilterNode( IdReference _resId ) { ResId = _resId; }

        public IdReference ResourceId() { return ResId; }
        public System.Collections.IEnumerable GetChildren() { return Children; }

        /// <summary>
        /// A null ResId throws here and in IsGroup.
        /// </summary>
        public string GetName() { return ResId.name; }
        public string GetIconPath() { return ResourcesHelper.GetResourceIcon( ResId ); }
        public bool IsGroup()
        {
            var container = ResId.resource as IResourceContainer;
            return container != null && container.ContainsChildren();
        }
        public bool SortChildren() { return true; }
        public HandleDroppedNodesDel DroppedNodesHandler() { return null; }
    }
}
