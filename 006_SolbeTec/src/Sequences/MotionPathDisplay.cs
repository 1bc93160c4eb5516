/*
 * Draws a two-channel animation curve as an editable 2D path and handles hovering, selecting,
 * dragging, inserting and deleting its keys and Bezier tangent handles. Channel 0's values are the
 * horizontal positions and channel 1's values the vertical positions at shared times.
 * ComputeRenderPath merges the two channels' keys by time into m_pathPoints and samples the curve
 * into m_xvals/m_yvals. It runs lazily from ClientRender whenever m_bComputeRenderPath is set,
 * either by a curve change or by the curve adapter's recompute event. MouseDownEvent acts on the
 * hovered point, handle and insertion position that MouseOver last computed, so MouseOver must run
 * for the current mouse position first. Drags started there are applied by MouseMoveEvent inside
 * one lazily started undo action, which MouseUpEvent, LoseInputFocus or Cleanup closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Graphics;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;
using SolbeTec.Core.Utils;
using AnimChannel = SolbeTec.Resources.GMAnimCurveChannel;
using point = SolbeTec.Core.Utils.point;

namespace SolbeTec.Sequences
{
	/// <summary>
	/// Channel 0 of the curve supplies x and channel 1 supplies y; with fewer than two channels
	/// (see ValidAnimCurve) the input handlers return early and nothing is drawn.
	/// </summary>
	public class MotionPathDisplay
	{
		/// <summary>
		/// One vertex of the path at a single time: the x and y channel keys at that time, or a
		/// computed split point for the channel that has no key there.
		/// </summary>
		private class MPathPoint
		{
			public CurvePoint cptX;
			public CurvePoint cptY;
			/// <summary>
			/// Index of the real key in channel 0, or -1 when cptX is a split point computed from
			/// the curve rather than a stored key; YPtIndex works the same for channel 1.
			/// </summary>
			public int XPtIndex;
			public int YPtIndex;

			/// <summary>
			/// A key's y is its value, so the path position is (x-channel value, y-channel value);
			/// the key's x is its time.
			/// </summary>
			public float XPos => cptX.y;
			public float YPos => cptY.y;

			public MPathPoint (CurvePoint _ptx, CurvePoint _pty, int _ix, int _iy)
			{
				cptX = _ptx;
				cptY = _pty;
				XPtIndex = _ix;
				YPtIndex = _iy;
			}
		}

		[CSS ("point_select_colour")]
		public Colour PointSelectColour { get; set; } = new Colour (0xffc8bc35U);

		/// <summary>
		/// The path line shares the selected-point colour, so restyling point_select_colour also
		/// recolours the line.
		/// </summary>
		Colour LineColour { get { return PointSelectColour; } }

		[CSS ("point_over_colour")]
		public Colour PointColour { get; set; } = new Colour (0xffbdbdbdU);

		[CSS ("point_fill_colour")]
		public Colour PointFillColour { get; set; } = new Colour (0xff282828U);

		[CSS ("point_size")]
		public GUIMeasurement PointSize { get; set; } = new GUIMeasurement (6, eGUIMeasurementMode.PIXEL);

		[CSS ("insert_point_size")]
		public GUIMeasurement InsertPointSize { get; set; } = new GUIMeasurement (4, eGUIMeasurementMode.PIXEL);

		[CSS ("handle_size")]
		public GUIMeasurement HandleSize { get; set; } = new GUIMeasurement (6, eGUIMeasurementMode.PIXEL);

		/// <summary>
		/// Read once in Initialise, after the style has been applied.
		/// </summary>
		[CSS ("line_texture")]
		public string LineTextureName { get; set; } = "DashedLineSegment.png";

		[CSS ("dash_length")]
		public int DashLength { get; set; } = 6;

		[CSS ("dash_thickness")]
		public float DashThickness { get; set; } = 7.0f;

		/// <summary>
		/// Path point index under the mouse, or -1; setting a new value asks for a redraw.
		/// </summary>
		int MouseOverPtIndex
		{
			get { return m_mouseOverPtIndex; }
			set
			{
				if (value != m_mouseOverPtIndex)
				{
					m_mouseOverPtIndex = value;
					RequireRender = true;
				}
			}
		}
		int m_mouseOverPtIndex = -1;
		/// <summary>
		/// Path point the mouse grabbed; its stored position and m_dragStartOffset give the shift
		/// for every selected point during a drag.
		/// </summary>
		int m_dragPtIndex = -1;
		point m_mousePos = new point ();
		int HandlePtIndex
		{
			get { return m_handlePtIndex; }
			set
			{
				if (value != m_handlePtIndex)
				{
					m_handlePtIndex = value;
					RequireRender = true;
				}
			}
		}
		int m_handlePtIndex = -1;

		/// <summary>
		/// Indices into m_pathPoints, not into either channel's key list.
		/// </summary>
		HashSet<int> m_selectedPts = new HashSet<int> ();
		/// <summary>
		/// Anchor for which tangent handles are shown and drawn; it is left unchanged when the
		/// selection is cleared, so the Any() checks are what hide handles.
		/// </summary>
		int m_lastSelectedPt = -1;

		/// <summary>
		/// Static, so the choice between the textured thick line and a plain line strip applies to
		/// every instance.
		/// </summary>
		private static bool m_bThickLine = true;

		PanArea m_panArea;
		GMAnimCurve m_animCurve;

		/// <summary>
		/// Set when the curve changes or its points are recomputed; cleared by ComputeRenderPath
		/// once m_pathPoints and the samples are rebuilt.
		/// </summary>
		bool m_bComputeRenderPath = true;

		/// <summary>
		/// Dash start/end pairs for non-Bezier curves; null for Bezier curves, which ClientRender
		/// uses to pick the solid line.
		/// </summary>
		List<Vector2> m_dashedPoints;

		/// <summary>
		/// Position on the sampled path where a click would insert a key, or null when no insertion
		/// is offered.
		/// </summary>
		point InsertPos
		{
			get { return m_insertPos; }
			set
			{
				if (value != m_insertPos)
				{
					m_insertPos = value;
					RequireRender = true;
				}
			}
		}

		const string StopPairingTangentHotkey = "Stop Pairing Tangent";

		public GMAnimCurve AnimCurve
		{
			get { return m_animCurve; }
			set
			{
				SetAnimCurve (value);
			}
		}

		/// <summary>
		/// Resets selection, drag and insertion state, then moves the OnCurvePointsComputed
		/// subscription from the old curve to the new one so only the current curve can trigger a
		/// rebuild. Setting the same curve again does nothing.
		/// </summary>
		private void SetAnimCurve (GMAnimCurve _animCurve)
		{
			if (_animCurve != m_animCurve)
			{
				m_selectedPts.Clear ();
				m_bPointDrag = m_bTangentDrag = false;
				m_lastSelectedPt = -1;
				InsertPos = null;

				if (m_animCurve != null)
					m_animCurve.adapter<GMAnimCurveAdapter> ().OnCurvePointsComputed.Remove (CurvePointsRecomputedEvent);

				m_animCurve = _animCurve;

				if (m_animCurve != null)
				{
					m_animCurve.adapter<GMAnimCurveAdapter> ().OnCurvePointsComputed.DoEveryTime (CurvePointsRecomputedEvent);
					m_bComputeRenderPath = true;
				}
			}
		}

		TextureRef m_texLine;
		static bool bShowAllTangents = false;
		/// <summary>
		/// Hit radius in screen pixels; MouseOver divides it by the pan scale to get a radius in
		/// path units.
		/// </summary>
		static float kTestRadius = 10;
		static float s_minInsertDist = 10; // min distance to make new point in screen pixels
		/// <summary>
		/// Tolerance on the absolute cosine between the perpendicular of the in tangent and the out
		/// tangent; below it the two tangents count as collinear.
		/// </summary>
		static float pairTolerance = 0.002f;
		/// <summary>
		/// Samples per path segment for non-linear curves; linear curves use one, so only the key
		/// positions are stored.
		/// </summary>
		static int ms_iterations = 30;

		bool m_bPointDrag;
		point m_dragStartOffset;

		bool m_bTangentDrag;
		bool m_bPairTangent;
		/// <summary>
		/// 0 for the tv0 (incoming) handle, 1 for the tv1 (outgoing) handle of HandlePtIndex.
		/// </summary>
		int m_handleTangentIndex;
		/// <summary>
		/// Tangent on the other side of the grabbed handle, captured at mouse down; its length is
		/// kept when pairing mirrors the dragged direction.
		/// </summary>
		point m_opposingTangent;

		/// <summary>
		/// Sampled path coordinates, (pathPointCount - 1) * samplesPerSegment + 1 entries each,
		/// built together with m_yvals by ComputeRenderPath.
		/// </summary>
		List<float> m_xvals;
		List<float> m_yvals;

		point m_insertPos = null;
		/// <summary>
		/// Path segment (index of its first path point) that the insertion position lies on, or -1.
		/// </summary>
		int m_insertPointIndex;
		/// <summary>
		/// Key time at InsertPos, interpolated from the segment's end times; InsertGraphPoint adds
		/// keys at this time.
		/// </summary>
		float m_insertTime;

		IconTTF m_insertIcon;

		/// <summary>
		/// Open undo action of the current point or tangent drag, or Guid.Empty when none is open.
		/// </summary>
		Guid m_undoActionId;

		/// <summary>
		/// Built by ComputeRenderPath; hover, selection and drag code index into it, so it must
		/// exist before those run.
		/// </summary>
		List<MPathPoint> m_pathPoints;

		/// <summary>
		/// Forwards to the host pan area's redraw flag.
		/// </summary>
		public bool RequireRender { get { return m_panArea.RequireRender; } set { m_panArea.RequireRender = true; } }

		/// <summary>
		/// Two channels are needed because channels 0 and 1 are read unconditionally as x and y.
		/// </summary>
		bool ValidAnimCurve => m_animCurve != null && m_animCurve.channels.Count >= 2;

		/// <summary>
		/// The curve is assigned before Initialise; Initialise applies the style before it loads
		/// the line texture named by LineTextureName.
		/// </summary>
		public MotionPathDisplay (PanArea m_hostPanel, GMAnimCurve _animCurve)
		{
			m_panArea = m_hostPanel;
			AnimCurve = _animCurve;

			Initialise ();
		}

		public void Initialise ()
		{
			StyleManager.Set (this, "motionpath_style");

			m_insertIcon = new IconTTF ("anim_curve_icon_font", "icon_ac_add_point");
			m_insertIcon.FontSize = 13;

			m_texLine = TextureManager.Load (GUIStyle.ResolveGUIPath (LineTextureName));
		}

		/// <summary>
		/// Clearing AnimCurve removes the recompute subscription; an undo action still open from a
		/// drag is closed so it does not stay pending.
		/// </summary>
		public void Cleanup ()
		{
			AnimCurve = null;

			if (m_undoActionId != Guid.Empty)
			{
				UndoManager.EndUndoableAction (m_undoActionId);
				m_undoActionId = Guid.Empty;
			}
		}

		/// <summary>
		/// Raised by the curve adapter after its curve points change; only marks the path stale,
		/// and the rebuild happens on the next ClientRender.
		/// </summary>
		private void CurvePointsRecomputedEvent ()
		{
			m_bComputeRenderPath = true;
			RequireRender = true;
		}


		/// <summary>
		/// Offers a delete entry only while a point is hovered and something is selected; the entry
		/// text switches to the plural form for more than one selected point.
		/// </summary>
		public void ShowContextMenu (GUIBase _focusParent)
		{
			if (MouseOverPtIndex == -1 || !m_selectedPts.Any ())
				return;

			ContextMenu menu = new ContextMenu ();

			string txt = m_selectedPts.Count > 1 ? "AnimCurve_DeletePoints" : "AnimCurve_DeletePoint";
			var deleteEntry = menu.AddLocalisedEntry (txt, () =>
			{
				DeleteSelectedPoints ();
			});

			int pointCount = m_pathPoints.Count;
			// The delete entry is greyed out when every selected point is the first or last path
			// point; a mix of end and inner points leaves it enabled.
			if (m_selectedPts.All (_pt => _pt == 0 || _pt == pointCount - 1))
			{
				deleteEntry.Deactivated = true;
			}

			// The menu destroys itself once it deactivates, so each call builds a fresh menu.
			menu.OnActiveStateChange.DoEveryTime ((bool _active) =>
			{
				if (!_active)
				{
					menu.Destroy ();
				}
			});

			menu.ActivateMenuAtMousePos (_focusParent, false);
		}

		/// <summary>
		/// Only the Delete key is handled; the return value tells the caller whether the key was
		/// consumed.
		/// </summary>
		public bool KeyDownEvent (Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			if (!ValidAnimCurve)
				return false;

			if (_key == Key.delete)
				return DeleteSelectedPoints ();

			return false;
		}

		/// <summary>
		/// Translates selected path points into key indices per channel, skipping the side that is
		/// only a split point, then deletes both lists in one undo step. Returns false when nothing
		/// is selected.
		/// </summary>
		public bool DeleteSelectedPoints ()
		{
			if (m_selectedPts.Any ())
			{
				//collect all the selected point indices
				List<int> xIndices = new List<int> ();
				List<int> yIndices = new List<int> ();

				foreach (int p in m_selectedPts)
				{
					// Guards against stale indices left from before the last path rebuild.
					if (p >= 0 && p < m_pathPoints.Count)
					{
						MPathPoint mpt = m_pathPoints [p];
						if (mpt.XPtIndex != -1)
							xIndices.Add (mpt.XPtIndex);
						if (mpt.YPtIndex != -1)
							yIndices.Add (mpt.YPtIndex);
					}
				}

				// Both channels are deleted in the same action so one undo restores x and y
				// together.
				UndoManager.DoUndoableAction ("Delete Points", m_animCurve.channels, () =>
				{
					m_animCurve.channels [0].adapter<GMAnimCurveChannelAdapter> ().DeleteCurvePoints (xIndices);
					m_animCurve.channels [1].adapter<GMAnimCurveChannelAdapter> ().DeleteCurvePoints (yIndices);
				}
				,
				null);

				m_selectedPts.Clear ();

				RequireRender = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Selects every path point by index; the tangent anchor m_lastSelectedPt is left as it
		/// was.
		/// </summary>
		public bool SelectAllPoints ()
		{
			if (!ValidAnimCurve)
				return false;

			m_selectedPts.Clear ();

			int pointCount = m_pathPoints.Count;
			for (int i = 0; i < pointCount; i++)
			{
				m_selectedPts.Add (i);
			}

			RequireRender = true;

			return true;
		}



		/// <summary>
		/// Double-clicking a hovered point of a Bezier curve realigns its two tangents; other curve
		/// types ignore the event.
		/// </summary>
		public bool MouseDoubleClickEvent ()
		{
			if (!ValidAnimCurve) return false;

			if (MouseOverPtIndex >= 0 && m_animCurve.function == eAnimCurveType.BezierSpline)
			{
				RePairTangents (MouseOverPtIndex);
				return true;
			}
			return false;
		}


		/// <summary>
		/// Returns true when the event was handled: hovering a point with the left or right button,
		/// grabbing a handle, or inserting a point. A left click on empty space clears the
		/// selection but returns false.
		/// </summary>
		public bool MouseDownEvent (float _x, float _y, eMouseButtons _buttons)
		{
			if (!ValidAnimCurve) return false;

			bool bCapture = false;

			bool bSelectMultiple = Hotkey.IsPressed ("Select Multiple");

			bool bLMB = _buttons.HasFlag (eMouseButtons.Left);
			bool bRMB = _buttons.HasFlag (eMouseButtons.Right);
			if (MouseOverPtIndex >= 0 && (bLMB || bRMB))
			{
				// Clicking an unselected point selects it, and holding Select Multiple adds it to
				// the selection instead of replacing it.
				if (!m_selectedPts.Contains (MouseOverPtIndex))
				{
					bool bClearSelection = !bSelectMultiple;
					SelectPoint (MouseOverPtIndex, bClearSelection);
				}
				else if (bSelectMultiple)
				{
					// Clicking an already selected point while holding Select Multiple toggles it
					// off; without the modifier the selection stays so a group can be dragged.
					m_selectedPts.Remove (MouseOverPtIndex);
				}

				// Only the left button drags, and only if the point is still selected after the
				// toggle above.
				if (bLMB && m_selectedPts.Contains (MouseOverPtIndex))
					BeginPointDrag (_x, _y, MouseOverPtIndex);

				RequireRender = true;
				return true;
			}
			else if (bLMB)
			{
				// A hovered handle starts a tangent drag; whether the tangents are paired is fixed
				// now, so mirroring keeps the state they had at mouse down.
				if (HandlePtIndex >= 0)
				{
					m_bTangentDrag = true;
					m_bPairTangent = TangentsPaired (HandlePtIndex);
					MPathPoint mpt = m_pathPoints [HandlePtIndex];
					CurvePoint xpt = mpt.cptX;
					CurvePoint ypt = mpt.cptY;
					// Grabbing the tv0 handle makes tv1 the opposing tangent, and the other way
					// round.
					if (m_handleTangentIndex == 0)
						m_opposingTangent = new point (xpt.tv1, ypt.tv1);
					else
						m_opposingTangent = new point (xpt.tv0, ypt.tv0);

					bCapture = true;
				}
				else if (InsertPos != null)
				{
					// The new key is selected and dragged right away, so one press both inserts it
					// and lets it be positioned.
					int newpoint = InsertGraphPoint ();
					if (newpoint >= 0)
					{
						MouseOverPtIndex = newpoint;
						SelectPoint (newpoint, true);
						BeginPointDrag (_x, _y, newpoint);
					}
					InsertPos = null;
					bCapture = true;
				}
				else
				{
					// Left click on empty space with no handle or insertion target.
					m_selectedPts.Clear ();
					RequireRender = true;
				}
			}

			return bCapture;
		}

		/// <summary>
		/// Stores the offset from the mouse to the point's position, so the point keeps its grab
		/// offset instead of jumping to the cursor. For example, a point at (100,50) grabbed at
		/// (98,52) gives offset (2,-2).
		/// </summary>
		private void BeginPointDrag (float mx, float my, int _ptIndex)
		{
			MPathPoint mpt = m_pathPoints [_ptIndex];
			float xpos = mpt.cptX.y;
			float ypos = mpt.cptY.y;

			// offset from mouse
			m_dragStartOffset = new point (xpos - mx, ypos - my);
			m_dragPtIndex = _ptIndex;
			m_bPointDrag = true;
		}

		/// <summary>
		/// End points never count as paired. The test rotates the in tangent by 90 degrees and
		/// checks it is almost perpendicular to the out tangent. For example, tv0 = (1,0) and tv1 =
		/// (-1,0) give va = (0,1) and vb = (-1,0), dot 0, so they are paired.
		/// </summary>
		private bool TangentsPaired (int _ptIndex)
		{
			if (_ptIndex <= 0 || _ptIndex >= m_pathPoints.Count - 1)
				return false;

			MPathPoint mpt = m_pathPoints [_ptIndex];
			CurvePoint xpt = mpt.cptX;
			CurvePoint ypt = mpt.cptY;

			Vector2 va = new Vector2 (-ypt.tv0, xpt.tv0);
			Vector2 vb = new Vector2 (xpt.tv1, ypt.tv1);
			va.Normalize ();
			vb.Normalize ();
			if (Math.Abs (Vector2.Dot (va, vb)) < pairTolerance)
				return true;

			return false;
		}

		/// <summary>
		/// If the path point is only a split point in one channel, inserts a real key there at the
		/// time taken from cptY.x and returns that channel's new index through xi or yi. The path
		/// point's own indices are not updated here; ShiftPathIndices does that.
		/// </summary>
		private bool InsertChannelMatchedPoint (MPathPoint mpt, out int xi, out int yi)
		{
			xi = mpt.XPtIndex;
			yi = mpt.YPtIndex;
			bool inserted = false;
			if (xi < 0)
			{
				float xpos = mpt.cptY.x;
				var xa = m_animCurve.channels [0].adapter<GMAnimCurveChannelAdapter> ();
				xi = xa.InsertCurvePoint (xpos, false);
				inserted = true;
			}
			else if (yi < 0)
			{
				float xpos = mpt.cptY.x;
				var ya = m_animCurve.channels [1].adapter<GMAnimCurveChannelAdapter> ();
				yi = ya.InsertCurvePoint (xpos, false);
				inserted = true;
			}
			return inserted;
		}

		/// <summary>
		/// After a key is inserted into one channel, moves later path points' indices in that
		/// channel up by one and records the new key's indices on the path point.
		/// </summary>
		private void ShiftPathIndices (MPathPoint _mpt, int _xi, int _yi)
		{
			bool bX = _mpt.XPtIndex < 0;
			// Example: channel 0 keys referenced as 1 and 2 when a key is inserted at index 1
			// become 2 and 3; the split point itself holds -1 there, so it is not shifted before
			// taking the new index.
			foreach (MPathPoint p in m_pathPoints)
			{
				if (bX && p.XPtIndex >= _xi)
					p.XPtIndex++;
				else if (!bX && p.YPtIndex >= _yi)
					p.YPtIndex++;
			}
			_mpt.XPtIndex = _xi;
			_mpt.YPtIndex = _yi;
		}

		/// <summary>
		/// Makes the two tangents of an inner point collinear and opposite while keeping each one's
		/// length; end points are left alone.
		/// </summary>
		private void RePairTangents (int _ptIndex)
		{
			if (_ptIndex <= 0 || _ptIndex >= m_pathPoints.Count - 1)
				return;

			MPathPoint mpt = m_pathPoints [_ptIndex];
			var xchan = m_animCurve.channels [0];
			var ychan = m_animCurve.channels [1];
			var xa = xchan.adapter<GMAnimCurveChannelAdapter> ();
			var ya = ychan.adapter<GMAnimCurveChannelAdapter> ();
			CurvePoint xpt = mpt.cptX;
			CurvePoint ypt = mpt.cptY;
			int xi;
			int yi;
			// A split point first gets a real key in the channel that lacks one, so both xi and yi
			// name stored keys to overwrite.
			bool inserted = InsertChannelMatchedPoint (mpt, out xi, out yi);

			Vector2 tanL = new Vector2 (xpt.tv0, ypt.tv0);
			Vector2 tanR = new Vector2 (xpt.tv1, ypt.tv1);
			// The shared direction runs from the in tangent's tip to the out tangent's tip. For
			// example, tanL = (0,1) and tanR = (1,0) give a direction of (0.707,-0.707), so tanL
			// becomes (-0.707,0.707) and tanR becomes (0.707,-0.707).
			Vector2 tang = tanR - tanL;
			tang.Normalize ();

			float sl = tanL.Length;
			float sr = tanR.Length;
			tanL = tang * -sl;
			tanR = tang * sr;

			// Fresh CurvePoint instances are built from the originals, and these are what the undo
			// action stores and edits.
			xpt = new CurvePoint (xpt);
			ypt = new CurvePoint (ypt);

			ResourceList<AnimChannel> m_ManagedChannelsForApply = m_animCurve.channels;
			UndoManager.DoUndoableAction ("Re-Pair Tangents", m_ManagedChannelsForApply, () =>
			{

				xchan.points [xi] = xpt;
				ychan.points [yi] = ypt;
				xpt.tv0 = tanL.X;
				ypt.tv0 = tanL.Y;
				xpt.tv1 = tanR.X;
				ypt.tv1 = tanR.Y;

				// Runs the points property setter again after the element edits; the drag code
				// does the same after changing keys.
				xchan.points = xchan.points;
				ychan.points = ychan.points;
			}
			, null);
		}

		/// <summary>
		/// Decides whether a handle is eligible for hit testing: both handles of the last selected
		/// point, the outgoing handle of the point before it and the incoming handle of the point
		/// after it.
		/// </summary>
		private bool ShowTangent (int _ptIndex, int _handleIndex)
		{
			if (bShowAllTangents)
				return true;

			if (m_lastSelectedPt < 0 || !m_selectedPts.Any ())
				return false;

			if (_ptIndex == m_lastSelectedPt)
				return true;

			// either end of a selected segment (except at end points)
			if (_ptIndex == m_lastSelectedPt - 1 && _handleIndex == 1) // inbound tangent
				return true;
			if (_ptIndex == m_lastSelectedPt + 1 && _handleIndex == 0) // outbound tangent
				return true;

			return false;
		}

		/// <summary>
		/// Also makes the point the tangent anchor, so the handles shown follow the most recently
		/// selected point.
		/// </summary>
		private void SelectPoint (int _ptIndex, bool _bClearSelection = true)
		{
			if (_bClearSelection)
				m_selectedPts.Clear ();

			m_selectedPts.Add (_ptIndex);
			m_lastSelectedPt = _ptIndex;
			RequireRender = true;
		}

		/// <summary>
		/// Ends any point or tangent drag; the open undo action is closed here, so the whole drag
		/// becomes one undo step.
		/// </summary>
		public void MouseUpEvent (float _x, float _y, eMouseButtons _buttons)
		{
			m_bPointDrag = m_bTangentDrag = false;

			if (m_undoActionId != Guid.Empty)
			{
				UndoManager.EndUndoableAction (m_undoActionId);
				m_undoActionId = Guid.Empty;
			}
		}

		/// <summary>
		/// Drops every drag, hover and insertion state so nothing stays highlighted or half-dragged
		/// once another control takes input.
		/// </summary>
		public void LoseInputFocus ()
		{
			m_bPointDrag = m_bTangentDrag = false;

			if (m_undoActionId != Guid.Empty)
			{
				UndoManager.EndUndoableAction (m_undoActionId);
				m_undoActionId = Guid.Empty;
			}

			MouseOverPtIndex = -1;
			HandlePtIndex = -1;
			InsertPos = null;

			m_insertPointIndex = -1;

			RequireRender = true;
		}

		/// <summary>
		/// Updates hover state and returns true when something here is under the mouse. During a
		/// drag it returns true without re-testing, so the dragged item keeps the hover.
		/// </summary>
		public bool MouseOver (float mx, float my, eMouseButtons _buttons)
		{
			if (!ValidAnimCurve) return false;

			m_mousePos.x = mx;
			m_mousePos.y = my;

			if (m_bPointDrag || m_bTangentDrag)
				return true;

			var xchan = m_animCurve.channels [0];
			var ychan = m_animCurve.channels [1];

			ResourceList<CurvePoint> xpoints = xchan.points;
			ResourceList<CurvePoint> ypoints = ychan.points;

			float scale = m_panArea.Layout.ClipScale;
			// Converts the pixel radius to path units; at a clip scale of 2 the 10-pixel radius
			// becomes 5 units.
			float testRadius = kTestRadius / scale;

			MouseOverPtIndex = -1;
			HandlePtIndex = -1;
			InsertPos = null;

			m_insertPointIndex = -1;


			int pointCount = m_pathPoints.Count;
			bool isBezier = m_animCurve.function == eAnimCurveType.BezierSpline;
			for (int i = 0; i < pointCount; i++)
			{
				MPathPoint mpt = m_pathPoints [i];

				//are we over the point?
				float cx = mpt.XPos;
				float cy = mpt.YPos;
				float dx = cx - mx;
				float dy = cy - my;
				// Squared distances avoid a square root; each later point that also hits replaces
				// the earlier one only until the break below.
				if (dx * dx + dy * dy < testRadius * testRadius)
				{
					MouseOverPtIndex = i;
				}

				if (isBezier)
				{
					bool bShowTangent;
					// check tangents
					for (int ti = 0; ti < 2; ti++)
					{
						// The first point has no incoming handle and the last no outgoing one.
						if (ti == 0 && i == 0) continue;
						if (ti == 1 && i == pointCount - 1) continue;

						bShowTangent = ShowTangent (i, ti);
						if (!bShowTangent)
							continue;

						cx = mpt.cptX.cptV (ti);
						cy = mpt.cptY.cptV (ti);
						dx = cx - mx;
						dy = cy - my;
						if (dx * dx + dy * dy < testRadius * testRadius)
						{
							HandlePtIndex = i;
							m_handleTangentIndex = ti;
						}
					}
				}

				// Stops at the first path point that yields a point or handle hit, so lower
				// indices win overlaps.
				if (HandlePtIndex != -1 || MouseOverPtIndex != -1)
					break;
			}


			//if we have an over handle, discard over point
			if (HandlePtIndex != -1)
				MouseOverPtIndex = -1;


			if (HandlePtIndex < 0 && MouseOverPtIndex < 0)
			{
				// If not over a point, can we draw an insert point?
				CalculateInsertionPoint (mx, my);
			}

			// Also requests a redraw when something is under the mouse, in addition to the redraws
			// the hover setters request when they change.
			bool needRender = MouseOverPtIndex != -1 || HandlePtIndex != -1 || InsertPos != null;
			if (needRender)
				RequireRender = true;


			return (needRender);
		}



		/// <summary>
		/// Applies the active point or tangent drag to the channel keys; plain hovering is handled
		/// by MouseOver.
		/// </summary>
		public void MouseMoveEvent (float mx, float my, eMouseButtons _buttons)
		{
			if (!ValidAnimCurve) return;

			m_mousePos.x = mx;
			m_mousePos.y = my;

			AnimChannel xchan = m_animCurve.channels [0];
			AnimChannel ychan = m_animCurve.channels [1];
			var xadapter = xchan.adapter<GMAnimCurveChannelAdapter> ();
			var yadapter = ychan.adapter<GMAnimCurveChannelAdapter> ();
			ResourceList<CurvePoint> xpt = xchan.points;
			ResourceList<CurvePoint> ypt = ychan.points;

			int pointCount = m_pathPoints.Count;

			if (m_bPointDrag)
			{
				if (m_selectedPts.Any () && m_dragPtIndex >= 0 && m_dragPtIndex < pointCount)
				{
					MPathPoint m_dragPtStart = m_pathPoints [m_dragPtIndex];
					float xpos = m_dragPtStart.XPos;
					float ypos = m_dragPtStart.YPos;

					// The shift that would put the grabbed point back at its grab offset.
					// Continuing the BeginPointDrag example, moving to (108,52) gives dx = 108 + 2
					// - 100 = 10 and dy = 52 - 2 - 50 = 0.
					float dx = mx + m_dragStartOffset.x - xpos;
					float dy = my + m_dragStartOffset.y - ypos;
					if (dx != 0 || dy != 0)
					{
						// The undo action starts on the first real movement, so a click without
						// movement records nothing.
						if (m_undoActionId == Guid.Empty)
							m_undoActionId = UndoManager.StartUndoableAction ("MotionPath::Drag Points", m_animCurve.channels, null);

						foreach (int pi in m_selectedPts)
						{
							if (pi < pointCount)
							{
								MPathPoint mpt = m_pathPoints [pi];
								int xi;
								int yi;
								// A selected split point is turned into a real key in the missing
								// channel first, and later path indices are shifted so they still
								// name the right keys.
								bool inserted = InsertChannelMatchedPoint (mpt, out xi, out yi);
								if (inserted)
									ShiftPathIndices (mpt, xi, yi);

								// Each key is copied, shifted in value by the same delta and
								// written back, so all selected points move together.
								CurvePoint xp = new CurvePoint (xpt [xi]);
								CurvePoint yp = new CurvePoint (ypt [yi]);
								xp.y += dx;
								yp.y += dy;
								xpt [xi] = xp;
								ypt [yi] = yp;
							}
						}
						xchan.points = xchan.points;
						ychan.points = ychan.points;
					}
				}
			}
			else if (m_bTangentDrag)
			{
				// If we are rearranging a tangent
				if (HandlePtIndex != -1 && HandlePtIndex < pointCount)
				{
					// Once the hotkey is seen the drag stops mirroring for its remaining moves;
					// the flag is only reset on the next mouse down.
					if (Hotkey.IsPressed (StopPairingTangentHotkey))
						m_bPairTangent = false;

					MPathPoint mpt = m_pathPoints [HandlePtIndex];
					CurvePoint xp = mpt.cptX;
					CurvePoint yp = mpt.cptY;

					// The tangent is stored relative to the key's value, so the handle follows the
					// mouse offset from the point.
					float newTanx = mx - xp.y;
					float newTany = my - yp.y;
					bool dragged = false;

					if (m_handleTangentIndex == 0)
					{
						if (xp.tv0 != newTanx || yp.tv0 != newTany)
						{
							if (m_undoActionId == Guid.Empty)
							{
								m_undoActionId = UndoManager.StartUndoableAction ("MotionPath::Drag Tangent", m_animCurve.channels, null);
								xp = new CurvePoint (xp);
								yp = new CurvePoint (yp);
							}
							dragged = true;

							int xi;
							int yi;
							bool inserted = InsertChannelMatchedPoint (mpt, out xi, out yi);

							xp.tv0 = newTanx;
							yp.tv0 = newTany;
							// Mirroring points the opposite tangent the other way along the new
							// direction with its captured length. For example, an opposing length
							// of 5 and a new tangent (3,4) give (-3,-4).
							if (m_bPairTangent)
							{
								Vector2 vOut = new Vector2 (xp.tv0, yp.tv0);
								Vector2 vPaired = new Vector2 (m_opposingTangent.x, m_opposingTangent.y);
								if (vPaired.LengthSquared > 0 && vOut.LengthSquared > 0)
								{
									vOut.Normalize ();
									vPaired = -vPaired.Length * vOut;
									xp.tv1 = vPaired.X;
									yp.tv1 = vPaired.Y;
								}
							}
							xpt [xi] = xp;
							ypt [yi] = yp;
						}
					}
					else
					{
						if (xp.tv1 != newTanx || yp.tv1 != newTany)
						{
							if (m_undoActionId == Guid.Empty)
							{
								m_undoActionId = UndoManager.StartUndoableAction ("MotionPath::Drag Tangent", m_animCurve.channels, null);
								xp = new CurvePoint (xp);
								yp = new CurvePoint (yp);
							}
							dragged = true;

							int xi;
							int yi;
							bool inserted = InsertChannelMatchedPoint (mpt, out xi, out yi);

							xp.tv1 = newTanx;
							yp.tv1 = newTany;
							if (m_bPairTangent)
							{
								Vector2 vOut = new Vector2 (xp.tv1, yp.tv1);
								Vector2 vPaired = new Vector2 (m_opposingTangent.x, m_opposingTangent.y);
								if (vPaired.LengthSquared > 0 && vOut.LengthSquared > 0)
								{
									vOut.Normalize ();
									vPaired = -vPaired.Length * vOut;
									xp.tv0 = vPaired.X;
									yp.tv0 = vPaired.Y;
								}
							}
							xpt [xi] = xp;
							ypt [yi] = yp;
						}
					}

					// The setters run only when a tangent actually changed.
					if (dragged)
					{
						xchan.points = xchan.points;
						ychan.points = ychan.points;
					}
				}
			}
		}

		/// <summary>
		/// Finds the nearest spot on the sampled path within the minimum insert distance and
		/// records its position, segment and key time; the path is left unmarked when the samples
		/// are missing or stale.
		/// </summary>
		void CalculateInsertionPoint (float _mx, float _my)
		{
			if (m_xvals == null || m_yvals == null || m_bComputeRenderPath)
				return;

			// The pixel threshold is turned into path units. For example, with a DPI conversion of
			// 1.5 and a clip scale of 2: 10 * 1.5 / 2 = 7.5 units.
			float minDist = s_minInsertDist * m_panArea.DPIPixelToScreenConversion / m_panArea.Layout.ClipScale;
			int minIndex = -1;
			float minProportion = 0.0f;

			float lastTop = 0.0f;
			int pointCount = Math.Min (m_xvals.Count, m_yvals.Count);
			for (int i = 0; i < pointCount - 1; i++)
			{
				float lx = m_xvals [i];
				float ly = m_yvals [i];
				float hx = m_xvals [i + 1];
				float hy = m_yvals [i + 1];

				float vx = _mx - lx;
				float vy = _my - ly;
				float dx = hx - lx;
				float dy = hy - ly;

				float dot = vx * dx + vy * dy;
				float dist2 = dx * dx + dy * dy;
				// Projection of the mouse onto the sample segment: 0 at its start, 1 at its end.
				float t = dot / dist2;
				if (t >= 0 && t <= 1)
				{
					// Perpendicular distance from the 2D cross product divided by the segment
					// length; any closer hit replaces the current best.
					float d2 = Math.Abs (vx * dy + vy * -dx) / (float)Math.Sqrt (dist2);
					if (d2 < minDist)
					{
						minDist = d2;
						minIndex = i;
						minProportion = t;
					}
				}
				else if ((t < 0 && lastTop > 1.0f) || (t > 1 && lastTop < 0))
				{
					// The mouse lies outside a corner where consecutive projections jump past the
					// shared vertex, so the distance to that vertex is used, with proportion 0.
					float l2 = vx * vx + vy * vy;
					if (l2 < minDist * minDist)
					{
						minDist = (float)Math.Sqrt (l2);
						minIndex = i;
						minProportion = 0.0f;
					}
				}
				lastTop = t;
			}

			if (minIndex >= 0)
			{
				point wl = new point (m_xvals [minIndex], m_yvals [minIndex]);
				point wh = new point (m_xvals [minIndex + 1], m_yvals [minIndex + 1]);

				// Samples are stored per path segment, so the sample index splits into a segment
				// and an offset. For example, with 30 samples, index 65 and proportion 0.5 give
				// segment 2, remainder 5 and t = 5.5 / 30, about 0.183.
				int its = m_animCurve.function == eAnimCurveType.Linear ? 1 : ms_iterations;
				int segment = minIndex / its;
				float remainder = minIndex - segment * its;

				MPathPoint p0 = m_pathPoints [segment];
				MPathPoint p1 = m_pathPoints [segment + 1];

				float t0 = p0.cptX.x;
				float t1 = p1.cptY.x;
				// A segment whose end times match gets no insertion, since no time lies between
				// them.
				if (t0 != t1)
				{
					// Samples were taken at evenly spaced times, so the sample fraction maps
					// linearly onto the segment's time span.
					float t = (remainder + minProportion) / its;
					m_insertTime = (1.0f - t) * t0 + t * t1;  // time parameter for the new point
					m_insertPointIndex = segment;
					InsertPos = wl * (1.0f - minProportion) + wh * minProportion;
				}
			}
		}


		/// <summary>
		/// Adds keys at m_insertTime to both channels in one undo step and rebuilds the path right
		/// away. It returns the path index of the new point, one past the segment start, or -1 when
		/// no insertion was pending or a channel refused the key.
		/// </summary>
		int InsertGraphPoint ()
		{
			if (InsertPos == null)
				return -1;

			if (m_insertPointIndex < 0)
				return -1;

			int nxi = -1;
			int nyi = -1;
			UndoManager.DoUndoableAction ("Add Point", m_animCurve.channels, () =>
			{
				var xadapter = m_animCurve.channels [0].adapter<GMAnimCurveChannelAdapter> ();
				var yadapter = m_animCurve.channels [1].adapter<GMAnimCurveChannelAdapter> ();
				// Both channels receive a key at the same time so the merge in ComputeRenderPath
				// pairs them into a single path point.
				nxi = xadapter.InsertCurvePoint (m_insertTime, true);
				nyi = yadapter.InsertCurvePoint (m_insertTime, true);
			}
			, null);

			if (nxi >= 0 && nyi >= 0)
			{
				ComputeRenderPath (true);
				return m_insertPointIndex + 1;
			}
			return -1;
		}

		/// <summary>
		/// Draws diagnostic text of the pan offset and scale, the mouse position and the insertion
		/// index and time at fixed screen positions.
		/// </summary>
		public void OverlayRender (TimeSpan _deltatime, rect _contentArea)
		{
			FontTTFforDPI font = FontManager.GetFont (IDE.DefaultFont, 7, IDE.DefaultFontStyle, eRenderMode.Normal, IDE.DefaultFontStyleName, true).FontForCurrentDPI ();
			float cx = m_panArea.Layout.ClipOffsetX;
			float cy = m_panArea.Layout.ClipOffsetY;
			float scale = m_panArea.Layout.ClipScale;

			TextRenderer.DrawText (String.Format ("cx={0} cy={1} cscale={2}", cx, cy, scale), 10f, 10f, font);
			TextRenderer.DrawText (String.Format ("mouse({0},{1})", m_mousePos.x, m_mousePos.y), 10f, 25f, font);
			TextRenderer.DrawText (String.Format ("Insert ix:{0} time:{1}", m_insertPointIndex, m_insertTime), 10f, 40f, font);
		}

		/// <summary>
		/// Rebuilds the path points and samples only when stale unless forced; InsertGraphPoint
		/// forces it so its returned index is valid at once.
		/// </summary>
		private void ComputeRenderPath (bool _bForce = false)
		{
			if (!m_bComputeRenderPath && !_bForce)
				return;

			AnimChannel xchan = m_animCurve.channels [0];
			AnimChannel ychan = m_animCurve.channels [1];
			var xadapter = xchan.adapter<GMAnimCurveChannelAdapter> ();
			var yadapter = ychan.adapter<GMAnimCurveChannelAdapter> ();
			List<point> xpoints = xchan.adapter<GMAnimCurveChannelAdapter> ().CurvePoints;
			List<point> ypoints = ychan.adapter<GMAnimCurveChannelAdapter> ().CurvePoints;

			int xi = 0;
			int yi = 0;
			int xcount = xchan.points.Count;
			int ycount = ychan.points.Count;
			m_pathPoints = new List<MPathPoint> (xcount + ycount);
			// Merges the two key lists by time, like merging sorted lists, and stops when either
			// channel runs out. For example, x keys at times 0, 1 and 2 and y keys at 0 and 2 give
			// the points (0 paired), (1: x key, y split) and (2 paired).
			while (xi < xcount && yi < ycount)
			{
				CurvePoint xp = xchan.points [xi];
				CurvePoint yp = ychan.points [yi];

				float wx = xp.x - yp.x;
				MPathPoint p;
				// Keys less than 0.001 apart in time count as one shared path point.
				if (Math.Abs (wx) < 0.001f)
				{
					p = new MPathPoint (xp, yp, xi, yi);
					xi++;
					yi++;
				}
				else if (wx < 0)
				{
					// The x key comes first, so the y value at that time is computed from the y
					// curve, and -1 marks that no y key exists.
					CurvePoint split = yadapter.CalculateSplitPoint (xp.x);
					p = new MPathPoint (xp, split, xi, -1);
					xi++;
				}
				else
				{
					CurvePoint split = xadapter.CalculateSplitPoint (yp.x);
					p = new MPathPoint (split, yp, -1, yi);
					yi++;
				}

				m_pathPoints.Add (p);
			}

			m_bComputeRenderPath = false;


			int pointCount = m_pathPoints.Count;
			// Each segment adds its start value plus its-1 interior samples, and one final value
			// is appended, giving (pointCount - 1) * its + 1 entries.
			int its = m_animCurve.function == eAnimCurveType.Linear ? 1 : ms_iterations;
			m_xvals = new List<float> (pointCount * its + 1);
			m_yvals = new List<float> (pointCount * its + 1);
			var xvals = m_xvals;
			var yvals = m_yvals;

			for (int channelIndex = 0; channelIndex < 2; ++channelIndex)
			{
				GMAnimCurveChannelAdapter m_ctv = (channelIndex == 0 ? xchan : ychan).adapter<GMAnimCurveChannelAdapter> ();
				List<float> m_output = channelIndex == 0 ? xvals : yvals;
				List<point> curvePoints = m_ctv.CurvePoints;
				int pw = 0;
				for (int i = 0; i < pointCount - 1; ++i)
				{
					MPathPoint p0 = m_pathPoints [i];
					MPathPoint p1 = m_pathPoints [i + 1];
					CurvePoint p0c = channelIndex == 0 ? p0.cptX : p0.cptY;
					CurvePoint p1c = channelIndex == 0 ? p1.cptX : p1.cptY;

					float x0 = p0c.x;
					float x1 = p1c.x;

					m_output.Add (p0c.y);

					//find curve start data offset
					if (channelIndex == 0 && p0.XPtIndex != -1)
						pw = p0.XPtIndex * m_ctv.PointsPerSegment;
					else if (channelIndex == 1 && p0.YPtIndex != -1)
						pw = p0.YPtIndex * m_ctv.PointsPerSegment;

					// pw is the offset of the key segment in the adapter's dense CurvePoints. A
					// split point leaves pw unchanged, because it lies inside the key segment
					// started by the last real key.
					for (int its0 = 1; its0 < its; ++its0)
					{
						float iu = (float)its0 / (float)its;
						float asamplex = (1.0f - iu) * x0 + iu * x1;

						// Binary search inside this key segment for the dense sample just before
						// the sample time; it ends with curvePoints[c].x below the time, or c at
						// pw when none is.
						int a = pw;
						int b = pw + (m_ctv.PointsPerSegment + 1);
						int c = (a + b) / 2;

						// search for best partition point by performing a binary search on the curves
						while (c != a)
						{
							if (curvePoints [c].x >= asamplex)
								b = c;
							else
								a = c;
							c = (a + b) / 2;
						}

						float asampley;
						// Check for the unusual case where after discretisation, two points have the same time
						// value and therefore the same index to curveData.
						if (c == curvePoints.Count - 1 ||
						   (c == 0 && curvePoints [0].x > asamplex))
						{
							// Past the last dense sample, or before the first, the nearest value
							// is used without interpolation.
							asampley = curvePoints [c].y;
						}
						else
						{
							float x0a = curvePoints [c].x;
							float x1a = curvePoints [c + 1].x;
							// Linear interpolation between the bracketing dense samples; equal
							// times fall back to the left sample.
							if (x1a > x0a)
							{
								iu = (asamplex - x0a) / (x1a - x0a);
								asampley = (1.0f - iu) * curvePoints [c].y + iu * curvePoints [c + 1].y;
							}
							else
							{
								asampley = curvePoints [c].y;
							}
						}
						m_output.Add (asampley);

					}
				} // end for each segment

				// use last point
				MPathPoint pl = m_pathPoints [pointCount - 1];
				// The last path point's value closes the sample list.
				CurvePoint plc = channelIndex == 0 ? pl.cptX : pl.cptY;
				m_output.Add (plc.y);
			}

			// create dashing for linear path
			if (m_animCurve.function != eAnimCurveType.BezierSpline)
				m_dashedPoints = CreateDashedLine (DashLength);
			else
				m_dashedPoints = null;
		}

		/// <summary>
		/// Splits the sampled polyline into dash start/end pairs with equal dash and gap length,
		/// carrying a part-finished dash or gap across polyline vertices.
		/// </summary>
		private List<Vector2> CreateDashedLine (int _dashLength)
		{
			List<Vector2> ret = new List<Vector2> ();

			int pointCount = Math.Min (m_xvals.Count, m_yvals.Count);
			float dashRemaining = _dashLength;
			bool dashEnd = false;
			float dashStart = 0;

			Vector2 lp = new Vector2 (m_xvals [0], m_yvals [0]);

			for (int i = 1; i < pointCount; i++)
			{
				Vector2 np = new Vector2 (m_xvals [i], m_yvals [i]);
				Vector2 diff = np - lp;
				float segmentLength = diff.LengthFast;
				// A zero-length step between identical samples would divide by zero here.
				Vector2 segmentDir = diff / segmentLength;

				// dashStart is where the next dash begins along this segment. For example, with
				// length 6 on a 10-long segment, a dash covers 0 to 6 and 2 units of gap carry
				// into the next segment.
				while (dashStart < segmentLength)
				{
					float dashLength = dashRemaining;
					if (dashStart + dashLength > segmentLength)
					{
						dashLength = segmentLength - dashStart;
						dashEnd = true;
					}

					Vector2 o = lp + segmentDir * dashStart;
					Vector2 t = o + segmentDir * dashLength;
					ret.Add (o);
					ret.Add (t);

					// Skips one gap, and dashRemaining keeps how much of a cut-off dash still has
					// to be drawn.
					dashStart += dashLength + _dashLength;
					dashRemaining -= dashLength;

					if (dashRemaining <= 0)
						dashRemaining = _dashLength;
				}

				// A dash cut off at the segment end continues from the start of the next segment;
				// otherwise the leftover gap carries over.
				if (!dashEnd)
					dashStart -= segmentLength;
				else
					dashStart = 0;

				dashEnd = false;
				lp = np;
			}

			return ret;
		}

		/// <summary>
		/// Rebuilds the path if stale, then draws the line, the points, the visible Bezier handles
		/// and the insertion marker in pan coordinates.
		/// </summary>
		public void ClientRender (TimeSpan _deltatime, rect _contentArea)
		{
			if (!ValidAnimCurve) return;

			float offsetx = m_panArea.Layout.ClipOffsetX;
			float offsety = m_panArea.Layout.ClipOffsetY;
			float xscale = m_panArea.Layout.ClipScale;

			ComputeRenderPath ();

			var xvals = m_xvals;
			var yvals = m_yvals;

			// The line and markers need matching sample lists.
			if (xvals.Count != yvals.Count)
				return;

			if (m_dashedPoints == null)
			{
				int nsamples = xvals.Count;

				Colour colour = LineColour;

				// The textured thick line is the default because the static flag starts true.
				if (!m_bThickLine)
				{
					PrimitiveBuilder<VertexFormatXYC> builder = new PrimitiveBuilder<VertexFormatXYC> (ePrimType.LineStrip, nsamples + 1, "AnimCurveEditor::MotionPathDisplay");
					for (int i = 0; i < nsamples; i++)
					{
						float wx = xvals [i];
						float wy = yvals [i];

						builder.AddXYC (wx, wy, colour);
					}

					builder.End (true);
				}
				else
				{
					PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV> (ePrimType.TriList, nsamples * 6, "PolyLine").SetTexture1 (m_texLine);

					rect uv = new rect (0, 0, m_texLine.width, m_texLine.height);

					Vector2 [] points = new Vector2 [nsamples];
					for (int i = 0; i < nsamples; i++)
					{
						points [i] = new Vector2 (xvals [i], yvals [i]);
					}

					// Dividing by the clip scale keeps the on-screen thickness fixed while
					// zooming; at scale 2 a thickness of 7 becomes 3.5 path units.
					Scene.DrawPolyLineTextured (points, DashThickness / xscale, LineColour, uv, m_texLine, builder, 1);

					builder.End (true);
				}
			}
			else
			{
				PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV> (ePrimType.TriList, m_dashedPoints.Count * 3, "DashedLine").SetTexture1 (m_texLine);
				rect uv = new rect (0, 0, m_texLine.width, m_texLine.height);
				Scene.DrawPolyLineTextured (m_dashedPoints, DashThickness / xscale, LineColour, uv, m_texLine, builder, 2);
				builder.End (true);
			}

			int pointCount = m_pathPoints.Count;
			bool bSelectMultiple = m_selectedPts.Any ();
			// Handles are drawn only around the last selected point while something is selected.
			int selectedPoint = bSelectMultiple ? m_lastSelectedPt : -1;
			PrimitiveBuilder<VertexFormatXYC> tanBuilder = new PrimitiveBuilder<VertexFormatXYC> (ePrimType.LineList, pointCount * 2, "AnimCurveEditor::MotionPathDisplay");
			PrimitiveBuilder<VertexFormatXYC> primBuilder = new PrimitiveBuilder<VertexFormatXYC> (ePrimType.TriList, pointCount * 6, "AnimCurveEditor::MotionPathDisplay2");

			// Point size is given in pixels and converted to path units, like the line thickness.
			float pointSize = PointSize.value / xscale;
			float borderSize = 1.0f / xscale;

			bool isBezier = m_animCurve.function == eAnimCurveType.BezierSpline;
			for (int i = 0; i < pointCount; i++)
			{
				MPathPoint mpt = m_pathPoints [i];
				CurvePoint xp = mpt.cptX;
				CurvePoint yp = mpt.cptY;

				bool isSelected = m_selectedPts.Contains (i);
				bool isOver = MouseOverPtIndex == i;

				Colour colour;
				// With a selection, unselected points use the hover colour; with no selection
				// every point uses the selected colour.
				if (isOver)
					colour = PointColour;
				else if (bSelectMultiple && !isSelected)
					colour = PointColour;
				else
					colour = PointSelectColour;

				//draw with fill
				if (isSelected || isOver)
				{
					Scene.DrawQuad (xp.y - pointSize * 0.5f, yp.y - pointSize * 0.5f, pointSize, pointSize, colour, primBuilder);
					if (isOver)
						DrawBox (xp.y, yp.y, pointSize, borderSize, PointSelectColour, primBuilder);
				}
				else
				{
					Scene.DrawQuad (xp.y - pointSize * 0.5f, yp.y - pointSize * 0.5f, pointSize, pointSize, PointFillColour, primBuilder);
					DrawBox (xp.y, yp.y, pointSize, borderSize, colour, primBuilder);
				}

				// Draws the same handles ShowTangent allows when bShowAllTangents is off.
				if (isBezier && selectedPoint != -1)
				{
					for (int ti = 0; ti < 2; ti++)
					{
						if (ti == 0 && i == 0) continue;
						if (ti == 1 && i == pointCount - 1) continue;

						if (i == selectedPoint || (ti == 0 && i == selectedPoint + 1) || (ti == 1 && i == selectedPoint - 1))
						{
							// A handle is highlighted when it is hovered; when the point's
							// tangents are paired, both of its handles highlight together.
							bool isHandeSelected = HandlePtIndex == i && (m_handleTangentIndex == ti || TangentsPaired (i));
							colour = isHandeSelected ? PointColour : PointSelectColour;
							float cx = xp.cptV (ti);
							float cy = yp.cptV (ti);
							Scene.DrawDiamond (cx - pointSize / 2, cy - pointSize / 2, pointSize, pointSize, colour, primBuilder);

							tanBuilder.AddXYC (xp.y, yp.y, colour);
							tanBuilder.AddXYC (cx, cy, colour);
						}
					}
				}
			}

			tanBuilder.End (true);
			primBuilder.End (true);


			if (InsertPos != null)
			{
				// Icon and marker are scaled by the inverse clip scale so they stay the same size
				// on screen.
				float insertScale = 1.0f / m_panArea.Layout.ClipScale;

				m_insertIcon.Draw (InsertPos.x, InsertPos.y, true, PointSelectColour, insertScale);
				float size = InsertPointSize.value / xscale;
				Scene.DrawQuad (InsertPos.x - size * 0.5f, InsertPos.y - size * 0.5f, size, size, PointColour);
			}
		}

		/// <summary>
		/// Draws a square outline of the given size centred on (_cx, _cy).
		/// </summary>
		private void DrawBox (float _cx, float _cy, float _size, float _thickness, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
		{
			float left = _cx - _size * 0.5f;
			float top = _cy - _size * 0.5f;

			Scene.DrawBox (left, top, _size, _size, _colour, _builder, _thickness);
		}
	}
}
