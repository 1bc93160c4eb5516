using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using static SolbeTec.Core.Utils.Yoga;

namespace SolbeTec.Plugins.RoomEditor;

class YogaNodeManager {
	private Dictionary<GMRUILayer, UILayerInfo> m_rootLayerMap = [];     // Layers mapped to nodes
	private GMRoomUI mRoomUI = null;
	private bool m_bUpdateLayers;

	private TextureRef m_texLineDashed;
	private TextureRef m_texLineSolid;
	private const string DashedLineTextureName = "DashedLine50.png";
	private const string SolidLineTextureName = "DashedLineSegment.png";
	private SystemWeakEventRegistration<PostInputEvent> m_registration_Tick = null;

	/// <summary> Event for any time yoga is updated </summary>
	public static WeakEventStruct<Action> OnLayersUpdated = new();

	/// <summary> Delegate for yoga update callbacks </summary>
	public delegate void YogaUpdateCallback(GMRUILayer uiLayer);
	/// <summary> Event for any time yoga re-calculates a layout. Use this to update the preview. </summary>
	public static WeakEventStruct<YogaUpdateCallback> OnYogaLayoutUpdated = new();

	/// <summary> Suppress layout recalculation, e.g. when selecting new windows/rooms </summary>
	private static bool ms_layoutUpdateSuppressed = false;

	/// <summary> Yoga nodes that use the measure callback, mapped to their flex panels </summary>
	private static Dictionary<IntPtr, GMRUIContainer> ms_nodeResourceMap = new();

	/// <summary> Alpha to use when drawing UI Layout node backgounds </summary>
	private static uint s_nodeInnerAlpha = 0x20;

	/// <summary> Singleton instance </summary>
	public static YogaNodeManager Instance { get; private set; } = null;
	/// <summary> Suppress recalculating layout options - useful when e.g. switching rooms, where the change is guaranteed to update anyway </summary>
	public static void SuppressLayoutUpdate(bool _suppress) {
		ms_layoutUpdateSuppressed = _suppress;
	}

	public static void Initialise(GMRoomUI roomUI) {
		if (Instance == null) {
			Instance = new YogaNodeManager(roomUI);
		}
	}

	/// <summary> Accessor for the GMRoomUI </summary>
	public GMRoomUI RoomUI {
		get => mRoomUI;
		set {
			if (value != mRoomUI) {
				mRoomUI?.StopWatchingForChange(RoomUIChangeEvent);
				mRoomUI = value;
				mRoomUI?.StartWatchingForChange(RoomUIChangeEvent);
			}
		}
	}

	/// <summary>
	/// Monitors changes to the GMRoomUI hierarchy, as well as all changes to the GMRUI/GMRItem/etc to populate as well
	/// </summary>
	/// <param name="_sender">ResourceBase or InstanceFlexProps</param>
	/// <param name="_property">Property name</param>
	private void RoomUIChangeEvent(object _sender, string _property) {
		ResourceBase res = _sender as ResourceBase;
		InstanceFlexProps props = _sender as InstanceFlexProps;
		// Only care about ResourceBase items and InstanceFlexProps
		if (res == null && props == null)
			return;

		if (_sender is GMRUIContainer container) {
			if (_property == "children" || _property == "viewspaceChildren") {
				// Room or folder child changes can add or remove whole layers, so the full layer
				// set is re-scanned on the next tick.
				if (_sender is GMRoomUI || _sender is GMRUIFolder) {
					m_bUpdateLayers = true;
					return;
				} else {
					// UIContainer children updated - rebuild yoga node tree and relayout
					GMRUILayer owner = GetOwnerUILayer(container);
					if (owner != null && m_rootLayerMap.TryGetValue(owner, out var layerInfo)) {
						// Structural changes inside a layer rebuild that layer's whole yoga tree,
						// because node mappings are keyed by resource and child order is
						// positional.
						layerInfo.NeedsRebuild = true;
						m_bUpdateLayers = true;
						return;
					}
				}
			} else {
				// Update corresponding YG node and trigger layout
				GMRUILayer expectedUILayer = GetOwnerUILayer(container);
				if (expectedUILayer != null) {
					IntPtr expectedYGNode = GetYogaNodeFromResource(res);
					if (expectedYGNode != IntPtr.Zero) {
						// Non-structural property changes restyle the existing node in place and
						// clear cached sizes, so the next tick recalculates the layout.
						ApplyNodeStyle(res, expectedYGNode);
						if (m_rootLayerMap.TryGetValue(expectedUILayer, out var layerInfo)) {
							layerInfo.InvalidateLayoutResults();
						}
					}
				}
			}
		} else if (res is GMRItem) {
			// If the parent is a flex layout we need to re-calculate it if a change affects size
			// 'ignore' should also trigger a re-layout
			if (!m_bRecalculatingLayout) {
				GMRFlexPanel FlexParent = res.parent as GMRFlexPanel;
				// Item changes matter only when the panel is auto-sized on some axis. With fixed
				// width and height, the item cannot change the panel's size.
				if (FlexParent != null && (FlexParent.width.unit == eYGUnit.Auto
										|| FlexParent.height.unit == eYGUnit.Auto)) {

					// For text items
					if ((res is GMRTextItem && _property == "textArea")

						// For sequence graphics
						|| (res is GMRSequenceGraphic && (_property.EndsWith("seqWidth") || _property.EndsWith("seqHeight")))

						// For instances
						|| (res is GMRInstance && (
							_property == "objectId" ||
							_property == "previewSprite" ||
							_property.EndsWith("spriteId")))

						// Any flex props
						|| _property == "scaleX" || _property == "scaleY" || _property == "rotation"
						|| _property.EndsWith("width") || _property.EndsWith("height")
						|| _property == "ignore"
						) {
						MarkNodeDirty(FlexParent);
						return;
					}
				}
			}
		} else if (_sender is InstanceFlexProps ifp) {
			// Some of the properties affect instances
			if (_property == "stretchWidth" || _property == "stretchHeight" || _property == "keepAspect") {
				// Find the layout group containing the instance
				GMRFlexPanel ParentLayout = (ifp.Owner as GMRItem)?.parent as GMRFlexPanel;
				if (ParentLayout != null) {
					if (ParentLayout.width.unit == eYGUnit.Auto
						|| ParentLayout.height.unit == eYGUnit.Auto) {
						MarkNodeDirty(ParentLayout);
					}
				}
			}
		}
	}

