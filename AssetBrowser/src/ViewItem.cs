/*
 * Wraps each tree entry's data object, which is either a resource or an IDataNode, together with a
 * key for one position in the tree, so the same resource in several places gets distinct keys.
 * NodeKey and RoomOrderNodeKey give value equality and hashing over an id, a resource reference
 * and, for room-order entries, a room order node. NodeKey also packs a node type and a sub-id into
 * one int. FilterNode is an IDataNode over a single resource with an explicit child list.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser
{

    /// <summary>
    /// Because having the same resource in the treeview twice (eg different folders) causes doubling up/conflicting gadgets, 
    ///  we need to take a viewItem for every position that a resource can appear in the treeView 
    ///</summary>
    public class ViewItem
    {
        public object DataObj;
        public string Name;
        public object Key;
        public bool HasChildren;
        public bool LastChild;
        public int Depth;
        public ViewItem Parent;

        /// <summary> Unique node identifier </summary>
        public int Id
        {
            get
            {
                // Returns 0 when the key is the resource itself rather than a NodeKey.
                NodeKey key = Key as NodeKey;
                return key != null ? key.Id : 0;
            }
        }

        public SolbeTec.Resources.ResourceBase ResId
        {
            get
            {
                // Any data object that is not a resource is cast to IDataNode, so it must
                // implement that interface.
                if (DataObj is SolbeTec.Resources.ResourceBase)
                {
                    return (SolbeTec.Resources.ResourceBase)DataObj;
                }
                else
                {
                    return ((IDataNode)DataObj).ResourceId();
                }
            }
        }

        public bool IsContainer
        {
            get
            {
                // A resource counts as a container only if it implements IResourceContainer and
                // currently reports children.
                if (DataObj is SolbeTec.Resources.ResourceBase)
                {
                    SolbeTec.Resources.IResourceContainer container = DataObj as SolbeTec.Resources.IResourceContainer;
                    return container != null && container.ContainsChildren();
                }
                else
                {
                    return ((IDataNode)DataObj).IsGroup();
                }
            }
        }

        public bool IsFolder
        {
            get
            {
                // A room-order child is a folder when its node is a group. Any other item is a
                // folder when its resource is a GMFolder.
                if (DataObj is QARoomOrderChild)
                {
                    return ((QARoomOrderChild)DataObj).RoomOrderNode.IsGroupNode;
                }
                else
                {
                    var res = DataObj as ResourceBase;
                    if (res == null)
                    {
                        res = ((IDataNode)DataObj).ResourceId();
                    }

                    return res is GMFolder;
                }
            }
        }

        public ViewItem(object _dataObject, int _id)
        {
            DataObj = _dataObject;
            Name = FastAssetTree.NameGetter(_dataObject);
            // With id 0 the resource itself becomes the key, so two such items for one resource
            // compare equal. A non-zero id yields a NodeKey, and room-order children also carry
            // their node.
            if (_id == 0)
            {
                Key = ResId;
            }
            else if (_dataObject is QARoomOrderChild)
            {
                Key = new RoomOrderNodeKey(ResId, _id, ((QARoomOrderChild)_dataObject).RoomOrderNode);
            }
            else
            {
                Key = new NodeKey(ResId, _id);
            }
        }
    }

    class RoomOrderNodeKey : NodeKey
    {
        public SolbeTec.Resources.GMRoomOrderNode RoomOrderNode;

        public RoomOrderNodeKey(SolbeTec.Resources.ResourceBase _resId, int _id, SolbeTec.Resources.GMRoomOrderNode _node)
            : base(_resId, _id)
        {
            RoomOrderNode = _node;
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            RoomOrderNodeKey other = (RoomOrderNodeKey)obj;
            // Exact runtime types must match, so a NodeKey never equals a RoomOrderNodeKey. The
            // resource and the node are compared by reference.
            return this.Id == other.Id && Object.ReferenceEquals(this.Resource, other.Resource) && Object.ReferenceEquals(this.RoomOrderNode, other.RoomOrderNode);
        }

        public override int GetHashCode()
        {
            int hash = Resource != null ? Resource.GetHashCode() : 0;
            // Multiplying the id by 373 spreads nearby ids apart before they are combined with the
            // resource hash.
            hash = hash ^ (Id * 373);
            if (RoomOrderNode != null)
            {
                hash ^= RoomOrderNode.GetHashCode();
            }
            return hash;
        }
    }

    class NodeKey
    {
        public int Id;
        public SolbeTec.Resources.ResourceBase Resource;

        public static int MakeNodeId(int _id, int _subId)
        {
            // The low 16 bits hold the id, read back as NodeType, and the high 16 bits hold the
            // sub-id. For example, id 5 with sub-id 2 gives 0x20005.
            return _id | ((_subId & 0xffff) << 16);
        }

        public eCustomNodeId NodeType
        {
            get
            {
                return (eCustomNodeId)(Id & 0xffff);
            }
        }

        public int SubId
        {
            get
            {
                // The mask after the shift drops sign bits that the arithmetic shift carries in
                // when the top bit is set.
                return (Id >> 16) & 0xffff;
            }
        }

        public NodeKey(SolbeTec.Resources.ResourceBase _resId, int _id)
        {
            Resource = _resId;
            Id = _id;
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            NodeKey other = (NodeKey)obj;
            return this.Id == other.Id && Object.ReferenceEquals(this.Resource, other.Resource);
        }

        public override int GetHashCode()
        {
            return (Resource != null ? Resource.GetHashCode() : 0) ^ (Id * 373);
        }
    }

    class FilterNode : IDataNode
    {
        public SolbeTec.Resources.ResourceBase ResId;

        public List<FilterNode> Children;

        public FilterNode(SolbeTec.Resources.ResourceBase _resId)
        {
            ResId = _resId;
        }

        public SolbeTec.Resources.ResourceBase ResourceId()
        {
            return ResId;
        }

        /// <summary>
        /// Returns null until Children has been assigned.
        /// </summary>
        public System.Collections.IEnumerable GetChildren()
        {
            return Children;
        }

        public string GetName()
        {
            // The name and icon both come from the wrapped resource.
            return ResId.name;
        }

        public string GetIconPath()
        {
            return SolbeTec.Resources.ResourcesHelper.GetResourceIcon(ResId);
        }

        public bool IsGroup()
        {
            SolbeTec.Resources.IResourceContainer container = ResId as SolbeTec.Resources.IResourceContainer;
            return container != null && container.ContainsChildren();
        }

        public bool SortChildren()
        {
            return true;
        }

        public HandleDroppedNodesDel DroppedNodesHandler()
        {
            return null;
        }
    }

}
