/*
 * Collects profiler packets read from a DataBuffer into one call tree, where each node is keyed by
 * the dotted hex type ids on its path from the top level. Repeated paths are merged, so call
 * counts and times add up over a whole recording. ReadProfileData passes each packet's tree to
 * ParseNodeData and, when per-frame data is present, passes each frame's tree to
 * ParseGraphNodeData, which stores node times at the current frame slot next to the frame and step
 * time graphs. BuildView derives the displayed tree: the merged tree as is, a copy filtered by
 * node type, or a bottom-up inversion of either.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GMDebug.Utils;

namespace SolbeTec.GMDebug.Debugger
{
    class ProfileManager
    {
        /// <summary>
        /// One entry of a flattened per-frame tree as read from the buffer. ushort.MaxValue in
        /// childIndex or siblingIndex means no link, and key stays null until ParseGraphNodeData
        /// sets the node's dotted path.
        /// </summary>
        public struct GraphNodeData
        {
            public uint typeId;
            public uint totalTime;
            public ushort childIndex;
            public ushort siblingIndex;
            public string key;

            public GraphNodeData(uint _typeId, uint _totalTime, ushort _childIndex, ushort _siblingIndex)
            {
                typeId = _typeId;
                totalTime = _totalTime;
                childIndex = _childIndex;
                siblingIndex = _siblingIndex;
                key = null;
            }
        };

        /// <summary>
        /// One entry of a packet's flattened call tree. Any negative childIndex or siblingIndex
        /// means no link, and pnode is set only on the copy pushed to the stack, so that its
        /// children know where to attach.
        /// </summary>
        public struct NodeData
        {
            public uint typeId;
            public uint callCount;
            public uint totalTime;
            public int childIndex;
            public int siblingIndex;
            public ProfileNode pnode;
        };
        
        private List<ProfileNode> m_nodes = new List<ProfileNode>();
        private Dictionary<uint, ProfileNode> m_nodeMap = new Dictionary<uint, ProfileNode>();
        private List<ProfileNode> m_treeNodes = new List<ProfileNode>();
        /// <summary>
        /// Holds every merged node at any depth under its dotted key, such as "1a.2f" for type 0x2f
        /// called under 0x1a; later packets and per-frame data find their nodes through it.
        /// </summary>
        private Dictionary<string, ProfileNode> m_treeNodeMap = new Dictionary<string, ProfileNode>();
        private List<ProfileNode> m_bottomUpNodes = new List<ProfileNode>();
        private Dictionary<string, ProfileNode> m_bottomUpNodeMap = new Dictionary<string, ProfileNode>();
        private List<ProfileNode> m_filteredNodes = new List<ProfileNode>();
        private Dictionary<uint, GraphData> m_graphMap = new Dictionary<uint, GraphData>();
        private float m_frameTimeTotal;
        /// <summary>
        /// Grows by each packet's frame count, not by one per packet.
        /// </summary>
        private uint m_frameCount;
        private float m_stepTimeTotal;
        private bool m_bRecording;
        public bool MaxRoomSpeed;

        private GraphData m_frameTimeGraphData = new GraphData();
        /// <summary>
        /// Next frame slot for the frame, step and per-node graphs. It advances once per frame, so
        /// index n in all three refers to the same frame.
        /// </summary>
        public int m_graphDataCount;

        public uint m_maxFrameTime;
        private GraphData m_stepTimeGraphData = new GraphData();
        public uint m_maxStepTime;

        /// <summary>
        /// Memory samples keep their own index and maximum, and Clear does not reset these or
        /// m_memoryGraphData.
        /// </summary>
        public int m_memoryGraphCount;
        public uint m_maxMemory;
        private GraphData m_memoryGraphData = new GraphData();

        public bool Recording
        {
            get
            {
                return m_bRecording;
            }
            set
            {
                // Only a change of value acts: switching recording on wipes earlier data through
                // Clear, while switching it off keeps the data for viewing.
                if (value != m_bRecording)
                {
                    m_bRecording = value;
                    if (m_bRecording)
                    {
                        Clear();
                    }
                }
            }
        }

        public eProfileViewType ViewType { get; set; }
        public eProfileFilterType FilterType { get; set; }

        public List<ProfileNode> FlatNodes
        {
            get
            {
                return m_nodes;
            }
        }
        public List<ProfileNode> TreeNodes
        {
            get
            {
                return m_treeNodes;
            }
        }
        public List<ProfileNode> BottomUpNodes
        {
            get
            {
                return m_bottomUpNodes;
            }
        }
        public List<ProfileNode> FilteredNodes
        {
            get
            {
                return m_filteredNodes;
            }
        }
        public float FrameTimeTotal
        {
            get
            {
                return m_frameTimeTotal;
            }
        }
        public float StepTimeTotal
        {
            get
            {
                return m_stepTimeTotal;
            }
        }
        public uint FrameCount
        {
            get
            {
                return m_frameCount;
            }
        }
        
        public void Clear()
        {
            m_nodes.Clear();
            m_nodeMap.Clear();
            m_treeNodes.Clear();
            m_treeNodeMap.Clear();
            m_bottomUpNodes.Clear();
            m_bottomUpNodeMap.Clear();
            m_frameTimeTotal = 0.0f;
            m_frameCount = 0;
            m_stepTimeTotal = 0.0f;

            m_graphMap.Clear();
            m_frameTimeGraphData.Clear();
            m_maxFrameTime = 0;
            m_stepTimeGraphData.Clear();
            m_maxStepTime = 0;
            m_graphDataCount = 0;
        }

        /* So this function does the job of parsing a list of all objects profiled and
         * storing their total GC time over the frame. */
        private void ParseGraphNodeData(List<GraphNodeData> _nodes)
        {
            // Depth-first walk from entry 0, the root, which itself gets no key or stored value.
            Stack<GraphNodeData> stack = new Stack<GraphNodeData>();
            GraphNodeData rootNode = _nodes[0];
            string fullKey;
            // Marking each index once means a link back to an entry already seen ends that sibling
            // chain rather than looping.
            bool[] visited = new bool[_nodes.Count];
            visited[0] = true;

            stack.Push(rootNode);
            while (stack.Count > 0)
            {
                GraphNodeData pNode = stack.Pop();

                //  Loop through all children of this node
                ushort childIndex = pNode.childIndex;
                while (childIndex != ushort.MaxValue && childIndex < _nodes.Count && !visited[childIndex])
                {
                    visited[childIndex] = true;

                    //  Work out the full key name for this child
                    GraphNodeData cNode = _nodes[childIndex];
                    // Keys are built the same way as in ParseNodeData so that they match the call
                    // tree: root child 0x1a gives "1a", and its child 0x2f gives "1a.2f".
                    if (pNode.key != null)
                        fullKey = string.Format("{0}.{1:x}", pNode.key, cNode.typeId);
                    else
                        fullKey = string.Format("{0:x}", cNode.typeId);
                    // cNode is a copy, so the key lives on this copy, which is the one pushed for
                    // its children to extend.
                    cNode.key = fullKey;

                    // Track the total time spent in this object's GC
                    ProfileNode pObj;
                    // Values whose path never appeared in the call tree are dropped. A matching
                    // node gets a GraphData on first use.
                    if (m_treeNodeMap.TryGetValue(fullKey, out pObj))
                    {
                        if (pObj.graphData == null)
                            pObj.graphData = new GraphData();
                        pObj.graphData.Store(cNode.totalTime, m_graphDataCount);
                    }

                    //  Finished with this child node, so see if it has any children itself
                    if (cNode.childIndex != ushort.MaxValue)
                        stack.Push(cNode);
                    childIndex = cNode.siblingIndex;
                }
            }
        }

        /// <summary>
        /// Merges one packet's flattened tree into m_treeNodes. The root at entry 0 is not stored,
        /// its children become top-level nodes, and deeper entries attach under their parent's
        /// ProfileNode. A path already seen adds its counts to the existing node, so totals cover
        /// the whole recording.
        /// </summary>
        private void ParseNodeData(NodeData[] _nodes)
        {
            Stack<NodeData> stack = new Stack<NodeData>();
            NodeData rootNode = _nodes[0];
            string fullKey;
            bool[] visited = new bool[_nodes.Length];
            visited[0] = true;
            
            stack.Push(rootNode);
            while (stack.Count > 0)
            {
                NodeData pNode = stack.Pop();

                //  Loop through all children of this node
                int childIndex = pNode.childIndex;
                while (childIndex >= 0 && childIndex < _nodes.Length && !visited[childIndex])
                {
                    visited[childIndex] = true;
                    //  Build up the key for this node using all its parent names
                    NodeData cNode = _nodes[childIndex];
                    ProfileNode pnode;
                    if (pNode.pnode != null)
                        fullKey = string.Format("{0}.{1:x}", pNode.pnode.key, cNode.typeId);
                    else
                        fullKey = string.Format("{0:x}", cNode.typeId);

                    if (m_treeNodeMap.TryGetValue(fullKey, out pnode))
                    {
                        pnode.AccumulateCounts(cNode.callCount, cNode.totalTime);
                    }
                    else
                    {
                        pnode = new ProfileNode(cNode.typeId, cNode.callCount, cNode.totalTime);

                        pnode.key = fullKey;
                        // A parent's whole sibling chain is handled in one pass, so children keep
                        // chain order. The root has a null pnode, so its children go to the top
                        // level.
                        if (pNode.pnode != null)
                            pNode.pnode.AddChild(pnode);
                        else
                            m_treeNodes.Add(pnode);

                        m_treeNodeMap.Add(fullKey, pnode);
                    }
                        
                    if (cNode.childIndex >= 0)
                    {
                        // pnode is set on this copy before the push, so the next level attaches
                        // under the node just found or made.
                        cNode.pnode = pnode;
                        stack.Push(cNode);
                    }
                    childIndex = cNode.siblingIndex;                    
                }
            }
        }

        /// <summary>
        /// Inverts one node and its subtree. The node's counts go to a top-level entry for its
        /// type, then down a chain of its callers from nearest outward. If 0x1a calls 0x2f, then
        /// 0x2f adds its counts both to top-level "2f" and to "2f.1a", a child of type 0x1a under
        /// it. callStack is the path from the top level down to srcNode's parent.
        /// </summary>
        private void AddBottomUpNode(ProfileNode srcNode, List<ProfileNode> callStack)
        {
            ProfileNode dstNode;
            string key = string.Format("{0:x}", srcNode.typeId);
            
            if (m_bottomUpNodeMap.TryGetValue(key, out dstNode))
            {
                dstNode.AccumulateCounts(srcNode.CallCount, srcNode.Time);
            }
            else
            {
                dstNode = new ProfileNode(srcNode.typeId, srcNode.CallCount, srcNode.Time);
                // A merged entry keeps the call-tree key of the source node that created it;
                // GetNodeCallTime looks values up by that key.
                dstNode.key = srcNode.key;
                m_bottomUpNodeMap.Add(key, dstNode);
                m_bottomUpNodes.Add(dstNode);
            }

            ProfileNode current = dstNode;
            for (int idx = callStack.Count - 1; idx >= 0; idx--)
            {
                ProfileNode stackNode = callStack[idx];
                key = string.Format("{0}.{1:x}", key, stackNode.typeId);
                ProfileNode parentNode;
                if (m_bottomUpNodeMap.TryGetValue(key, out parentNode))
                {
                    parentNode.AccumulateCounts(srcNode.CallCount, srcNode.Time);
                }
                else
                {
                    parentNode = new ProfileNode(stackNode.typeId, srcNode.CallCount, srcNode.Time);
                    parentNode.key = srcNode.key;
                    m_bottomUpNodeMap.Add(key, parentNode);
                    current.AddChild(parentNode);
                }
                current = parentNode;
            }

            if (srcNode.children != null)
            {
                callStack.Add(srcNode);

                for (int idx = 0; idx < srcNode.children.Count; idx++)
                {
                    ProfileNode childNode = srcNode.children[idx];
                    AddBottomUpNode(childNode, callStack);
                }

                callStack.RemoveAt(callStack.Count - 1);
            }
        }

        /// <summary>
        /// Rebuilds from scratch on each call and returns the same list that BottomUpNodes exposes.
        /// </summary>
        private List<ProfileNode> BuildBottomUpTree(List<ProfileNode> _srcTree)
        {
            m_bottomUpNodes.Clear();
            m_bottomUpNodeMap.Clear();
            List<ProfileNode> callStack = new List<ProfileNode>();

            for (int idx = 0; idx < _srcTree.Count; idx++)
            {
                ProfileNode node = _srcTree[idx];
                AddBottomUpNode(node, callStack);
            }

            return m_bottomUpNodes;
        }

        private List<ProfileNode> BuildFilteredTree(eProfileFilterType _filter)
        {
            m_filteredNodes.Clear();

            for (int idx = 0; idx < m_treeNodes.Count; idx++)
            {
                ProfileNode node = m_treeNodes[idx];
                AddFilteredNode(node, null, _filter);
            }

            return m_filteredNodes;
        }

        /// <summary>
        /// eGameMaker drops engine nodes, and eEngine drops function and step nodes. A dropped
        /// node's children are still visited and hang from the nearest kept ancestor, or go to the
        /// top level. Kept nodes are new copies, so the merged tree is left unchanged.
        /// </summary>
        private void AddFilteredNode(ProfileNode _node, ProfileNode _parent, eProfileFilterType _filter)
        {
            bool addNode = true;
            var nodeType = _node.GetNodeType();
            if ((_filter == eProfileFilterType.eGameMaker && nodeType == ProfileNode.eType.eEngine) ||
                (_filter == eProfileFilterType.eEngine && (nodeType == ProfileNode.eType.eFunction || nodeType == ProfileNode.eType.eStep)))
            {
                addNode = false;
            }

            if (addNode)
            {
                ProfileNode node = new ProfileNode(_node.typeId, _node.CallCount, _node.Time);
                node.key = _node.key;
                node.graphData = _node.graphData;
                if (_parent != null)
                    _parent.AddChild(node);
                else
                    m_filteredNodes.Add(node);

                _parent = node;
            }

            if (_node.children != null)
            {
                for (int idx = 0; idx < _node.children.Count; ++idx)
                {
                    ProfileNode child = _node.children[idx];
                    AddFilteredNode(child, _parent, _filter);
                }
            }
        }

        private static string[] m_EngineTagNames = 
        {
            "HandleCollision",
            "Collision_Instance",
            "Compute_BoundingBox",
            "PreciseCollision",
            "HandleStep",
            "HandleInstanceMovement",
            "PhysicsWorldUpdate",
            "UpdateActiveLists",
            "HandleAlarm",
            "HandleMouse",
            "HandleOther",
            "ParticleSystem_UpdateAll",
            "DrawRoom",
            "DrawTheRoom",
            "GraphicsFlush",
            "SpriteDraw",
            "SpriteDrawSimple",
            "SoundTick",
            "ProcessMessages",
            "Mainloop_Process",
            "RoomSpeedSync",
            "DoAStep",
            "RoundTrip",
            "ProfileCode",
            "TickDebugger",
            "Start_Frame",
			"Finish_Frame",
        };
        /// <summary>
        /// An id outside 0 to 26 throws IndexOutOfRangeException.
        /// </summary>
        public static string GetEngineTagName(int _id)
        {
            return m_EngineTagNames[_id];
        }

        /// <summary>
        /// Filtering runs before inversion, so a bottom-up view only holds the node types the
        /// filter keeps. With eCombined and no inversion, the merged tree list itself is returned.
        /// </summary>
        public List<ProfileNode> BuildView()
        {
            List<ProfileNode> viewTree = m_treeNodes;

            if (FilterType != eProfileFilterType.eCombined)
                viewTree = BuildFilteredTree(FilterType);

            if (ViewType == eProfileViewType.eBottomUp)
                viewTree = BuildBottomUpTree(viewTree);

            return viewTree;
        }

        /// <summary>
        /// A frame count of 0 ends the read and returns false. Otherwise the packet holds three
        /// times, of which the third is read only to advance the buffer, then the call tree, then a
        /// flag followed by an optional block for each frame.
        /// </summary>
        public bool ReadProfileData(DataBuffer Buff)
        {
            uint nodeCount = Buff.ReadU32();
            if (nodeCount > 0)
            {
                float lastFrameTime = Buff.ReadSingle();
                float lastStepTime  = Buff.ReadSingle();
                Buff.ReadSingle();
                m_frameTimeTotal += lastFrameTime;
                m_frameCount += nodeCount;
                m_stepTimeTotal += lastStepTime;

                int dataCount = Buff.ReadS32();
                // A single entry is only the root, which ParseNodeData never stores.
                if (dataCount > 1)
                {
                    var nodes = new List<NodeData>();
                    for (int loop = 0; loop < dataCount; loop++)
                    {
                        NodeData node = new NodeData();
                        node.typeId = Buff.ReadU32();
                        node.callCount = Buff.ReadU32();
                        node.totalTime = Buff.ReadU32();
                        node.childIndex = Buff.ReadS32();
                        node.siblingIndex = Buff.ReadS32();
                        nodes.Add(node);
                    }
                    ParseNodeData(nodes.ToArray());
                }

                // Read GC total data
                bool bHasGC = Buff.ReadU32() != 0;
                if (bHasGC)
                {
                    var gcNodes = new List<GraphNodeData>();
                    // One block per frame in this packet; gcNodes is cleared and reused for each
                    // block.
                    for (int loop = 0; loop < nodeCount; ++loop)
                    {
                        uint ftimeSngl = Buff.ReadU32();
                        uint stimeSngl = Buff.ReadU32();
                        dataCount = Buff.ReadS32();
                        // A block whose tree holds only the root still stores its frame and step
                        // times below and still takes a frame slot.
                        if (dataCount > 1)
                        {
                            gcNodes.Clear();
                            for (int subLoop = 0; subLoop < dataCount; subLoop++)
                            {
                                uint objId = Buff.ReadU32();
                                uint totalTime = Buff.ReadU32();
                                ushort objChildId = Buff.ReadU16();
                                ushort objSiblingId = Buff.ReadU16();
                                gcNodes.Add(new GraphNodeData(objId, totalTime, objChildId, objSiblingId));
                            }
                            ParseGraphNodeData(gcNodes);
                        }

                        m_frameTimeGraphData.Store(ftimeSngl, m_graphDataCount);
                        if (ftimeSngl > m_maxFrameTime)
                            m_maxFrameTime = ftimeSngl;

                        m_stepTimeGraphData.Store(stimeSngl, m_graphDataCount);
                        if (stimeSngl > m_maxStepTime)
                            m_maxStepTime = stimeSngl;

                        // Advancing only after all of this frame's stores keeps its per-node,
                        // frame and step values at the same index.
                        ++m_graphDataCount;
                    }
                }

                return true;
            }

            return false;
        }

        public void RecordMemoryStats(uint memUsed)
        {
            m_memoryGraphData.Store(memUsed, m_memoryGraphCount);
            m_memoryGraphCount++;

            if (memUsed > m_maxMemory)
                m_maxMemory = memUsed;
        }

        public uint GetFrameTime(int _frame)
        {
            return m_frameTimeGraphData.Get(_frame);
        }

        public uint GetStepTime(int _frame)
        {
            return m_stepTimeGraphData.Get(_frame);
        }

        public uint GetMemUsed(int _index)
        {
            return m_memoryGraphData.Get(_index);
        }

        /// <summary>
        /// Returns 0 when the key is null, when the key is not in the merged tree, or when the node
        /// never received per-frame data.
        /// </summary>
        public uint GetNodeCallTime(string _key, int _frame)
        {
            if (_key != null)
            {
                ProfileNode node;
                if (m_treeNodeMap.TryGetValue(_key, out node))
                {
                    if (node.graphData != null)
                        return node.graphData.Get(_frame);
                }
            }

            return 0;
        }
    }
}