	private void MarkNodeDirty(ResourceBase _node) {
		GMRUILayer expectedUILayer = GetOwnerUILayer(_node);
		if (expectedUILayer != null && m_rootLayerMap.TryGetValue(expectedUILayer, out var layerInfo) && layerInfo.NodeMap.TryGetValue(_node, out var expectedYGNode)) {
			// Only nodes with a measure function are marked dirty, because yoga marks dirty only
			// nodes that measure their own content. Other panels fall through without invalidating
			// anything.
			if (expectedYGNode != IntPtr.Zero && ms_nodeResourceMap.TryGetValue(expectedYGNode, out var _)) {
				Yoga.YGNodeMarkDirty(expectedYGNode);
				layerInfo.InvalidateLayoutResults();
			}
		}
	}

	/// <summary>
	/// Find the GMRUILayer owning a UI resource
	/// </summary>
	public static GMRUILayer GetOwnerUILayer(ResourceBase _res) {
		if (_res == null) return null;

		if (_res is GMRUILayer uLayer)
			return uLayer;

		ResourceBase pRes = _res.parent;
		while (pRes != null) {
			if (pRes is GMRUILayer uLayer2)
				return uLayer2;
			pRes = pRes.parent;
		}
		return null;
	}

	public YogaNodeManager(GMRoomUI roomUI) {
		RoomUI = roomUI;
		m_bUpdateLayers = true;

		// Add fixtures for auto update because we don't switch layer or room
		m_registration_Tick = WindowManager.OnPostInput.DoEveryTime(Tick);

		// Load some textures
		m_texLineDashed = TextureManager.Load(GUIStyle.ResolveGUIPath(DashedLineTextureName));
		m_texLineSolid = TextureManager.Load(GUIStyle.ResolveGUIPath(SolidLineTextureName));
	}

	public void Dispose() {
		// Free yoga nodes
		foreach (UILayerInfo _info in m_rootLayerMap.Values) {
			// Dispose clears the measure map wholesale, so per-node removal is not needed here.
			if (_info.HasNode) {
				Yoga.YGNodeFreeRecursive(_info.ygNode);
			}
		}
		m_rootLayerMap = null;
		ms_nodeResourceMap.Clear();
		RoomUI = null;
		Instance = null;

		m_registration_Tick?.Remove();

		m_texLineDashed?.Dispose();
		m_texLineSolid?.Dispose();
	}

	private class UILayerInfo {
		public GMRUILayer UILayer;
		public IntPtr ygNode = IntPtr.Zero;       // Yoga root node
		public bool NeedsRebuild = false;

		public bool HasNode => ygNode != IntPtr.Zero;

		public Dictionary<int, YogaLayoutResults> LayoutResults = new();

		public UILayerInfo(GMRUILayer _uiLayer) {
			UILayer = _uiLayer;
		}

		/// <summary>
		/// This clears only the cached size and keeps the node tree, so readers still get the old
		/// rects until the next recalculation.
		/// </summary>
		public void InvalidateLayoutResults() {
			foreach (var _r in LayoutResults.Values) {
				_r.CalculatedLayoutSize = null;
			}
		}

		public Dictionary<ResourceBase, IntPtr> NodeMap = new();  // Nodes mapped to resources
		public void CacheLayoutResults(YogaLayoutResults layout, point _rootPosition) {
			YogaLayoutNode _r = new();
			layout.RootLayoutNode = _r;
			layout.NodeRects.Clear();
			_r.resource = UILayer;
			_r.ygNode = ygNode;

			point _pos = _rootPosition;
			CacheLayoutR(_r, layout, _pos, 0);
		}

