using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI
{
	/// <summary>
	/// Layout is the main calculation algorithm used for positioning all gadgets, 
	/// there is one layout object for each gadget (GUIBase)
	/// </summary>
	public class GUILayout
	{
		/// <summary>
		/// Shared scratch buffer for CalculateChildArea, so that method is not reentrant or thread
		/// safe.
		/// </summary>
		private static float[] ms_boundscalc = new float[4];

		/// <summary>
		/// Three relative rects: index 0 is the margin area, 1 the content area, 2 the clip area,
		/// which is relative to the content area.
		/// </summary>
		protected const int ms_layoutSize = 3;
		protected const int ms_layoutAbsIntersectIndex = 2;

		internal ILayoutOwner Owner;

		public static float DPIPixelToScreenConversion => SolbeTec.Graphics.DesktopManager.Current.DpiXFactor;
		public static float ScreenToDPIPixelConversion => SolbeTec.Graphics.DesktopManager.Current.DpiXReciprocal;

		//////////////////////
		// Anchoring & Padding:
		// Concept:
		//      Think of the main window - your screen.
		//      Imagine, a bunch of Gadgets are placed around it,
		//      under normal circumstances unless you're going to use the "magic" of anchors - 
		//      none of the panels would move when you re-size the window.
		//
		//      Basically setting an anchor means the left side of this x gadget will forever stay 20 points from the left of its parent.
		//      The right side of this y gadget will always stay 10 points from the bottom of its parent.
		//      If you set a margin edge then the gadget's area will stay at X points away from the parent area,
		//      without scaling it's size

		//content "Anchoring" is the type of positioning you can set to have the Gadget position
		//itself around the screen so it "anchors" itself to the screen
		protected GUIAlignmentInfo[] m_contentDimensions = new GUIAlignmentInfo[2] { new GUIAlignmentInfo(), new GUIAlignmentInfo() };
		protected GUIMeasurement[] m_contentAnchors = new GUIMeasurement[4]; //first element = position-left, second = position-top, third = position-right, fourth = position-bottom
		protected GUIMeasurement[] m_contentMinAnchors = new GUIMeasurement[4];
		protected GUIMeasurement[] m_contentMaxAnchors = new GUIMeasurement[4];
		protected GUIContentFlags m_contentFlags = GUIContentFlags.Default;

		public GUIMeasurement GetContentAnchor(int _index) { return m_contentAnchors[_index]; }
		public GUIMeasurement GetMinContentAnchor(int _index) { return m_contentMinAnchors[_index]; }
		public GUIMeasurement GetMaxContentAnchor(int _index) { return m_contentMaxAnchors[_index]; }
		public eGUIAlignmentFlags GetContentAnchorFlags(eGUIEdge _index) { return m_contentFlags.AtIndex(_index); }

		public void SetContentAnchor(int _index, GUIMeasurement _value) { m_contentAnchors[_index] = _value; DirtyLayout = true; }
		public void SetMinContentAnchor(int _index, GUIMeasurement _value) { m_contentMinAnchors[_index] = _value; DirtyLayout = true; }
		public void SetMaxContentAnchor(int _index, GUIMeasurement _value) { m_contentMaxAnchors[_index] = _value; DirtyLayout = true; }
		public void SetContentAnchorFlags(eGUIEdge _index, eGUIAlignmentFlags _flags) 
		{
			m_contentFlags = m_contentFlags.WithSideAtIndexChanged(_index, _flags); DirtyLayout = true; 
		}

		//marginThickness is the amount of "padding" around the gadget you'd like, so when anchoring the gadget, there will be a amount of empty expected around it
		protected GUIMeasurement[] m_marginThickness; //Set what the padding should be for each edge if you've set an anchor in that edge, and define the dimensions of the gadgets ContentArea so that it has this much margin around it
		protected GUIMeasurement[] m_marginMinThickness;
		protected GUIMeasurement[] m_marginMaxThickness;

		public GUIMeasurement GetMarginEdge(int _edgeIndex) { return m_marginThickness == null ? null : m_marginThickness[_edgeIndex]; }
		/// <summary>
		/// The margin array is created on first use with every edge null, meaning no margin on that
		/// edge.
		/// </summary>
		public void SetMarginEdge(int _edgeIndex, GUIMeasurement _value) { if (m_marginThickness == null) m_marginThickness = new GUIMeasurement[4]{ null, null, null, null }; m_marginThickness[_edgeIndex] = _value; DirtyLayout = true; }
		public GUIMeasurement GetMarginMinEdge(int _edgeIndex) { return m_marginMinThickness == null ? null : m_marginMinThickness[_edgeIndex]; }
		public void SetMarginMinEdge(int _edgeIndex, GUIMeasurement _value) { if (m_marginMinThickness == null) m_marginMinThickness = new GUIMeasurement[4] { null, null, null, null }; m_marginMinThickness[_edgeIndex] = _value; DirtyLayout = true; }
		public GUIMeasurement GetMarginMaxEdge(int _edgeIndex) { return m_marginMaxThickness == null ? null : m_marginMaxThickness[_edgeIndex]; }
		public void SetMarginMaxEdge(int _edgeIndex, GUIMeasurement _value) { if (m_marginMaxThickness == null) m_marginMaxThickness = new GUIMeasurement[4] { null, null, null, null }; m_marginMaxThickness[_edgeIndex] = _value; DirtyLayout = true; }

		//The layout is calculated into a number of relative areas
		//  -children are indented by the parent's ChildAreaOffset after this calculation
		protected rect[] m_relativeAreaRect = new rect[ms_layoutSize];		//the layout is relative to its parent, (0,0) = parent's content area; the modified ChildAreaOffset is NOT taken into account here yet
		protected rect m_absoluteMouseInputRect	= new rect(); //Clipped Content Rect
		protected rect m_absoluteContentRect	= new rect(); //absolute rect relative to it's parent; this includes the modified ChildAreaOffset & parent's RelativeContainingScale
		protected rect m_absoluteClipRect			= new rect(); //absolute clip area rect, offset by the content area
		protected rect m_childAreaRect				= new rect(); //the backup of the child size area calculation
		protected point m_parentAbsPos				= new point();
		protected point m_parentRelDimension		= new point();
		protected float m_containingAbsScale		= 1;
		protected point m_containingClipOffset		= new point(); //this is the offset used for clipping calculations, modified by the parent (e.g an indent to place it outside of the clip area)
		protected rect m_containingAbsClipRect		= null;
		private bool m_dirtyAbsolutes				= true;
		private bool m_dirtyLayout					= false;
		protected bool m_disabled						= false;
		protected bool m_requestDisabled				= false;
		protected point m_clipOffset = new point();
		protected GUIMeasurement[] m_clipArea = null; //this property clips the area as described by _gadget.relativeArea[index2], where that index2 is the type of clipping specified. to disable the clipping on a direction, set the edge to null
		protected float m_clipscale = 1f;

		//These colours are assigned to the gadget's three geometry layout areas
		public Colour[] AreaColour = new Colour[3];

		public GUIFrame Frame { get; private set; }

		public GUILayout()
		{
			Frame = new GUIFrame();
			for (int i = 0; i < m_relativeAreaRect.Length; ++i)
				m_relativeAreaRect[i] = new rect();
			// Starts dirty so the first CalculateLayout pass computes the rects, even with an
			// unchanged parent.
			DirtyLayout = true;
		}

		//Relative Area geometry Accessors
		// update parent layout process needs to get called if DirtyAbsoluteLayout to update the data
		public rect AbsoluteContentRect 
		{ 
			get
			{
				// Every absolute getter asks the owner to refresh first, so callers never see
				// stale positions as long as an owner is attached; without one the last computed
				// values are returned.
				if (DirtyAbsoluteLayout)
					Owner?.OnRequireAbsoluteLayoutUpdate();
				return m_absoluteContentRect;
			}
		}
		
		public rect AbsoluteClipRect 
		{ 
			get
			{
				if (DirtyAbsoluteLayout)
					Owner?.OnRequireAbsoluteLayoutUpdate();
				return m_absoluteClipRect;
			}
		}
		
		public rect AbsoluteMouseInputRect 
		{ 
			get
			{
				if (DirtyAbsoluteLayout)
					Owner?.OnRequireAbsoluteLayoutUpdate();
				return m_absoluteMouseInputRect;
			}
		}

		public point AbsoluteParentPosition 
		{ 
			get
			{
				if (DirtyAbsoluteLayout)
					Owner?.OnRequireAbsoluteLayoutUpdate();
				return m_parentAbsPos;
			}
		}

		public point RelativeParentDimensions { get { return m_parentRelDimension; } }

		public rect AbsoluteContainingClipRect 
		{
			get 
			{
				if (DirtyAbsoluteLayout)
					Owner?.OnRequireAbsoluteLayoutUpdate();
				return m_containingAbsClipRect;
			}
		} 
		
		public float AbsoluteScale 
		{
			get 
			{ 
				if (DirtyAbsoluteLayout)
					Owner?.OnRequireAbsoluteLayoutUpdate();
				return m_containingAbsScale; 
			} 
		}
	
		public point ContainingOffset
		{
			get
			{
				if (DirtyAbsoluteLayout)
					Owner?.OnRequireAbsoluteLayoutUpdate();
				return m_containingClipOffset;
			}
		}

		public rect ChildAreaRect => m_childAreaRect;

		/// <summary>
		/// Set this to true to block dirty flags from propagating upwards past this layout object
		/// </summary>
		public bool BlockDirtyLayout { get; set; } = false;

		public bool DirtyLayout
		{
			get { return m_dirtyLayout; }
			set 
			{
				// While blocked, neither the flag nor the owner notification changes, in both
				// directions.
				if (BlockDirtyLayout)
					return;

				if (value && Owner != null)
					Owner.OnLayoutDirty();

				m_dirtyLayout = value;
			}
		}

		public bool DirtyAbsoluteLayout
		{
			get { return m_dirtyAbsolutes; }
			set
			{
				// Only the clean-to-dirty transition notifies the owner, so repeated sets do not
				// cascade.
				if (value && !m_dirtyAbsolutes && Owner != null)
					Owner.OnAbsoluteLayoutDirty();

				m_dirtyAbsolutes = value;
			}
		}

		//For Debug purposes, use the layout changed flag to trigger an "Update and Batch"
		public bool LayoutUpdated { get; protected set; } = false;

		public bool RequestDisabled
		{
			get { return m_requestDisabled; }
			set 
			{
				if (value != m_requestDisabled)
				{
					m_requestDisabled = value;
					DirtyLayout = true;
				}
			}
		}

		public bool Disabled { get { return m_disabled; } }
		/// <summary>
		/// Gets or sets the horizontal offset of the gadget's viewable content.
		/// This property has no unit.
		/// </summary>
		public float ClipOffsetX
		{
			get { return m_clipOffset.x; }
			set
			{
				m_clipOffset.x = value;
				DirtyLayout = true;
				DirtyAbsoluteLayout = true;
			}
		}

		/// <summary>
		/// Gets or sets the vertical offset of the gadget's viewable content.
		/// This property has no unit.
		/// </summary>
		public float ClipOffsetY
		{
			get { return m_clipOffset.y; }
			set
			{
				m_clipOffset.y = value;
				DirtyLayout = true;
				DirtyAbsoluteLayout = true;
			}
		}

		public float ClipScale
		{
			get { return m_clipscale; }
			set 
			{
				m_clipscale = value;
				DirtyLayout = true;
				DirtyAbsoluteLayout = true;
			}
		}

		/// <summary>
		/// &lt;&lt;NativeEditor Warning&gt;&gt;<br></br>
		/// This property clips the area as described by _gadget.relativeArea[index2],
		/// where that index2 is the type of clipping specified (left, top, right, bottom).
		/// <br></br>
		/// If an individual edge is null, it will not be clipped. To disable the clipping on any direction, set the edge to null.
		/// </summary>
		public GUIMeasurement[] Clip 
		{ 
			get { return m_clipArea; } 
			set 
			{ 
				// Setting null clears clipping without marking the layout dirty.
				if (value == null)
				{
					m_clipArea = null;
					return;
				}

				//Set or initialize the clip area array
				if (m_clipArea == null)
					m_clipArea = new GUIMeasurement[4]{ null, null, null, null };

				// A single-element array fills all four edges; a shorter array leaves the
				// remaining edges as they were; extra elements are ignored.
				var clipCount = value.Length;
				for (int i = 0; i < 4; ++i)
				{
					var sourceIndex = clipCount == 1 ? 0 : i;
					if (sourceIndex >= clipCount)
						continue;
					m_clipArea[i] = value[sourceIndex];
				}
				
				DirtyLayout = true;
			} 
		}
		//<-end clip property

		public GUIAlignmentInfo[] ContentDimensions
		{
			get { return m_contentDimensions; }
			set
			{
				m_contentDimensions = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement ContentWidth
		{
			get { return m_contentDimensions[1].inputValue; }
			set
			{
				m_contentDimensions[1].inputValue = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement MinContentWidth
		{
			get { return m_contentDimensions[1].inputMinValue; }
			set
			{
				m_contentDimensions[1].inputMinValue = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement MaxContentWidth
		{
			get { return m_contentDimensions[1].inputMaxValue; }
			set
			{
				m_contentDimensions[1].inputMaxValue = value;
				DirtyLayout = true;
			}
		}

		public eGUIAlignmentFlags ContentWidthFlags
		{
			get { return m_contentDimensions[1].flags; }
			set
			{
				m_contentDimensions[1].flags = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement ContentHeight
		{
			get { return m_contentDimensions[0].inputValue; }
			set
			{
				m_contentDimensions[0].inputValue = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement MinContentHeight
		{
			get { return m_contentDimensions[0].inputMinValue; }
			set
			{
				m_contentDimensions[0].inputMinValue = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement MaxContentHeight
		{
			get { return m_contentDimensions[0].inputMaxValue; }
			set
			{
				m_contentDimensions[0].inputMaxValue = value;
				DirtyLayout = true;
			}
		}

		public eGUIAlignmentFlags ContentHeightFlags
		{
			get { return m_contentDimensions[0].flags; }
			set
			{
				m_contentDimensions[0].flags = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement[] Content
		{
			get { return m_contentAnchors; }
			set
			{
				// Same fill rule as Clip: one value applies to all four edges. A null array is not
				// accepted here.
				var count = value.Length;
				for (int i = 0; i < 4; ++i)
				{
					var sourceIndex = count == 1 ? 0 : i;
					if (sourceIndex >= count)
						continue;
					m_contentAnchors[i] = value[sourceIndex];
				}

				DirtyLayout = true;
			}
		}

		public GUIMeasurement[] MinContent
		{
			get { return m_contentMinAnchors; }
			set
			{
				var count = value.Length;
				for (int i = 0; i < 4; ++i)
				{
					var sourceIndex = count == 1 ? 0 : i;
					if (sourceIndex >= count)
						continue;
					m_contentMinAnchors[i] = value[sourceIndex];
				}

				DirtyLayout = true;
			}
		}

		public GUIMeasurement[] MaxContent
		{
			get { return m_contentMaxAnchors; }
			set
			{
				var count = value.Length;
				for (int i = 0; i < 4; ++i)
				{
					var sourceIndex = count == 1 ? 0 : i;
					if (sourceIndex >= count)
						continue;
					m_contentMaxAnchors[i] = value[sourceIndex];
				}

				DirtyLayout = true;
			}
		}

		public GUIContentFlags ContentFlags
		{
			get { return m_contentFlags; }
			set
			{
				m_contentFlags = value;
				DirtyLayout = true;
			}
		}

		public GUIMeasurement[] Margin
		{
			get { return m_marginThickness; }
			set
			{
				// A null margin clears every edge and returns before marking the layout dirty.
				if (value == null)
				{
					m_marginThickness = null;
					return;
				}

				if (m_marginThickness == null)
					m_marginThickness = new GUIMeasurement[4] { null, null, null, null };

				var count = value.Length;
				for (int i = 0; i < 4; ++i)
				{
					var sourceIndex = count == 1 ? 0 : i;
					if (sourceIndex >= count)
						continue;
					m_marginThickness[i] = value[sourceIndex];
				}

				DirtyLayout = true;
			}
		}

		public GUIMeasurement[] MinMargin
		{
			get { return m_marginMinThickness; }
			set
			{
				if (value == null)
				{
					m_marginMinThickness = null;
					return;
				}

				if (m_marginMinThickness == null)
					m_marginMinThickness = new GUIMeasurement[4] { null, null, null, null };

				var count = value.Length;
				for (int i = 0; i < 4; ++i)
				{
					var sourceIndex = count == 1 ? 0 : i;
					if (sourceIndex >= count)
						continue;
					m_marginMinThickness[i] = value[sourceIndex];
				}

				DirtyLayout = true;
			}
		}

		public GUIMeasurement[] MaxMargin
		{
			get { return m_marginMaxThickness; }
			set
			{
				if (value == null)
				{
					m_marginMaxThickness = null;
					return;
				}

				if (m_marginMaxThickness == null)
					m_marginMaxThickness = new GUIMeasurement[4] { null, null, null, null };

				var count = value.Length;
				for (int i = 0; i < 4; ++i)
				{
					var sourceIndex = count == 1 ? 0 : i;
					if (sourceIndex >= count)
						continue;
					m_marginMaxThickness[i] = value[sourceIndex];
				}

				DirtyLayout = true;
			}
		}

		public rect GetRelativeAreaRect(int _index = 0) { return m_relativeAreaRect[_index]; }
		public rect GetRelativeAreaRect(eGUIArea _area) { return m_relativeAreaRect[(int)_area]; }

		//main layout calculation function
		internal void CalculateLayout(
			float dpiScale,
			bool _parentChanged,
			rect _parentRelative, 
			rect _parentAbsolute,
			rect _containingAbsoluteClipRect, 
			float _containingScale,
			float _containingOffsetX, 
			float _containingOffsetY)
		{
			LayoutUpdated = false;
			// The parent-dependent inputs are refreshed only when the parent moved or this layout
			// is dirty; otherwise cached values from the last pass are reused.
			if (_parentChanged || DirtyLayout)
			{
				UpdateParentAbsoluteLayout(
					_parentAbsolute,
					_containingAbsoluteClipRect, 
					_containingScale,
					_containingOffsetX, 
					_containingOffsetY);

				//save the relative parent area dimensions
				if (_parentRelative != null)
				{
					m_parentRelDimension.x = _parentRelative.w;
					m_parentRelDimension.y = _parentRelative.h;
				}
				else
				{
					// -1 marks "no parent" and makes later percentage or scale-to-fit use throw
					// rather than resolve against zero.
					m_parentRelDimension.x = -1f;
					m_parentRelDimension.y = -1f;
				}

				//propagate dirty gadget layout if parent changed and blocked
				//since absolute position will have changed, dirty all children even if blocked this time round
				if (_parentChanged && BlockDirtyLayout)
					m_dirtyLayout = true;
			}

			if (DirtyLayout)
			{
				//update this flag - dirty absolute layout recalculation is required
				DirtyAbsoluteLayout = true;

				//update the disabled flag
				m_disabled = m_requestDisabled;

				//update relative area dimensions
				float parentHeight	= m_parentRelDimension.y;
				float parentWidth		= m_parentRelDimension.x;
				float position_x, position_y, dimension_x, dimension_y, margin_left, margin_top, margin_right, margin_bottom;

				//read margin values as defined
				bool hasMargin = CalculateMargin(dpiScale, parentHeight, parentWidth, out margin_left, out margin_top, out margin_right, out margin_bottom);
				if (!hasMargin)
				{
					margin_left		= 0f;
					margin_top		= 0f;
					margin_right	= 0f;
					margin_bottom	= 0f;
				}

				//calculate the content area rect without margin or scale calculation, always overlapping parent if anchors are null
				CalculatePosition(dpiScale, eGUIEdge.Left, eGUIEdge.Right, margin_left, margin_right, m_contentDimensions[1], parentWidth, out position_x, out dimension_x);
				CalculatePosition(dpiScale, eGUIEdge.Top, eGUIEdge.Bottom, margin_top, margin_bottom, m_contentDimensions[0], parentHeight, out position_y, out dimension_y);

				//copy rect to relative content area
				var contentRect			= m_relativeAreaRect[1];//content area
				var clipRect			= m_relativeAreaRect[2];//clip area
				var outerRect			= m_relativeAreaRect[0];//margin area
				contentRect.x			= position_x;
				contentRect.y			= position_y;
				contentRect.w			= dimension_x;
				contentRect.h			= dimension_y;
				if (m_clipArea != null)
				{
					//user-specified clip area
					clipRect.left	= CalculateFirstEdgeValue(dpiScale, m_clipArea[0], contentRect.w);
					clipRect.top	= CalculateFirstEdgeValue(dpiScale, m_clipArea[1], contentRect.h);
					// This reads the same clip rect whose left was just set, so left must be
					// written before right.
					clipRect.right	= Math.Max(CalculateLastEdgeValue(dpiScale, m_clipArea[2], contentRect.w), m_relativeAreaRect[2].left);
					clipRect.bottom	= Math.Max(CalculateLastEdgeValue(dpiScale, m_clipArea[3], contentRect.h), m_relativeAreaRect[2].top);
				}
				else
				{
					//null clip area - match content area (could be null margin)
					clipRect.x		= 0f;
					clipRect.y		= 0f;
					clipRect.w		= dimension_x;
					clipRect.h		= dimension_y;
				}

				if (hasMargin)
				{
					//calculate "margin area" - the content area with forced "scale-to-fit" behaviour.
					bool offsetLeftMargin = ((m_contentFlags.Left & eGUIAlignmentFlags.OffsetByMargin) != 0) || ((m_contentFlags.Right & eGUIAlignmentFlags.OffsetByMargin) != 0) || ((ContentWidthFlags & eGUIAlignmentFlags.OffsetByMargin) != 0);
					bool offsetTopMargin = ((m_contentFlags.Top & eGUIAlignmentFlags.OffsetByMargin) != 0) || ((m_contentFlags.Bottom & eGUIAlignmentFlags.OffsetByMargin) != 0) || ((ContentHeightFlags & eGUIAlignmentFlags.OffsetByMargin) != 0);
					outerRect.left = offsetLeftMargin ? contentRect.left : contentRect.left - margin_left;
					outerRect.top = offsetTopMargin ? contentRect.top : contentRect.top - margin_top;
					// The far side is extended by the margin unless the leading margin is zero and
					// offsetting is on.
					outerRect.right = margin_left == 0 & offsetLeftMargin ? contentRect.right : contentRect.right + margin_right;
					outerRect.bottom = margin_top == 0 & offsetTopMargin ? contentRect.bottom : contentRect.bottom + margin_bottom;
				}
				else
				{
					//null margin area - match content area
					outerRect.x		= position_x;
					outerRect.y		= position_y;
					outerRect.w		= dimension_x;
					outerRect.h		= dimension_y;
				}

				//update dirty flag; absolute area also requires an update
				m_dirtyLayout = false;

				//for debug purposes
				LayoutUpdated = true;
			}
			//<-end recalculate gadget relative area (hierarchical)
		}

		/// <summary>
		/// Returns false only when no margin array exists; a present array with all edges null
		/// still returns true with zero margins, which enables the outer-rect calculation.
		/// </summary>
		protected bool CalculateMargin(float dpiScale, float _parentHeight, float _parentWidth, out float left, out float top, out float right, out float bottom)
		{
			if (m_marginThickness == null)
			{
				left = 0f;
				top = 0f;
				right = 0f;
				bottom = 0f;
				return false;
			}

			float dummy0, dummy1;

			if (m_marginThickness[0] == null)
				left = 0f;
			else
				CalculateClampedValue(dpiScale, m_marginThickness[0], m_marginMinThickness?[0], m_marginMaxThickness?[0], 0f, _parentWidth, 1f, out left, out dummy0, out dummy1);
			
			if (m_marginThickness[1] == null)
				top = 0f;
			else
				CalculateClampedValue(dpiScale, m_marginThickness[1], m_marginMinThickness?[1], m_marginMaxThickness?[1], 0f, _parentHeight, 1f, out top, out dummy0, out dummy1);
			
			if (m_marginThickness[3] == null)
				bottom = 0f;
			else
				CalculateClampedValue(dpiScale, m_marginThickness[3], m_marginMinThickness?[3], m_marginMaxThickness?[3], 0f, _parentHeight, 1f, out bottom, out dummy0, out dummy1);
			
			if (m_marginThickness[2] == null)
				right = 0f;
			else
				CalculateClampedValue(dpiScale, m_marginThickness[2], m_marginMinThickness?[2], m_marginMaxThickness?[2], 0f, _parentWidth, 1f, out right, out dummy0, out dummy1);


			return true;
		}

		/// <summary>
		/// Returns false with an unbounded min and max when the edge has no anchor, so callers can
		/// feed the limits to Clamp without extra checks.
		/// </summary>
		protected bool CalculateAnchor(float dpiScale, eGUIEdge _edge, float _parentDimension, bool _subtractFromParent, out float _result, out float _resultMin, out float _resultMax, out bool _scaleToFit)
		{
			var anchorVal = m_contentAnchors[(int)_edge];
			if (anchorVal != null)
			{
				var anchorMinVal = m_contentMinAnchors[(int)_edge];
				var anchorMaxVal = m_contentMaxAnchors[(int)_edge];
				
				float direction = 1f;
				float parentVal= 0f;
				// Last edges count inward from the far side, so a right anchor of 20 in a 300 wide
				// parent resolves to 280.
				if(_subtractFromParent)
					direction = -1f;
				// The value is measured from the parent's far edge when exactly one of "last edge"
				// and AlignWithOppositeEdge holds; a right anchor flagged AlignWithOppositeEdge is
				// therefore measured from the left, and a left anchor flagged the same way from
				// the right.
				if(_subtractFromParent != ((m_contentFlags.AtIndex(_edge) & eGUIAlignmentFlags.AlignWithOppositeEdge) == eGUIAlignmentFlags.AlignWithOppositeEdge))
					parentVal = _parentDimension;
				CalculateClampedValue(dpiScale, anchorVal, anchorMinVal, anchorMaxVal, parentVal, _parentDimension, direction, out _result, out _resultMin, out _resultMax);
				_scaleToFit = (m_contentFlags.AtIndex(_edge) & eGUIAlignmentFlags.ScaleToFit) == eGUIAlignmentFlags.ScaleToFit;

				return true;
			}
			_result		= 0f;
			_resultMin	= float.MinValue;
			_resultMax	= float.MaxValue;
			_scaleToFit	= false;

			return false;
		}


		/// <summary>
		/// Resolves one axis: both anchors give a size of last minus first; otherwise the explicit
		/// dimension is used, or the whole parent size when there is none. The position comes from
		/// the first anchor, else the last, else centring.
		/// </summary>
		protected void CalculatePosition(float dpiScale, eGUIEdge _first, eGUIEdge _last, float _thicknessFirst, float _thicknessLast, GUIAlignmentInfo _dimension, float _parentDimension, out float _resultPos, out float _resultDimension)
		{
			float dimVal1, dimMin1, dimMax1, dimVal2, dimMin2, dimMax2;
			bool scaleVal1, scaleVal2;
			bool has1 = CalculateAnchor(dpiScale, _first, _parentDimension, false, out dimVal1, out dimMin1, out dimMax1, out scaleVal1);
			bool has2 = CalculateAnchor(dpiScale, _last, _parentDimension, true, out dimVal2, out dimMin2, out dimMax2, out scaleVal2);
			
			//calculate dimension result
			_resultDimension = _parentDimension;

			//does the gadget have two anchors set to opposite ends
			if (has1 && has2)
			{
				//if scale to fit set, make sure dimension anchor doesn't strech the gadget past the parent's margin area
				if (scaleVal1 && _thicknessFirst > dimVal1)
					dimVal1 = MathHelper.Clamp(_thicknessFirst, dimMin1, dimMax1);

				if (scaleVal2 && _thicknessLast > _parentDimension - dimVal2)
					dimVal2 = MathHelper.Clamp(_parentDimension - _thicknessLast, dimMin2, dimMax2);

				// Both anchors resolved; e.g. left 20 and right 20 in a 300 parent give 280 - 20 =
				// 260.
				_resultDimension = dimVal2 - dimVal1;
			}
			else if (_dimension.inputValue != null)
			{
				//position is not being restricted, use gadget's specified size
				float clampedResult, clampedMin, clampedMax;
				CalculateClampedValue(dpiScale, _dimension.inputValue, _dimension.inputMinValue, _dimension.inputMaxValue, 0f, _parentDimension, 1f, out clampedResult, out clampedMin, out clampedMax);
				_resultDimension = clampedResult;
				
				if ((_dimension.flags & eGUIAlignmentFlags.ScaleToFit) != 0)
				{
					//this is currently disallowed
					if (_parentDimension < 0f)
						throw new GUILayoutException("The scale to fit option has been selected on a gadget with no parent, try removing the scale to fit option");

					//calculate how much space the margin needs, accounting for anchors to edges of parent
					float marginBefore = _thicknessFirst, marginAfter = _thicknessLast;
					if (has1)
						marginBefore = Math.Max(scaleVal1 ? dimMin1 : dimVal1, marginBefore);
					if (has2)
						marginAfter = Math.Max(scaleVal2 ? _parentDimension - dimMax2 : _parentDimension - dimVal2, marginAfter);
					float marginNeeded = marginBefore + marginAfter;
					
					// Shrinks only when the size and the reserved space overflow the parent, and
					// never below the dimension's own min.
					if (_resultDimension + marginNeeded > _parentDimension)
						_resultDimension = MathHelper.Clamp(_parentDimension - marginNeeded, clampedMin, clampedMax);
				}
			}

			//finalise dimension result
			_resultDimension = Math.Max(0f, _resultDimension);

			//calculate position result
			_resultPos = 0f;
			if (has1)
			{
				_resultPos = dimVal1;
				if(scaleVal1)
				{
					//this is currently disallowed
					if (_parentDimension < 0f)
						throw new GUILayoutException("The scale to fit option has been selected on a gadget with no parent, try removing the scale to fit option");

					//make sure the gadget isn't off the right/bottom side of the parent
					float marginAfter = (has2 && (_parentDimension - dimVal2) > _thicknessLast)?_parentDimension - dimVal2:_thicknessLast;
					// Pulls the gadget back so its far side respects the trailing margin or the
					// opposite anchor, then the leading margin wins if both cannot fit.
					_resultPos = Math.Min(_resultPos, _parentDimension - (_resultDimension - marginAfter));

					//make sure the gadget isn't off the left/top side of the parent
					_resultPos = Math.Max(_resultPos, _thicknessFirst);
					
					//clamp result to closest allowed value
					_resultPos = MathHelper.Clamp(_resultPos, dimMin1, dimMax1);
				}
				
				//get merged margin offset option
				_resultPos = OffsetPosition(_resultPos, m_contentFlags.AtIndex(_first), _thicknessFirst, _thicknessLast, 1f);
			}
			else if (has2)
			{
				_resultPos = dimVal2;
				if(scaleVal2)
				{
					//this is currently disallowed
					if (_parentDimension < 0f)
						throw new GUILayoutException("The scale to fit option has been selected on a gadget with no parent, try removing the scale to fit option");
					
					//make sure the gadget isn't off the left/top side of the parent
					_resultPos = Math.Max(_resultPos, _thicknessFirst + _resultDimension);

					//make sure the gadget isn't off the right/bottom side of the parent
					_resultPos = Math.Min(_resultPos, _parentDimension - _thicknessLast);
					
					//clamp result to closest allowed value
					_resultPos = MathHelper.Clamp(_resultPos, dimMin2, dimMax2);
				}

				//right/bottom requires a position offset from where we're left with after calculation
				_resultPos -= _resultDimension;

				//get merged margin offset option - note direction is inverted here
				_resultPos = OffsetPosition(_resultPos, m_contentFlags.AtIndex(_last), _thicknessLast, _thicknessFirst, -1f);
			}
			else if (_parentDimension >= 0f)
			{
				bool scaleToFit = (_dimension.flags & eGUIAlignmentFlags.ScaleToFit) != 0;
				float innerDimension = scaleToFit ? _resultDimension + _thicknessFirst + _thicknessLast : _resultDimension;
				// Centres when no anchor is set; e.g. parent 300, size 100 gives 100. With
				// scale-to-fit the margins count in the centred block and the first margin is
				// added back below.
				_resultPos = (_parentDimension - innerDimension) * 0.5f;

				//for clamped gadgets move towards the respective edge
				//ideally this code would merge the scale to fit handling for anchors specified above, but the use cases don't apply
				//i.e. if only the first anchor is set, the second gadget will be backed off instead of scaled
				if (scaleToFit)
					_resultPos += _thicknessFirst;
				else if((m_contentFlags.AtIndex(_first) & eGUIAlignmentFlags.ScaleToFit) != 0)
				{
					_resultPos = Math.Min(_resultPos, _parentDimension - (_resultDimension - _thicknessLast));
					_resultPos = Math.Max(_resultPos, _thicknessFirst);
				}
				else if((m_contentFlags.AtIndex(_last) & eGUIAlignmentFlags.ScaleToFit) != 0)
				{
					_resultPos = Math.Max(_resultPos, _thicknessFirst);
					_resultPos = Math.Min(_resultPos, _parentDimension - (_resultDimension - _thicknessLast));
				}

				//get merged margin offset option
				_resultPos = OffsetPosition(_resultPos, _dimension.flags, _thicknessFirst, _thicknessLast, 1f);
			}
		}

		/// <summary>
		/// Offsets by the leading margin if it is positive, else pulls back by the trailing one,
		/// never both; values are floored so a margin of 2.7 moves 2 units.
		/// </summary>
		protected float OffsetPosition(float _resultPos, eGUIAlignmentFlags _flags, float _thicknessFirst, float _thicknessLast, float _direction)
		{
			if ((_flags & eGUIAlignmentFlags.OffsetByMargin) != 0)
			{
				//offset any computed position by the applicable margin value
				if (_thicknessFirst > 0)
					_resultPos += (float)Math.Floor(_thicknessFirst) * _direction;
				else if (_thicknessLast > 0f)
					_resultPos -= (float)Math.Floor(_thicknessLast) * _direction;
			}
		
			return _resultPos;
		}

		//Processing functions
		public void UpdateParentAbsoluteLayout(
			rect _parentAbsolute = null, 
			rect _containingAbsoluteClipRect = null, 
			float _containingScale = 1.0f, 
			float _containingOffsetX = 0.0f, 
			float _containingOffsetY = 0.0f)
		{
			//switch on the currently parent dependent variables first
			m_containingAbsClipRect	= _containingAbsoluteClipRect;
			m_containingAbsScale		= _containingScale;
			m_containingClipOffset.x = _containingOffsetX;
			m_containingClipOffset.y = _containingOffsetY;
			if (_parentAbsolute != null)
			{
				m_parentAbsPos.x = _parentAbsolute.x;
				m_parentAbsPos.y = _parentAbsolute.y;
			}
			else
			{
				m_parentAbsPos.x = 0f;
				m_parentAbsPos.y = 0f;
			}

			//update flag
			DirtyAbsoluteLayout = true;
		}

		public void CalculateAbsoluteLayout()
		{
			//read to avoid calling indexed getters
			var relAreaContent		= m_relativeAreaRect[1];
			var relAreaClip			= m_relativeAreaRect[2];

			//update absolutes - content rect
			m_absoluteContentRect.x		= (relAreaContent.x + m_containingClipOffset.x) * m_containingAbsScale + m_parentAbsPos.x;
			m_absoluteContentRect.y		= (relAreaContent.y + m_containingClipOffset.y) * m_containingAbsScale + m_parentAbsPos.y;
			m_absoluteContentRect.w		= relAreaContent.w * m_containingAbsScale;
			m_absoluteContentRect.h		= relAreaContent.h * m_containingAbsScale;

			//update absolutes - clip rect
			m_absoluteClipRect.x			= (relAreaClip.x + relAreaContent.x + m_containingClipOffset.x) * m_containingAbsScale + m_parentAbsPos.x;
			m_absoluteClipRect.y			= (relAreaClip.y + relAreaContent.y + m_containingClipOffset.y) * m_containingAbsScale + m_parentAbsPos.y;
			m_absoluteClipRect.w			= relAreaClip.w * m_containingAbsScale;
			m_absoluteClipRect.h			= relAreaClip.h * m_containingAbsScale;

			//update absolutes - mouse input rect - the content absolute area with clip applied - avoids gadgets receiving input over areas they've been clipped out of
			if (m_containingAbsClipRect != null)
			{
				// Each edge is clamped separately into the containing clip, so a fully clipped
				// gadget collapses to a zero-size rect on the clip boundary and gets no input.
				m_absoluteMouseInputRect.left		= MathHelper.Clamp(m_absoluteContentRect.left, m_containingAbsClipRect.left, m_containingAbsClipRect.right);
				m_absoluteMouseInputRect.top		= MathHelper.Clamp(m_absoluteContentRect.top, m_containingAbsClipRect.top, m_containingAbsClipRect.bottom);
				m_absoluteMouseInputRect.right	= MathHelper.Clamp(m_absoluteContentRect.right, m_containingAbsClipRect.left, m_containingAbsClipRect.right);
				m_absoluteMouseInputRect.bottom	= MathHelper.Clamp(m_absoluteContentRect.bottom, m_containingAbsClipRect.top, m_containingAbsClipRect.bottom);
			}
			else
			{
				m_absoluteMouseInputRect.left		= m_absoluteContentRect.left;
				m_absoluteMouseInputRect.top		= m_absoluteContentRect.top;
				m_absoluteMouseInputRect.right	= m_absoluteContentRect.right;
				m_absoluteMouseInputRect.bottom	= m_absoluteContentRect.bottom;
			}
			
			//clear flag
			DirtyAbsoluteLayout = false;
		}

		public void AdjustAreaDimensions(float dpiScale, float _adjust_width, float _adjust_height, bool _clamp = true)
		{
			if (_adjust_width != 0 || _adjust_height != 0)
			{
				// Which anchors exist decides how growth is split: none or both grow equally each
				// way, only the right or bottom anchor grows toward the left or top.
				bool keep_left_anchor =			Content[0] != null;
				bool keep_right_anchor =		Content[2] != null;
				bool keep_top_anchor	=		Content[1] != null;
				bool keep_bottom_anchor =		Content[3] != null;

				//this is the total dimensions clamp for a gadget whose content is only adjusted here (e.g. by scroll bars)
				//individual widths/heights are determined by differences between anchors in relative space during the layout process
				if (_clamp)
				{
					var rect = GetRelativeAreaRect(1);

					if (_adjust_width != 0)
					{
						var min = MinContentWidth != null ? CalculateValue(dpiScale, MinContentWidth, 0, m_parentRelDimension.x) : float.MinValue;
						var max	= MaxContentWidth != null ? CalculateValue(dpiScale, MaxContentWidth, 0, m_parentRelDimension.x) : float.MaxValue;
						// Clamps the new total size, then turns it back into a delta; e.g. width
						// 100 with max 110 and an adjustment of 30 becomes 10.
						_adjust_width = MathHelper.Clamp(rect.w + _adjust_width, min, max) - rect.w;
					}

					if (_adjust_height != 0)
					{
						var min = MinContentHeight != null ? CalculateValue(dpiScale, MinContentHeight, 0, m_parentRelDimension.y) : float.MinValue;
						var max = MaxContentHeight != null ? CalculateValue(dpiScale, MaxContentHeight, 0, m_parentRelDimension.y) : float.MaxValue;
						_adjust_height = MathHelper.Clamp(rect.h + _adjust_height, min, max) - rect.h;
					}
				}

				for (int i = 0; i < ms_layoutSize; ++i)
				{
					var rect = GetRelativeAreaRect(i);
					if (_adjust_width != 0)
					{
						//affects relative layout, needs updating
						LayoutUpdated = true;
						DirtyAbsoluteLayout = true;

						rect.w += _adjust_width;

						// The clip rect is relative to the content rect, so it only grows and is
						// never shifted.
						if (i != ms_layoutAbsIntersectIndex)//Don't move the clip area itself
						{
							if (keep_left_anchor == keep_right_anchor)
								rect.x -= _adjust_width * 0.5f;
							else if (keep_right_anchor)
								rect.x -= _adjust_width;
						}
					}

					if (_adjust_height != 0)
					{
						//affects relative layout, needs updating
						LayoutUpdated = true;
						DirtyAbsoluteLayout = true;

						rect.h += _adjust_height;

						if (i != ms_layoutAbsIntersectIndex)//Don't move the clip area itself
						{
							if (keep_top_anchor == keep_bottom_anchor)
								rect.y -= _adjust_height * 0.5f;
							else if (keep_bottom_anchor)
								rect.y -= _adjust_height;
						}
					}
				}
			}
		}

		//scroll bars to the left and above will grow the gadget in these (negative) directions
		public void AdjustClipArea(float _adjust_left, float _adjust_top, float _adjust_right, float _adjust_bottom)
		{
			if (_adjust_left != 0 || _adjust_top != 0 || _adjust_right != 0 || _adjust_bottom != 0)
			{
				//affects relative layout, needs updating
				LayoutUpdated = true;
				
				var rect = GetRelativeAreaRect(ms_layoutAbsIntersectIndex);
				rect.left += _adjust_left;
				rect.top += _adjust_top;
				rect.right += _adjust_right;
				rect.bottom += _adjust_bottom;

				//Ensures no sizing issues
				rect.right = Math.Max(rect.right, rect.left);
				rect.bottom = Math.Max(rect.bottom, rect.top);
			}
		}

		public void AdjustAreaPositions(float _adjust_x, float _adjust_y)
		{
			if (_adjust_x != 0 || _adjust_y != 0)
			{
				for (int i = 0; i < ms_layoutSize; ++i)
				{
					// The clip rect is relative to the content rect and moves with it, so it is
					// not shifted.
					if (i == ms_layoutAbsIntersectIndex)
						continue;

					var rect = GetRelativeAreaRect(i);

					if (_adjust_x != 0)
					{
						rect.x += _adjust_x;
						DirtyAbsoluteLayout = true;
					}

					if (_adjust_y != 0)
					{
						rect.y += _adjust_y;
						DirtyAbsoluteLayout = true;
					}
				}
			}
		}

		//for shrink-wrap and maximum size constraints/calculations
		public bool LayoutIsParentDependent(bool _checkwidth, bool _checkheight)
		{
			//assume at least one should be checked
			if (!(_checkwidth || _checkheight))
				return false;

			//check (optional) content anchors => (eGUIEdge.Left == 0, eGUIEdge.Top == 1, eGUIEdge.Right == 2 & eGUIEdge.Bottom == 3)
			for (int e = 0; e < (int)eGUIEdge.Total; ++e)
			{
				bool checkEdge = (_checkwidth && (e == 0 || e == 2)) || (_checkheight && (e == 1 || e == 3));
				if (!checkEdge)
					continue;

				var anchor			= Content[e];
				var anchorMin		= MinContent[e];
				var anchorMax		= MaxContent[e];

				// Right and bottom are measured from the far edge, so any value there depends on
				// the parent size, even a pixel one.
				if (e == 2 || e == 3)
				{
					//if content anchors right or bottom are set, layout requires a direct link to parent rel size
					if (anchor != null || anchorMin != null || anchorMax != null)
						return true;
				}
				else
				{
					//if left/top/anchors are percentages they will adjust as the parent does
					if (anchor != null && anchor.mode == eGUIMeasurementMode.Percentage && anchor.IsNonZero)
						return true;
					if (anchorMin != null && anchorMin.mode == eGUIMeasurementMode.Percentage && anchorMin.IsNonZero)
						return true;
					if (anchorMax != null && anchorMax.mode == eGUIMeasurementMode.Percentage && anchorMax.IsNonZero)
						return true;
				}

				var margin = Margin != null ? Margin[e] : null;
				var marginMin = MinMargin != null ? MinMargin[e] : null;
				var marginMax = MaxMargin != null ? MaxMargin[e] : null;

				if (margin != null && margin.mode == eGUIMeasurementMode.Percentage && margin.IsNonZero)
					return true;
				if (marginMin != null && marginMin.mode == eGUIMeasurementMode.Percentage && marginMin.IsNonZero)
					return true;
				if (marginMax != null && marginMax.mode == eGUIMeasurementMode.Percentage && marginMax.IsNonZero)
					return true;
			}

			//check content dimensions
			if (_checkwidth)
			{
				var dimensionPX = ContentWidth;
				var dimensionMinPX = MinContentWidth;
				var dimensionMaxPX = MaxContentWidth;

				// A null dimension means "fill the parent", so it counts as parent dependent.
				if (dimensionPX == null || dimensionPX.mode == eGUIMeasurementMode.Percentage && dimensionPX.IsNonZero)
					return true;
				if (dimensionMinPX != null && dimensionMinPX.mode == eGUIMeasurementMode.Percentage && dimensionMinPX.IsNonZero)
					return true;
				if (dimensionMaxPX != null && dimensionMaxPX.mode == eGUIMeasurementMode.Percentage && dimensionMaxPX.IsNonZero)
					return true;

				//this flag allows "the parent to be shrinkwrapped around the gadget", in this sense, it's width/height is meant to stay fixed
				if ((ContentWidthFlags & eGUIAlignmentFlags.ScaleToFit) != 0)
					return true;

				//if the gadget is not anchored along any edge in this dimension...
				if( Content[0] == null && Content[2] == null )
					return true;
			}
			if (_checkheight)
			{
				var dimensionPX = ContentHeight;
				var dimensionMinPX = MinContentHeight;
				var dimensionMaxPX = MaxContentHeight;

				if (dimensionPX == null || dimensionPX.mode == eGUIMeasurementMode.Percentage && dimensionPX.IsNonZero)
					return true;
				if (dimensionMinPX != null && dimensionMinPX.mode == eGUIMeasurementMode.Percentage && dimensionMinPX.IsNonZero)
					return true;
				if (dimensionMaxPX != null && dimensionMaxPX.mode == eGUIMeasurementMode.Percentage && dimensionMaxPX.IsNonZero)
					return true;

				//this flag allows "the parent to be shrinkwrapped around the gadget", in this sense, it's width/height is meant to stay fixed
				if ((ContentHeightFlags & eGUIAlignmentFlags.ScaleToFit) != 0)
					return true;

				//if the gadget is not anchored along any edge in this dimension...
				if (Content[1] == null && Content[3] == null)
					return true;
			}

			//no percentage dependencies found
			return false;
		}

		public void CalculateChildArea(GUIBase _gadget)
		{
			var found_child = false;
			if (_gadget.ChildGadgets.Count > 0 || _gadget.ChildWindows.Count > 0)
			{
				// Bounds start inverted so the first child with an area replaces them by min and
				// max.
				ms_boundscalc[0] = float.MaxValue;	//left
				ms_boundscalc[1] = float.MaxValue;	//top
				ms_boundscalc[2] = float.MinValue;	//right
				ms_boundscalc[3] = float.MinValue;	//bottom

				found_child  = CalculateBounds(_gadget.ChildGadgets, eGUIArea.Content, ms_boundscalc);
				found_child |= CalculateBounds(_gadget.ChildWindows, eGUIArea.Content, ms_boundscalc);

				if (found_child)
				{
					//read back values
					m_childAreaRect.top = ms_boundscalc[1];
					m_childAreaRect.left = ms_boundscalc[0];
					m_childAreaRect.bottom = ms_boundscalc[3];
					m_childAreaRect.right = ms_boundscalc[2];
				}
			}
			if(!found_child)
			{
				//null rect
				m_childAreaRect.top = m_childAreaRect.left = m_childAreaRect.bottom = m_childAreaRect.right = 0;
			}
		}

		//Conversion functions
		public float ConvertScreenSpaceValueToRelative(float _screen)
		{
			if (DirtyAbsoluteLayout)
				Owner?.OnRequireAbsoluteLayoutUpdate();
			// Screen values divided by the containing scale; e.g. 30 at scale 1.5 gives 20.
			return _screen / m_containingAbsScale;
		}	//	since the "parent" in this context is the _containingAbsScale
		public float ConvertRelativeValueToScreenSpace(float _rel) 
		{
			if (DirtyAbsoluteLayout)
				Owner?.OnRequireAbsoluteLayoutUpdate();
			return _rel * m_containingAbsScale;
		}
		public float ConvertRelativeValueToChildSpace(float _rel) 
		{ 
			return _rel / m_clipscale;
		}
		public float ConvertChildSpaceValueToRelative(float _child) 
		{ 
			return _child * m_clipscale;
		}
		public void ConvertRelativePositionToGadgetOrigin(float _relX, float _relY, out float _localX, out float _localY) 
		{ 
			//the gadget layout is relative to its parent; so the child coordinate is measured from the parent's layout perspective
			var rect = m_relativeAreaRect[1];
			// The content origin is floored to match the whole-unit margin offsets, so a gadget at
			// 10.6 treats 10 as local zero.
			_localX = _relX - (float)Math.Floor(rect.x);
			_localY = _relY - (float)Math.Floor(rect.y);
		}
		public void ConvertRelativePositionToChildSpace(float _relX, float _relY, out float _childRelX, out float _childRelY) 
		{
			//get ChildAreaOffset within child space
			var content_rect	= m_relativeAreaRect[1];
			var clip_rect		= m_relativeAreaRect[2];

			// Subtracts the content and clip origins, undoes the clip scale, then adds the scroll
			// offset; e.g. 50 with content 10, clip 0, scale 2, offset 5 gives 25.
			_childRelX = (_relX - content_rect.x - clip_rect.x) / m_clipscale + ClipOffsetX;
			_childRelY = (_relY - content_rect.y - clip_rect.y) / m_clipscale + ClipOffsetY;
		}
		public void ConvertScreenPositionToRelative(float _absX, float _absY, out float _relX, out float _relY) 
		{ 
			if (DirtyAbsoluteLayout)
				Owner?.OnRequireAbsoluteLayoutUpdate();
			// Inverse of the absolute content transform: remove the parent origin, undo the scale,
			// then remove the containing offset.
			_relX = ((_absX - m_parentAbsPos.x) / m_containingAbsScale) - m_containingClipOffset.x;
			_relY = ((_absY - m_parentAbsPos.y) / m_containingAbsScale) - m_containingClipOffset.y;
		}

		//conversion util functions
		public static void ConvertPercentagesToPixels(GUIMeasurement[] _inputs, point _parent)
		{
			//we can only convert if we're given a parent size; usually we can do this for border sizes
			//but dimension calculations and min or max sizes need to be recalculated at runtime
			for (int i = 0; i < (int)eGUIEdge.Total; ++i)
			{
				//check its initialized and not pixels already
				if (_inputs[i] != null && _inputs[i].mode == eGUIMeasurementMode.Percentage)
				{
					switch (i)
					{
						//parent width
						case 0:
						case 2:
							_inputs[i] = GUIMeasurement.NativePixels(ConvertPercentageToPixel(_inputs[i].value, _parent.x));
							break;
						//parent height
						case 1:
						case 3:
							_inputs[i] = GUIMeasurement.NativePixels(ConvertPercentageToPixel(_inputs[i].value, _parent.y));
							break;

					}
				}
			}
		}
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static float ConvertPercentageToPixel(float _input, float _parentDim) { return 0.01f * _input * _parentDim; }
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static float ConvertPixelToPercentage(float _input, float _parentDim) { return _parentDim != 0f ? (_input / _parentDim) * 100f : 0f; }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static float CalculateFirstEdgeValue(float dpiScale, GUIMeasurement _input, float _parentDimension) { return CalculateValue(dpiScale, _input, 0.0f, _parentDimension); }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static float CalculateLastEdgeValue(float dpiScale, GUIMeasurement _input, float _parentDimension) { return CalculateValue(dpiScale, _input, _parentDimension, _parentDimension, -1); }

		//conversion utility functions
		public static float CalculateValue(float dpiScale, GUIMeasurement _input, float _parentValue = 0.0f, float _parentDimension = 0.0f, float _direction = 1)
		{
			//if the width/height is null, match the parent
			//if the anchor is null, set the gadget size to parent dimensions (by using PX instead of percentage, it will remain 0% size)
			if (_input == null)
				return _parentValue;

			//convert percentage(s) and offset by parent origin screen position. convert to pixels if requested
			if (_input.mode == eGUIMeasurementMode.Percentage)
			{
				// A negative parent dimension marks a gadget with no parent (CalculateLayout
				// stores -1 then), so a percentage has nothing to resolve against and is rejected
				// here.
				if (_parentDimension < 0f)
					throw new GUILayoutException("The scale to fit option has been selected on a gadget with no parent, try removing the scale to fit option");
				// Percentages are of the parent dimension, offset from the parent value and signed
				// by direction; e.g. 25% of a 400 wide parent with value 400 and direction -1
				// gives 400 - 100 = 300, measured in from the far edge.
				return _parentValue + (0.01f * _input.value) * _parentDimension * _direction;
			}
			else if (_input.mode == eGUIMeasurementMode.Pixel)
				return _parentValue + _input.value * _direction;
			else if (_input.mode == eGUIMeasurementMode.DpiPixel)
				return _parentValue + _input.value * _direction * dpiScale;
			else
				throw new System.Exception("Cannot calculate pixels value -- unrecognised enum");
		}

		/// <summary>
		/// CalculateValue at the current desktop's DPI, for callers with no gadget at hand.
		/// </summary>
		public static float CalculateValue(GUIMeasurement _input, float _parentValue = 0.0f, float _parentDimension = 0.0f, float _direction = 1)
		{
			return CalculateValue(SolbeTec.Graphics.DesktopManager.Current?.DpiXFactor ?? 1f, _input, _parentValue, _parentDimension, _direction);
		}

		public static void CalculateClampedValue(
			float dpiScale, 
			GUIMeasurement _input, //input
			GUIMeasurement _inputMin, //clamp in min
			GUIMeasurement _inputMax, //clamp in max
			float _parentValue, //parent area start
			float _parentDimension, //parent area range
			float _direction, //if we need to subtract from parent value instead of adding to it
			out float _result,
			out float _resultMin,
			out float _resultMax)
		{
			//min
			_resultMin = _inputMin != null ? CalculateValue(dpiScale, _inputMin, _parentValue, _parentDimension, _direction) : float.MinValue;
			//max
			_resultMax = _inputMax != null ? CalculateValue(dpiScale, _inputMax, _parentValue, _parentDimension, _direction) : float.MaxValue;
			//result
			_result = MathHelper.Clamp(CalculateValue(dpiScale, _input, _parentValue, _parentDimension, _direction), _resultMin, _resultMax);
		}

		/// @desc
		///		CalculateBounds() calculates the maximum area in terms of width and height
		///		_values[0]	left	a point along horizontal axis
		///		_values[1]	top		a point along vertical axis
		///		_values[2]	right	= left + width
		///		_values[3]	bottom	= top + height
		public static bool CalculateBounds(System.Collections.Generic.IEnumerable<GUIBase> _gadgets, eGUIArea _area, float[] _values, float _offsetX = 0f, float _offsetY = 0f)
		{
			bool found_child = false;
			foreach (var childgadget in _gadgets)
			{
				// Disabled and destroyed gadgets are skipped together with their whole subtree.
				if(childgadget.Disabled || childgadget.Destroyed)
					continue;

				var rect = childgadget.Layout.GetRelativeAreaRect((int)_area);
				// Zero-size rects do not extend the bounds, but their children are still visited.
				if (rect.w > 0 && rect.h > 0)
				{
					_values[1] = Math.Min(rect.top + _offsetY, _values[1]);
					_values[0] = Math.Min(rect.left + _offsetX, _values[0]);
					_values[3] = Math.Max(rect.bottom + _offsetY, _values[3]);
					_values[2] = Math.Max(rect.right + _offsetX, _values[2]);
					found_child = true;
				}

				//process children recursively
				if (childgadget.Gadgets.Count > 0)
				{
					var rect_content = childgadget.RelativeContentRect;
					// Grandchildren are relative to their parent's content area, so that origin is
					// added to the offset while recursing.
					found_child |= CalculateBounds(childgadget.Gadgets, _area, _values, _offsetX + rect_content.left, _offsetY + rect_content.top);
				}
			}

			//return null rect if this child had no children
			return found_child;
		}
		public static bool CalculateBoundsFast(System.Collections.Generic.IReadOnlyList<GUIBase> _gadgets, eGUIArea _area, ref float left, ref float top, ref float right, ref float bottom, float _offsetX = 0f, float _offsetY = 0f)
		{
			bool found_child = false;
			for (int j=0; j<_gadgets.Count; ++j)
			{
				var childgadget = _gadgets[j];
				if (childgadget.Disabled || childgadget.Destroyed)
					continue;

				var rect = childgadget.Layout.GetRelativeAreaRect((int)_area);
				if (rect.w > 0 && rect.h > 0)
				{
					top =		      Math.Min(rect.top + _offsetY,    top);
					left =			  Math.Min(rect.left + _offsetX,   left);
					bottom =	      Math.Max(rect.bottom + _offsetY, bottom);
					right =		      Math.Max(rect.right + _offsetX,  right);
					found_child =	  true;
				}

				//process children recursively
				if (childgadget.Gadgets.Count > 0)
				{
					var rect_content = childgadget.RelativeContentRect;
					found_child |= CalculateBoundsFast(childgadget.Gadgets, _area, ref left, ref top, ref right, ref bottom, _offsetX + rect_content.left, _offsetY + rect_content.top);
				}
			}

			//return null rect if this child had no children
			return found_child;
		}
		
		/// <summary>
		/// Same as CalculateBoundsFast but the given gadget's own rect is included as well as its
		/// descendants.
		/// </summary>
		public static bool CalculateBoundsForFast(GUIBase gadget, eGUIArea _area, ref float left, ref float top, ref float right, ref float bottom, float _offsetX = 0f, float _offsetY = 0f)
		{
			if (gadget.Disabled || gadget.Destroyed)
				return false;

			bool found_child = false;
			var rect = gadget.Layout.GetRelativeAreaRect((int)_area);
			if (rect.w > 0 && rect.h > 0)
			{
				top				= Math.Min(rect.top		+ _offsetY, top);
				left			= Math.Min(rect.left	+ _offsetX, left);
				bottom			= Math.Max(rect.bottom	+ _offsetY, bottom);
				right			= Math.Max(rect.right	+ _offsetX, right);
				found_child		= true;
			}

			//process children recursively
			if (gadget.Gadgets.Count > 0)
			{
				var rect_content = gadget.RelativeContentRect;
				found_child |= CalculateBoundsFast(gadget.Gadgets, _area, ref left, ref top, ref right, ref bottom, _offsetX + rect_content.left, _offsetY + rect_content.top);
			}

			//return null rect if this child had no children
			return found_child;
		}
	}
}