		private void CacheLayoutR(YogaLayoutNode _node, YogaLayoutResults _layout, point _parentPos, int _depth) {
			// Get layout data
			float _left = Yoga.YGNodeLayoutGetLeft(_node.ygNode);
			float _top = Yoga.YGNodeLayoutGetTop(_node.ygNode);
			float _width = Yoga.YGNodeLayoutGetWidth(_node.ygNode);
			float _height = Yoga.YGNodeLayoutGetHeight(_node.ygNode);

			float _pl = Yoga.YGNodeLayoutGetPadding(_node.ygNode, YGEdge.YGEdgeLeft);
			float _pr = Yoga.YGNodeLayoutGetPadding(_node.ygNode, YGEdge.YGEdgeRight);
			float _pt = Yoga.YGNodeLayoutGetPadding(_node.ygNode, YGEdge.YGEdgeTop);
			float _pb = Yoga.YGNodeLayoutGetPadding(_node.ygNode, YGEdge.YGEdgeBottom);

			float _ml = Yoga.YGNodeLayoutGetMargin(_node.ygNode, YGEdge.YGEdgeLeft);
			float _mr = Yoga.YGNodeLayoutGetMargin(_node.ygNode, YGEdge.YGEdgeRight);
			float _mt = Yoga.YGNodeLayoutGetMargin(_node.ygNode, YGEdge.YGEdgeTop);
			float _mb = Yoga.YGNodeLayoutGetMargin(_node.ygNode, YGEdge.YGEdgeBottom);

			// This is the content box that children are laid out in. For example, width 200 with
			// padding 10 left and 15 right gives 175.
			_node.containingBlockSize = new(_width - (_pl + _pr), _height - (_pt + _pb));
			_node.padding = new(_pl, _pr, _pt, _pb);
			_node.margin = new(_ml, _mr, _mt, _mb);
			_node.left = _left;
			_node.top = _top;
			// The rect is absolute: the yoga left/top is relative to the parent, so the parent's
			// absolute origin is added. For example, parent at (100,50) and a node with left 10
			// and top 20 gives a rect at (110,70).
			_node.rect = new(_left + _parentPos.x, _top + _parentPos.y, _width, _height);
			_layout.NodeRects[_node.resource] = _node.rect;

			// For containers, calculate children
			if (_node.resource is GMRUIContainer _container) {
				_node.children = [];

				// Node origins are local, we need to convert to viewspace for
				// output/editing purposes
				point _parent = new(_node.rect.x, _node.rect.y);

				int _cd = _depth + 1;
				foreach (ResourceBase _child in _container.children) {
					// Only container children have yoga nodes, so plain items are skipped and
					// appear only through their parent's measured size.
					if (NodeMap.TryGetValue(_child, out IntPtr _ygChild)) {
						YogaLayoutNode _n = new();
						_n.resource = _child;
						_n.ygNode = _ygChild;
						_n.parent = _node;
						_n.depth = _cd;
						_node.children.Add(_n);

						CacheLayoutR(_n, _layout, _parent, _cd);
					}
				}
			}
		}
	}

	public record YogaLayoutSize(rect Rect, Yoga.YGDirection LayoutDirection);

	public class YogaLayoutResults {
		public YogaLayoutSize CalculatedLayoutSize = null;
		public YogaLayoutNode RootLayoutNode;

		public rect GetNodeRect(ResourceBase _item) {
			NodeRects.TryGetValue(_item, out rect _r);
			return _r;
		}
		public YogaLayoutNode GetNodeLayout(ResourceBase _resNode) {
			YogaLayoutNode layout = null;
			TraverseLayoutTree(RootLayoutNode, (_node) => {
				if (_node.resource == _resNode) {
					layout = _node;
					return false;
				}
				return true;
			});
			return layout;
		}
		public point GetContainingBlockSize(ResourceBase _resNode) {
			var _layout = GetNodeLayout(_resNode);
			return _layout?.containingBlockSize;
		}
		public Dictionary<ResourceBase, rect> NodeRects = new();
	}

	// Results from the yoga library layout calculation
	public class YogaLayoutNode {
		public ResourceBase resource;
		public IntPtr ygNode;

		public float left;
		public float top;
		public rect rect;           // To whole size with margins

		public List<YogaLayoutNode> children;
		public YogaLayoutNode parent;
		public int depth;

		public point containingBlockSize;


		public record EdgeValues(float left, float right, float top, float bottom);
		public EdgeValues padding;
		public EdgeValues margin;
	}

	public void Refresh() {
		Tick();
	}

	/// <summary>
	/// Layouts are kept per desktop id, so each active editor view gets its own cached results for
	/// every layer.
	/// </summary>
	private void Tick() {
		if (m_bUpdateLayers) {
			UpdateLayers();
		}
		// Each editor's room can have its own canvas size, which is why the same layer is laid out
		// once per desk.
		foreach (RoomEditorModule editor in RoomEditorModule.ActiveRoomEditors) {
			int DeskID = editor.DesktopId;
			foreach (var layerInfo in m_rootLayerMap.Values) {
				RecalculateLayout(layerInfo, editor.RoomId, DeskID);
			}
		}
	}

	private void UpdateLayers() {
		// The flag is cleared before the rebuild, so a change raised while rebuilding requests
		// another pass.
		m_bUpdateLayers = false;
		IEnumerable<GMRUILayer> actualLayers = RoomUI.GetUILayers();

		// Add UI layers
		foreach (GMRUILayer layer in actualLayers) {
			if (!m_rootLayerMap.TryGetValue(layer, out UILayerInfo _info)) {
				// Add new map node
				_info = new UILayerInfo(layer);
				m_rootLayerMap[layer] = _info;
			}

			// Create yoga node if we need to
			if (!_info.HasNode || _info.NeedsRebuild) {
				// The old tree is freed first so that its measure-map entries are removed before
				// the new nodes are registered.
				if (_info.HasNode) {
					DestroyYogaTree(_info.ygNode);
				}
				_info.ygNode = BuildNodeTree(_info);
				_info.NeedsRebuild = false;
				_info.InvalidateLayoutResults();
			}
		}

		// Remove layers 
		foreach (GMRUILayer _deleted in m_rootLayerMap.Keys.Except(actualLayers)) {
			DestroyYogaTree(m_rootLayerMap[_deleted].ygNode);
			m_rootLayerMap.Remove(_deleted);
		}
		OnLayersUpdated.Throw();
	}

	/// <summary>
	/// The map entries are removed before the recursive free, since the traversal reads children
	/// from the native nodes.
	/// </summary>
	private void DestroyYogaTree(IntPtr _ygRoot) {
		// Remove resource mapping and free children
		TraverseYogaTree(_ygRoot, (_node) => ms_nodeResourceMap.Remove(_node));
		Yoga.YGNodeFreeRecursive(_ygRoot);
	}

	private static void TraverseYogaTree(IntPtr _ygNode, Action<IntPtr> _action) {
		_action(_ygNode);
		int _count = Yoga.YGNodeGetChildCount(_ygNode);
		for (int i = 0; i < _count; i++) {
			TraverseYogaTree(Yoga.YGNodeGetChild(_ygNode, i), _action);
		}
	}

	private IntPtr GetYogaNodeFromResource(ResourceBase _resource) {
		var _res = _resource;
		while (_res != null) {
			if (_res is GMRUILayer _info) {
				if (m_rootLayerMap.TryGetValue(_info, out var _node)) {
					// A layer's own node is the root and is not stored in NodeMap, so it is
					// returned directly.
					if (_resource == _info) {
						// The UI layer is itself
						return _node.ygNode;
					}
					if (_node.NodeMap.TryGetValue(_resource, out IntPtr _n)) {
						return _n;
					}
				}
				// Not found
				return IntPtr.Zero;
			}
			_res = _res.parent;
		}
		// Not found
		return IntPtr.Zero;
	}

	/// <summary>
	/// Retrieve the singular layout rectangle for a UI item
	/// </summary>
	/// <returns>rect if found</returns>
	public rect GetNodeRect(ResourceBase _resNode, GMRUILayer _ownerLayer, int _deskId) {
		return GetNodeLayout(_resNode, _ownerLayer, _deskId)?.rect;
	}

	public YogaLayoutNode GetNodeLayout(ResourceBase _resNode, GMRUILayer _ownerLayer, int _deskId) {
		if (_ownerLayer == null) return null;
		YogaLayoutNode _outLayout = null;
		// Calculate using yoga and retrieve resulting rectangle from node tree
		if (m_rootLayerMap.TryGetValue(_ownerLayer, out var _layerInfo) && _layerInfo.LayoutResults.TryGetValue(_deskId, out var _layoutResult)) {
			_outLayout = _layoutResult.GetNodeLayout(_resNode);
		}
		return _outLayout;
	}

	public point GetNodeContainingBlockSize(ResourceBase _resNode, GMRUILayer _ownerLayer, int _deskId) {
		if (_ownerLayer == null) return null;
		// Retrieve the containing size for this node from the layout
		point _outLayout = null;

		// For a layer, the layer rect size is returned, not its padded content box.
		if (_resNode is GMRUILayer) {
			// The containing size for a layer is the layer size.
			// This is not the containing size that yoga uses for its children
			rect _rect = GetNodeRect(_resNode, _ownerLayer, _deskId);
			if (_rect != null)
				_outLayout = new(_rect.w, _rect.h);
		} else {
			// Get the parent
			var _parent = _resNode?.parent;
			if (_parent != null && m_rootLayerMap.TryGetValue(_ownerLayer, out var _layerInfo)
					&& _layerInfo.LayoutResults.TryGetValue(_deskId, out var _layoutResult)) {
				// For other nodes, the parent's content box is used, because that is the space the
				// node is laid out in.
				_outLayout = _layoutResult.GetContainingBlockSize(_parent);
			}
		}
		return _outLayout;
	}

	public YogaLayoutResults GetLayoutResults(GMRUILayer _uiLayer, int _deskId) {
		if (m_rootLayerMap.TryGetValue(_uiLayer, out var _layer)) {
			if (_layer.LayoutResults.TryGetValue(_deskId, out var _results)) {
				return _results;
			}
		}
		return null;
	}
	internal void InvalidateLayoutResults(GMRUILayer _uiLayer, int _deskId) {
		if (m_rootLayerMap.TryGetValue(_uiLayer, out var _layer)) {
			if (_layer.LayoutResults.TryGetValue(_deskId, out YogaLayoutResults _results)) {
				_results.CalculatedLayoutSize = null;
			}
		}
	}

	private rect GetLayoutRectForRoom(GMRoom _room) {
		RoomUICanvasPreviewSettings Settings = RoomEditorModule.UICanvasPreviewSettings;
		if (!Settings.PreviewEnabled) {
			return new(0, 0, _room.roomSettings.Width, _room.roomSettings.Height);
		}

		return Settings.GetLayoutRect(_room);
	}

	private bool m_bRecalculatingLayout = false;
	private void RecalculateLayout(UILayerInfo layerInfo, GMRoom _room, int _deskId) {
		// Nothing to lay out without a yoga node
		if (layerInfo == null) return;
		if (!layerInfo.HasNode) return;

		// Skip while layout updates are suppressed
		if (ms_layoutUpdateSuppressed) return;

		GMRUILayer _uiLayer = layerInfo.UILayer;

		// Get previous layout results
		YogaLayoutResults _results = null;
		layerInfo.LayoutResults.TryGetValue(_deskId, out _results);
		if (_results == null) {
			_results = new();
			layerInfo.LayoutResults[_deskId] = _results;
		}

		// Recalculate if the layout size doesn't match the last calculated size / layout direction
		rect _rect = GetLayoutRectForRoom(_room);

		// Set while yoga runs so that item property changes raised during measuring do not mark
		// the parent dirty again from inside the same layout pass.
		m_bRecalculatingLayout = true;

		// Only recalculate yoga layout if the size, origin or direction has changed
		YogaLayoutSize _size = _results.CalculatedLayoutSize;
		// Layout runs again only when width, height, origin or layout direction changed since the last
		// cached size for this desk. A null cached size, after any invalidation, always forces it.
		bool bRecalc = _size == null 
						|| _size.Rect.w != _rect.w || _size.Rect.h != _rect.h
						|| _size.LayoutDirection != _uiLayer.layoutDirection;
		if (bRecalc || _size.Rect.x != _rect.x || _size.Rect.y != _rect.y) {
			try {
				Yoga.YGNodeCalculateLayout(layerInfo.ygNode, _rect.w, _rect.h, _uiLayer.layoutDirection);
			}
			catch (Exception) {
				// The flag must be cleared on this early return as well, or item changes would be
				// ignored until a later successful pass.
				m_bRecalculatingLayout = false;
				return;
			}
		}

		// Cache layout results if we need to
		if (bRecalc || _size.Rect.x != _rect.x || _size.Rect.y != _rect.y) {
			_results.CalculatedLayoutSize = new YogaLayoutSize(new(_rect), _uiLayer.layoutDirection);
			layerInfo.CacheLayoutResults(_results, new(_rect.x, _rect.y));

			// Fire yoga layout updated event
			OnYogaLayoutUpdated.Throw(layerInfo.UILayer);
		}
		m_bRecalculatingLayout = false;
	}

	private IntPtr BuildNodeTree(UILayerInfo _root) {
		// Create yoga root node that we use to lay out UI items
		GMRUILayer _layer = _root.UILayer;

		_root.NodeMap.Clear();
		IntPtr _rootNode = Yoga.YGNodeNew();
		ApplyNodeStyle(_layer, _rootNode);
		BuildChildNodes(_layer, _rootNode, _root.NodeMap);
		return _rootNode;
	}

	private void BuildChildNodes(GMRUIContainer node, IntPtr ygNode, Dictionary<ResourceBase, IntPtr> _nodeMap) {
		int childIdx = 0;
		int _controlItemCount = 0;
		int _containerCount = 0;
		foreach (ResourceBase _item in node.children) {
			switch (_item) {
			case GMRUIContainer _container: {
				_containerCount++;
				IntPtr _node = Yoga.YGNodeNew();
				_nodeMap[_item] = _node;
				ApplyNodeStyle(_item, _node);
				Yoga.YGNodeInsertChild(ygNode, _node, childIdx++);

				// Descend into children
				BuildChildNodes(_container, _node, _nodeMap);
				break;
			}
			case GMRItem _uiItem :
				_controlItemCount++;
				break;
			}
		}

		// Special case:
		// If the item is a flex panel containing only control items
		// we need to set the control items to a specific size and
		// use setMeasureFunc with this groups YGNode
		bool bAutoResizeWithControls = node is GMRFlexPanel;
		// The measure callback is attached only to a flex panel whose children are all items (no
		// containers), since yoga nodes with measure functions are used here without child nodes.
		if (_controlItemCount > 0 && _containerCount == 0 && bAutoResizeWithControls) {
			// Add a map so we can identify the UI group and retrieve the items it
			// contains during the measuring callback.
			ms_nodeResourceMap[ygNode] = node;
			// Calculate max size of items
			Yoga.YGNodeSetMeasureFunc(ygNode, YGNodeMeasureFunc);
		}
	}

	static void setPadding(IntPtr _ygNode, YGEdge _edge, FlexValue _flexValue) {
		switch (_flexValue.unit) {
		case eYGUnit.Point:
			Yoga.YGNodeStyleSetPadding(_ygNode, _edge, _flexValue.value);
			break;
		case eYGUnit.Percent:
			Yoga.YGNodeStyleSetPaddingPercent(_ygNode, _edge, _flexValue.value);
			break;
		default:
			// Any unit other than point or percent, including auto, clears the padding with NaN,
			// because yoga has no auto padding.
			Yoga.YGNodeStyleSetPadding(_ygNode, _edge, float.NaN);
			break;
		}
	}
	static void setPosition(IntPtr _ygNode, YGEdge _edge, FlexValue _flexValue) {
		switch (_flexValue.unit) {
		case eYGUnit.Point:
			Yoga.YGNodeStyleSetPosition(_ygNode, _edge, _flexValue.value);
			break;
		case eYGUnit.Percent:
			Yoga.YGNodeStyleSetPositionPercent(_ygNode, _edge, _flexValue.value);
			break;
		default:
			Yoga.YGNodeStyleSetPosition(_ygNode, _edge, float.NaN);
			break;
		}
	}
	static void setMargin(IntPtr _ygNode, YGEdge _edge, FlexValue _flexValue) {
		switch (_flexValue.unit) {
		case eYGUnit.Point:
			Yoga.YGNodeStyleSetMargin(_ygNode, _edge, _flexValue.value);
			break;
		case eYGUnit.Percent:
			Yoga.YGNodeStyleSetMarginPercent(_ygNode, _edge, _flexValue.value);
			break;
		case eYGUnit.Auto:
			Yoga.YGNodeStyleSetMarginAuto(_ygNode, _edge);
			break;
		default:
			Yoga.YGNodeStyleSetMargin(_ygNode, _edge, float.NaN);
			break;
		}
	}

	public static YGSize YGNodeMeasureFunc(IntPtr node, float width, YGMeasureMode widthMode, float height, YGMeasureMode heightMode) {
		// Get the group attached to the node
		float _width = width, _height = height;
		// When both axes are exact, yoga has already fixed the size, so the items are not
		// measured.
		if (widthMode != YGMeasureMode.YGMeasureModeExactly || heightMode != YGMeasureMode.YGMeasureModeExactly) {
			if (ms_nodeResourceMap.TryGetValue(node, out var _groupRes)) {
				// Calculate the max size of the items
				_width = 0f; _height = 0f;
				try {
					foreach (GMRItem _item in _groupRes.children.OfType<GMRItem>()) {
						point _size = RoomItemHelper.MeasureItemSize(_item, width, height);
						_width = Math.Max(_size.x, _width);
						_height = Math.Max(_size.y, _height);
					}
				}
				catch (Exception e) {
					Log.WriteLine(eLog.Critical, $"YGNodeMeasureFunc:Exception: {e.Message}");
					Log.WriteLine(eLog.Critical, $"{e.StackTrace}");
				}
			}
		}

		// Apply constraints and return
		float _width2 = GetConstrainedValue(_width, width, widthMode);
		float _height2 = GetConstrainedValue(_height, height, heightMode);
		var size = new YGSize() {
			width = _width2,
			height = _height2
		};
		return size;
	}

	/// <summary>
	/// With Undefined the desired size is kept, with AtMost it is clamped to the constraint, and
	/// with Exactly the constraint is used. For example, desired 120 with AtMost 100 gives 100.
	/// </summary>
	private static float GetConstrainedValue(float _desired, float _constraint, YGMeasureMode _mode) {
		switch (_mode) {
		case YGMeasureMode.YGMeasureModeUndefined:
			return _desired;
		case YGMeasureMode.YGMeasureModeAtMost:
			return Math.Min(_desired, _constraint);
		default:
			return _constraint;
		}
	}

	private void ApplyNodeStyle(ResourceBase _uiNode, IntPtr _ygNode) {
		// Only flex panels and types implementing IFlexCommon carry yoga style. Other resources
		// leave the node at its defaults.
		if (_uiNode is not GMRFlexPanel _uiLayout && _uiNode is not IFlexCommon)
			return;

		if (_uiNode is IFlexCommon Common) {
			Yoga.YGNodeStyleSetAlignContent(_ygNode, Common.alignContent);
			Yoga.YGNodeStyleSetAlignItems(_ygNode, Common.alignItems);
			Yoga.YGNodeStyleSetFlexDirection(_ygNode, Common.flexDirection);
			Yoga.YGNodeStyleSetFlexWrap(_ygNode, Common.flexWrap);

			Yoga.YGNodeStyleSetGap(_ygNode, YGGutter.YGGutterRow, Common.gapRow);
			Yoga.YGNodeStyleSetGap(_ygNode, YGGutter.YGGutterColumn, Common.gapColumn);

			setPadding(_ygNode, YGEdge.YGEdgeLeft, Common.paddingLeft);
			setPadding(_ygNode, YGEdge.YGEdgeRight, Common.paddingRight);
			setPadding(_ygNode, YGEdge.YGEdgeTop, Common.paddingTop);
			setPadding(_ygNode, YGEdge.YGEdgeBottom, Common.paddingBottom);

			Yoga.YGNodeStyleSetJustifyContent(_ygNode, Common.justifyContent);
			Yoga.YGNodeStyleSetDirection(_ygNode, Common.layoutDirection);
		}

		if (_uiNode is GMRFlexPanel _child) {
			Yoga.YGNodeStyleSetAlignSelf(_ygNode, _child.alignSelf);
			Yoga.YGNodeStyleSetFlexGrow(_ygNode, _child.flexGrow);
			Yoga.YGNodeStyleSetFlexShrink(_ygNode, _child.flexShrink);

			Yoga.YGNodeStyleSetPositionType(_ygNode, _child.positionType);
			setPosition(_ygNode, YGEdge.YGEdgeLeft, _child.positionLeft);
			setPosition(_ygNode, YGEdge.YGEdgeRight, _child.positionRight);
			setPosition(_ygNode, YGEdge.YGEdgeTop, _child.positionTop);
			setPosition(_ygNode, YGEdge.YGEdgeBottom, _child.positionBottom);

			setMargin(_ygNode, YGEdge.YGEdgeLeft, _child.marginLeft);
			setMargin(_ygNode, YGEdge.YGEdgeRight, _child.marginRight);
			setMargin(_ygNode, YGEdge.YGEdgeTop, _child.marginTop);
			setMargin(_ygNode, YGEdge.YGEdgeBottom, _child.marginBottom);

			switch (_child.minWidth.unit) {
			case eYGUnit.Point:
				Yoga.YGNodeStyleSetMinWidth(_ygNode, _child.minWidth.value);
				break;
			case eYGUnit.Percent:
				Yoga.YGNodeStyleSetMinWidthPercent(_ygNode, _child.minWidth.value);
				break;
			default:
				Yoga.YGNodeStyleSetMinWidth(_ygNode, float.NaN);
				break;
			}

			switch (_child.maxWidth.unit) {
			case eYGUnit.Point:
				Yoga.YGNodeStyleSetMaxWidth(_ygNode, _child.maxWidth.value);
				break;
			case eYGUnit.Percent:
				Yoga.YGNodeStyleSetMaxWidthPercent(_ygNode, _child.maxWidth.value);
				break;
			default:
				Yoga.YGNodeStyleSetMaxWidth(_ygNode, float.NaN);
				break;
			}

			switch (_child.minHeight.unit) {
			case eYGUnit.Point:
				Yoga.YGNodeStyleSetMinHeight(_ygNode, _child.minHeight.value);
				break;
			case eYGUnit.Percent:
				Yoga.YGNodeStyleSetMinHeightPercent(_ygNode, _child.minHeight.value);
				break;
			default:
				Yoga.YGNodeStyleSetMinHeight(_ygNode, float.NaN);
				break;
			}

			switch (_child.maxHeight.unit) {
			case eYGUnit.Point:
				Yoga.YGNodeStyleSetMaxHeight(_ygNode, _child.maxHeight.value);
				break;
			case eYGUnit.Percent:
				Yoga.YGNodeStyleSetMaxHeightPercent(_ygNode, _child.maxHeight.value);
				break;
			default:
				Yoga.YGNodeStyleSetMaxHeight(_ygNode, float.NaN);
				break;
			}

			switch (_child.width.unit) {
			case eYGUnit.Point:
				Yoga.YGNodeStyleSetWidth(_ygNode, _child.width.value);
				break;
			case eYGUnit.Percent:
				Yoga.YGNodeStyleSetWidthPercent(_ygNode, _child.width.value);
				break;
			default:
				// Non-point, non-percent sizes become auto, which is what allows the measure
				// callback to size the panel.
				Yoga.YGNodeStyleSetWidthAuto(_ygNode);
				break;
			}

			switch (_child.height.unit) {
			case eYGUnit.Point:
				Yoga.YGNodeStyleSetHeight(_ygNode, _child.height.value);
				break;
			case eYGUnit.Percent:
				Yoga.YGNodeStyleSetHeightPercent(_ygNode, _child.height.value);
				break;
			default:
				Yoga.YGNodeStyleSetHeightAuto(_ygNode);
				break;
			}
		}
	}

	/// <summary>
	/// Retrieves the layout rectangles of all nodes in a UI layer
	/// </summary>
	public List<rect> GetNodeRectsForLayer(GMRUILayer _uiLayer, int _deskId) {
		List<rect> nodeRects = [];

		YogaLayoutResults _results = null;
		if (m_rootLayerMap.TryGetValue(_uiLayer, out var _info)) {
			_info.LayoutResults.TryGetValue(_deskId, out _results);
		}
		if (_results != null) {
			TraverseLayoutTree(_results.RootLayoutNode, (YogaLayoutNode _node) => {
				nodeRects.Add(_node.rect);
				return true;
			});
		}
		return nodeRects;
	}

	public List<GMRUIContainer> FindNodesContainedInArea(GMRUILayer _uiLayer, rect _area, int _deskId) {
		List<GMRUIContainer> nodeList = [];
		YogaLayoutResults _results = null;
		if (m_rootLayerMap.TryGetValue(_uiLayer, out var _info)) {
			_info.LayoutResults.TryGetValue(_deskId, out _results);
		}
		if (_results != null) {
			TraverseLayoutTree(_results.RootLayoutNode, (YogaLayoutNode _node) => {
				GMRUIContainer _uiItem = _node.resource as GMRUIContainer;
				if (_uiItem != null) {
					rect _r = _node.rect;
					if (_area.x <= _r.x && _area.y <= _r.y && _area.right >= _r.right && _area.bottom >= _r.bottom) {
						nodeList.Add(_uiItem);
					}
				}
				return true;
			});
		}
		return nodeList;
	}

	public void RenderNodeLayoutTree(int _deskId, Dictionary<ResourceBase, RoomUIMan.RenderInfo> _except, float _scale) {
		foreach (var _rootNode in m_rootLayerMap.Values) {
			_rootNode.LayoutResults.TryGetValue(_deskId, out var _results);
			// Only render the node if the UI Layer is visible
			if (_results?.RootLayoutNode != null && _rootNode.UILayer.IsVisible) {
				TraverseLayoutTree(_results.RootLayoutNode, (_node) => {
					var _container = _node.resource as GMRUIContainer;
					if(_container != null) { 
						// Generate a random colour for the node if it doesn't already have one
						if(_container.nodeColour == 0)
							_container.nodeColour = RoomUIMan.NodeColourRandomizer.NextColour().Value;

						uint _col = _container.nodeColour;
						Colour _fullCol = new(_col);
						// Keeps the RGB of the node colour and replaces its alpha with the faint
						// inner alpha for the fill.
						Colour _innerCol = new((_col & 0x00ffffff) | s_nodeInnerAlpha << 24);
						rect _r = _node.rect;

						// The layer itself is not filled, so its whole canvas is not tinted.
						if (_node.resource is not GMRUILayer) {
							Scene.DrawQuad(_r.left, _r.top, _r.w, _r.h, _innerCol);
						}

						if (!_except.ContainsKey(_node.resource)) {
							// Divided by the view scale so the border stays about two screen
							// pixels wide at any zoom.
							float _borderSize = 2.0f / _scale;
							Scene.DrawBox(_r.left, _r.top, _r.w, _r.h, _fullCol, null, _borderSize);
						}
					}
					return true;
				});
			}
		}
	}

	/// <summary> Returns the topmost resource underneath the mouse cursor position. </summary>
	/// <remarks> Containers are considered the 'top' if they fit within the extents of their parent container. </remarks>
	/// <param name="_ignoreNode">Optional node instance to ignore, for example the node being dragged</param>
	public ResourceBase FindNodeAtPosition(GMRUILayer layer, int deskId, float _mouseX, float _mouseY, ResourceBase _ignoreNode = null) {
		YogaLayoutResults _results = null;
		if (m_rootLayerMap.TryGetValue(layer, out var _info)) {
			_info.LayoutResults.TryGetValue(deskId, out _results);
		}
		if (_results == null)
			return null;

		ResourceBase overNode = null;
		int depth = -1;
		point mousePt = new(_mouseX, _mouseY);
		TraverseLayoutTree(_results.RootLayoutNode, (_node) => {
			// Returning false prunes the ignored node's whole subtree, so a dragged panel and its
			// children are never hit.
			if (_node.resource == _ignoreNode) return false;
			// A strictly greater depth means the deepest match wins. Between siblings at equal
			// depth, the first one visited is kept.
			if (_node.depth > depth && _node.rect.Contains(mousePt)) {
				depth = _node.depth;
				overNode = _node.resource;
			}
			return true;
		});
		return overNode;
	}

	/// <summary> Returns all resources underneath the mouse position, ordered by depth - use for click-through </summary>
	public List<ResourceBase> FindAllNodesAtPosition(GMRUILayer layer, int deskId, float _mouseX, float _mouseY) {
		YogaLayoutResults _results = GetLayoutResults(layer, deskId);

		if (_results == null)
			return null;

		List<YogaLayoutNode> nodeList = [];
		point mousePt = new(_mouseX, _mouseY);
		TraverseLayoutTree(_results.RootLayoutNode, (YogaLayoutNode _node) => {
			if (_node.rect.Contains(mousePt)) {
				nodeList.Add(_node);
			}
			return true;
		});
		// Ordered from shallowest to deepest. OrderBy is stable, so siblings keep their tree
		// order.
		return [.. nodeList.OrderBy((YogaLayoutNode _node) => _node.depth).Select((YogaLayoutNode _node) => _node.resource)];
	}

	/// <summary> Returns the first resource underneath the Mouse Position in the topmost layer </summary>
	public ResourceBase FindNodeAtPositionShallow(GMRUILayer layer, int deskId, float _mouseX, float _mouseY) {
		YogaLayoutResults _results = null;
		if (m_rootLayerMap.TryGetValue(layer, out var _info)) {
			_info.LayoutResults.TryGetValue(deskId, out _results);
		}
		if (_results == null)
			return null;

		point mousePt = new(_mouseX, _mouseY);

		// Perform depth first search for a potential overriding control node that completely
		// overlaps the containing structural node
		Stack<YogaLayoutNode> stack = new();

		// Add top-level children only - ignore multiple root layers
		for (int i = _results.RootLayoutNode.children.Count - 1; i >= 0; i--) {
			stack.Push(_results.RootLayoutNode.children[i]);
		}

		while (stack.Any()) {
			YogaLayoutNode _node = stack.Pop();

			// We've hit a UI item
			if (_node.rect.Contains(mousePt)) {
				return _node.resource;
			}

			// Add all of this node's children to the top of the stack
			for (int i = _node.children.Count - 1; i >= 0; i--) {
				stack.Push(_node.children[i]);
			}
		}
		// If nothing is found, check if the root contains the point
		if (_results.RootLayoutNode.rect.Contains(_mouseX, _mouseY)) {
			return _results.RootLayoutNode.resource;
		}
		return null;
	}

	private static void TraverseLayoutTree(YogaLayoutNode _node, Func<YogaLayoutNode, bool> _nodeFunc) {
		// Return false to exit the recursion
		if (_nodeFunc(_node) && _node.children != null) {
			foreach (var _child in _node.children) {
				TraverseLayoutTree(_child, _nodeFunc);
			}
		}
	}

	/// <summary>
	/// Sets the node layout position to a new point in the parent layout
	/// </summary>
	/// <returns>True if the node was repositioned (and layout needs to update)</returns>
	internal bool SetNodeLayoutPos(GMRUIContainer targetNode, int px, int py, int _deskId) {
		var _uiLayer = GetOwnerUILayer(targetNode);
		// This assumes the node already has cached results for this desk. A null layout here would
		// throw.
		YogaLayoutNode _node = GetNodeLayout(targetNode, _uiLayer, _deskId);
		rect _rect = _node.rect;
		if (_rect.x != px || _rect.y != py) {
			// Children rebuild their rect from their cached local left/top plus the moved parent
			// origin. The yoga tree itself is not changed, so the next recalculation overrides
			// this position.
			SetLayoutPosR(_node, px - _node.left, py - _node.top);
			OnYogaLayoutUpdated.Throw(_uiLayer);
			return true;
		}
		return false;

		void SetLayoutPosR(YogaLayoutNode _node, float _parentX, float _parentY) {
			_node.rect.x = _node.left + _parentX;
			_node.rect.y = _node.top + _parentY;

			if (_node.children != null) {
				foreach (var _child in _node.children) {
					SetLayoutPosR(_child, _node.rect.x, _node.rect.y);
				}
			}
		}
	}
}
