/*
 * Draws and edits a two-channel animation curve as a 2D motion path inside a pan area, where
 * channel 0 gives x and channel 1 gives y over a shared time. ComputeRenderPath merges both
 * channels' keys by time into path points and samples the curve into cached x and y value lists.
 * ClientRender draws those lists, the points and any tangent handles, and CalculateInsertionPoint
 * hit-tests the same lists. Mouse input runs through MouseOver (hover and insertion hit-testing),
 * MouseDownEvent (select, start a drag or insert), MouseMoveEvent (apply drag edits) and
 * MouseUpEvent (close the drag's undo action). Edits go through UndoManager, and the adapter's
 * recompute event flags the cached path for rebuilding before the next render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
namespace SolbeTec.Sequences;

public class MotionPathDisplay
{
  #region Style Attributes

  /// <summary>
  /// Used for selected points, for every point while nothing is selected, for the path line through
  /// LineColour, for tangent handles that are not highlighted and for the insert icon.
  /// </summary>
  [CSS("point_select_colour")]
  public Core.Utils.Colour PointSelectColour { get; set; } = new Core.Utils.Colour(0xFFC8BC35);

  /// <summary>
  /// Used for the hovered point, for unselected points while others are selected, for highlighted
  /// tangent handles and for the quad at the insertion marker.
  /// </summary>
  [CSS("point_over_colour")]
  public Core.Utils.Colour PointColour { get; set; } = new Core.Utils.Colour(0xFFBDBDBD);

  /// <summary>
  /// Fill of points that are neither selected nor hovered; their outline uses the colour chosen for
  /// the point.
  /// </summary>
  [CSS("point_fill_colour")]
  public Core.Utils.Colour PointFillColour { get; set; } = new Core.Utils.Colour(0xFF282828);

  /// <summary>
  /// Edge length of point squares and handle diamonds in screen pixels; ClientRender divides it by
  /// the clip scale, so 6 at scale 2 gives 3 path units.
  /// </summary>
  [CSS("point_size")]
  public GUIAlignmentInput PointSize { get; set; } = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);


  /// <summary>
  /// Screen-pixel size of the quad drawn at the insertion marker, scaled by the clip scale like
  /// PointSize.
  /// </summary>
  [CSS("insert_point_size")]
  public GUIAlignmentInput InsertPointSize { get; set; } = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel, true);

  private Core.Utils.Colour LineColour
  {
    get { return PointSelectColour; }
  }

  /// <summary>
  /// Chooses the textured triangle polyline over a plain line strip for continuous paths in
  /// ClientRender.
  /// </summary>
  private static readonly bool m_bThickLine = true;

  /// <summary>
  /// Read once in Initialise through the GUI path resolver; setting it later does not reload
  /// m_texLine.
  /// </summary>
  [CSS("line_texture")]
  public string LineTextureName { get; set; } = "DashedLineSegment.png";

  /// <summary>
  /// Length, in path coordinates, of each dash and of each gap between dashes in CreateDashedLine.
  /// </summary>
  [CSS("dash_length")]
  public int DashLength { get; set; } = 6;

  /// <summary>
  /// Screen-pixel width of the textured path line, divided by the clip scale when drawn.
  /// </summary>
  [CSS("dash_thickness")]
  public float DashThickness { get; set; } = 7.0f;

  [CSS("handle_size")]
  public GUIAlignmentInput HandleSize { get; set; } = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);

  /// <summary>
  /// Tangents count as paired when the cross product of their unit vectors is below this, i.e. they
  /// lie within about a tenth of a degree of one line.
  /// </summary>
  private static readonly float pairTolerance = 0.002f;

  /// <summary>
  /// When true, every tangent handle can be hit in MouseOver regardless of selection.
  /// </summary>
  private static readonly bool bShowAllTangents = false;

  #endregion

  /// <summary>
  /// Path point index under the cursor, or -1; the property requests a redraw only when the value
  /// changes.
  /// </summary>
  private volatile int m_mouseOverPtIndex = -1;
  private int MouseOverPtIndex
  {
    get
    {
      return m_mouseOverPtIndex;
    }

    set
    {
      if (value != m_mouseOverPtIndex)
      {
        m_mouseOverPtIndex = value;
        RequireRender = true;
      }
    }
  }

  /// <summary>
  /// Path point the drag offset was measured from; every selected point moves by this point's
  /// delta.
  /// </summary>
  private volatile int m_dragPtIndex = -1;
  /// <summary>
  /// Dragged point's position minus the mouse position at mouse-down, so the point keeps its grab
  /// offset.
  /// </summary>
  private Core.Utils.point m_dragStartOffset;
  /// <summary>
  /// Last mouse position in path coordinates, shown by OverlayRender.
  /// </summary>
  private Core.Utils.point m_mousePos = new Core.Utils.point();

  private PanArea m_panArea;
  private GMAnimCurve m_animCurve;

  public GMAnimCurve AnimCurve
  {
    get { return m_animCurve; }
    set { SetAnimCurve(value); }
  }

  /// <summary>
  /// Held during a tangent drag, this hotkey turns pairing off for the rest of that drag; pairing
  /// is only sampled again at the next mouse-down.
  /// </summary>
  private const string StopPairingTangentHotkey = "Stop Pairing Tangent";

  /// <summary>
  /// Start and end points of each dash for non-Bezier paths; null makes ClientRender draw a
  /// continuous line.
  /// </summary>
  private List<Vector2> m_dashedPoints;
  private TextureRef m_texLine;

  /// <summary>
  /// Undo action kept open across a drag, Guid.Empty when none; opened on the first real change and
  /// closed by MouseUpEvent, LoseInputFocus or Cleanup.
  /// </summary>
  private Guid m_undoActionId;

  /// <summary>
  /// Path point whose tangent handle is under the cursor, or -1; m_handleTangentIndex says which of
  /// its two handles.
  /// </summary>
  private volatile int m_handlePtIndex = -1;
  int HandlePtIndex
  {
    get
    {
      return m_handlePtIndex;
    }

    set
    {
      if (value != m_handlePtIndex)
      {
        m_handlePtIndex = value;
        RequireRender = true;
      }
    }
  }

  private bool m_bPointDrag;
  private bool m_bTangentDrag;
  /// <summary>
  /// Sampled at mouse-down from TangentsPaired; while true, dragging one tangent turns the other to
  /// stay opposite.
  /// </summary>
  private bool m_bPairTangent = false;
  private int m_handleTangentIndex; // 0 = left, 1 = right
  /// <summary>
  /// The other tangent of the grabbed handle's point, captured at mouse-down; its length is kept
  /// while it is mirrored during a paired drag.
  /// </summary>
  private Core.Utils.point m_opposingTangent;

  /// <summary>
  /// One vertex of the merged path: the x channel's and y channel's curve point at a single time.
  /// An index of -1 means that channel has no key there and its curve point came from
  /// CalculateSplitPoint.
  /// </summary>
  class MPathPoint
  {
    public MPathPoint(CurvePoint _ptx, CurvePoint _pty, int _ix, int _iy)
    {
      cptX = _ptx;
      cptY = _pty;
      XPtIndex = _ix;
      YPtIndex = _iy;
    }

    public CurvePoint cptX;
    public CurvePoint cptY;
    /// <summary>
    /// A curve point's y is its channel value, so XPos and YPos give the 2D position; its x is the
    /// time.
    /// </summary>
    public float XPos
    {
      get
      {
        return cptX.y;
      }
    }
    public float YPos
    {
      get
      {
        return cptY.y;
      }
    }

    public int XPtIndex;
    public int YPtIndex;
  }

  /// <summary>
  /// Indices into m_pathPoints; they are not remapped when ComputeRenderPath rebuilds that list.
  /// </summary>
  private HashSet<int> m_selectedPts = new HashSet<int>();
  /// <summary>
  /// Most recently picked point; its tangents and the facing tangents of its neighbours are the
  /// ones shown.
  /// </summary>
  private int m_lastSelectedPt = -1;

  private List<MPathPoint> m_pathPoints;
  /// <summary>
  /// Set by SetAnimCurve and the adapter's recompute event, cleared by ComputeRenderPath;
  /// CalculateInsertionPoint does nothing while it is set.
  /// </summary>
  private bool m_bComputeRenderPath = true;

  /// <summary>
  /// Forwards to the host pan area, so m_panArea must be set before anything requests a redraw.
  /// </summary>
  public bool RequireRender
  {
    get
    {
      return m_panArea.RequireRender;
    }
    set
    {
      m_panArea.RequireRender = true;
    }
  }

  public MotionPathDisplay(PanArea m_hostPanel, GMAnimCurve _animCurve)
  {
    // Assigned before AnimCurve because the setters reached from there may request a redraw, which
    // reads m_panArea.
    m_panArea = m_hostPanel;
    AnimCurve = _animCurve;
    Initialise();
  }

  /// <summary>
  /// Resets selection, drag and insertion state so indices from the old curve are not applied to
  /// the new one, then moves the recompute subscription from the old adapter to the new one.
  /// </summary>
  private void SetAnimCurve(GMAnimCurve _animCurve)
  {
    if (_animCurve == m_animCurve)
      return;

    m_selectedPts.Clear();
    m_bPointDrag = m_bTangentDrag = false;
    m_lastSelectedPt = -1;
    InsertPos = null;

    if (m_animCurve != null)
      m_animCurve.adapter<GMAnimCurveAdapter>().OnCurvePointsComputed.Remove(CurvePointsRecomputedEvent);

    m_animCurve = _animCurve;

    if (m_animCurve != null)
    {
      // The handler stays registered for every recompute; it only flags the path for rebuilding
      // and requests a redraw.
      m_animCurve.adapter<GMAnimCurveAdapter>().OnCurvePointsComputed.DoEveryTime(CurvePointsRecomputedEvent);
      m_bComputeRenderPath = true;
    }
  }
  
  /// <summary>
  /// Most input handlers and ClientRender check this, because the code indexes channels[0] and
  /// channels[1] directly.
  /// </summary>
  private bool ValidAnimCurve
  {
    get
    {
      return m_animCurve != null && m_animCurve.channels.Count >= 2;
    }
  }

  /// <summary>
  /// The style sheet is applied to the CSS properties first, so LineTextureName has its styled
  /// value when the texture is loaded.
  /// </summary>
  public void Initialise()
  {
    StyleManager.Set(this, "motionpath_style");

    m_insertIcon = new IconTTF("anim_curve_icon_font", "icon_ac_add_point");
    m_insertIcon.FontSize = 13;

    m_texLine = TextureManager.Load(GUIStyle.ResolveGUIPath(LineTextureName));
  }

  public void Cleanup()
  {
    // Setting null unsubscribes from the current adapter's recompute event.
    AnimCurve = null;

    // Closes an undo action left open by a drag that never received its mouse-up.
    if (m_undoActionId != Guid.Empty)
    {
      UndoManager.EndUndoableAction(m_undoActionId);
      m_undoActionId = Guid.Empty;
    }
  }

  private void CurvePointsRecomputedEvent()
  {
    m_bComputeRenderPath = true;
    RequireRender = true;
  }

  public void ShowContextMenu(GUIBase _focusParent)
  {
    // Opens only over a point and only with a selection; the delete entry acts on the whole
    // selection, not just the hovered point.
    if (MouseOverPtIndex != -1)
    {
      if (m_selectedPts.Any())
      {
        ContextMenu menu = new ContextMenu();

        string locationKey = (m_selectedPts.Count > 1)
          ? "AnimCurve_DeletePoints"
          : "AnimCurve_DeletePoint";

        var deleteOption = menu.AddLocalisedEntry(locationKey, () => DeleteSelectedPoints());

        int pointCount = m_pathPoints.Count;

        // the first and last points of the curve can't be deleted
        if (m_selectedPts.All(_pt => _pt == 0 || _pt == pointCount - 1))
          deleteOption.Deactivated = true;

        // The menu destroys itself once it is dismissed.
        menu.OnActiveStateChange.DoEveryTime(_active => { if (!_active) menu.Destroy(); });
        menu.ActivateMenuAtMousePos(_focusParent);
      }
    }
  }

  public bool KeyDownEvent(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
  {
    if (!ValidAnimCurve)
      return false;

    if (_key == Key.Delete)
    {
      return DeleteSelectedPoints();
    }
    return false;

  }

  /// <summary>
  /// Each selected path point maps to a real key in one or both channels; an index of -1 is skipped
  /// because that channel only has a split value there. Deletions in both channels share one
  /// undoable action.
  /// </summary>
  public bool DeleteSelectedPoints()
  {
    if (m_selectedPts.Any())
    {
      List<int> xIndices = new List<int>();
      List<int> yIndices = new List<int>();

      foreach (int ptIndex in m_selectedPts)
      {
        // Skips selection indices left over from an earlier, longer path.
        if (ptIndex < 0 || ptIndex >= m_pathPoints.Count)
          continue;

        MPathPoint mp = m_pathPoints[ptIndex] as MPathPoint;
        if (mp.XPtIndex != -1)
          xIndices.Add(mp.XPtIndex);

        if (mp.YPtIndex != -1)
          yIndices.Add(mp.YPtIndex);
      }

      UndoManager.DoUndoableAction("Delete Points", m_animCurve.channels, () =>
      {
        m_animCurve.channels[0].adapter<GMAnimCurveChannelAdapter>().DeleteCurvePoints(xIndices);
        m_animCurve.channels[1].adapter<GMAnimCurveChannelAdapter>().DeleteCurvePoints(yIndices);
      });

      // Cleared because the path indices shift once keys are removed.
      m_selectedPts.Clear();
      RequireRender = true;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Selects every path index without changing m_lastSelectedPt, so the tangent handles shown stay
  /// tied to the previous pick.
  /// </summary>
  public bool SelectAllPoints()
  {
    if (!ValidAnimCurve)
      return false;

    m_selectedPts.Clear();

    for (int i = 0, n = m_pathPoints.Count; i < n; i++)
      m_selectedPts.Add(i);

    RequireRender = true;
    return true;
  }

  public bool MouseDoubleClickEvent()
  {
    if (!ValidAnimCurve)
      return false;

    // Only Bezier2D curves have editable tangents.
    if (MouseOverPtIndex >= 0 && m_animCurve.function == eAnimCurveType.Bezier2D)
    {
      RePairTangents(MouseOverPtIndex);
      return true;
    }
    return false;
  }

  /// <summary>
  /// Returns true when the click hit a point, a tangent handle or the insertion marker; a left
  /// click on empty space clears the selection but returns false.
  /// </summary>
  public bool MouseDownEvent(float _x, float _y, Core.Utils.eMouseButtons _buttons)
  {
    if (!ValidAnimCurve)
      return false;

    bool _bHandled = false;

    bool bMultiSelect = Hotkey.IsPressed("Select Multiple");

    bool bLeftMouse = _buttons.HasFlag(Core.Utils.eMouseButtons.Left);
    bool bRightMouse = _buttons.HasFlag(Core.Utils.eMouseButtons.Right);

    if (MouseOverPtIndex >= 0 && (bLeftMouse || bRightMouse))
    {
      // An unselected point is selected, replacing the selection unless multi-select is held; a
      // selected point with multi-select toggles off; a selected point without it keeps the
      // selection so a drag moves all of it.
      if (!m_selectedPts.Contains(MouseOverPtIndex))
      {
        bool clearSelection = (bMultiSelect == false);
        SelectPoint(MouseOverPtIndex, clearSelection);
      }
      else if (bMultiSelect)
      {
        m_selectedPts.Remove(MouseOverPtIndex);
      }

      // A point just toggled off is not dragged, and right clicks only select.
      if (bLeftMouse && m_selectedPts.Contains(MouseOverPtIndex))
      {
        // mouse-down on an anim curve point
        BeginPointDrag(_x, _y, MouseOverPtIndex);
      }

      RequireRender = true;
      return true;
    }
    else
    {
      if (!bLeftMouse)
        return false;

      // A handle was hit in MouseOver: start a tangent drag, sampling the pairing state and the
      // opposite tangent now so MouseMoveEvent can mirror it.
      if (HandlePtIndex >= 0)
      {
        m_bTangentDrag = true;
        m_bPairTangent = TangentsPaired(HandlePtIndex);

        MPathPoint mp = m_pathPoints[HandlePtIndex] as MPathPoint;
        CurvePoint xpt = mp.cptX;
        CurvePoint ypt = mp.cptY;

        // Index 0 is the left tangent, so the opposite one is tv1.
        if (m_handleTangentIndex == 0)
          m_opposingTangent = new Core.Utils.point(xpt.tv1, ypt.tv1);
        else
          m_opposingTangent = new Core.Utils.point(xpt.tv0, ypt.tv0);

        _bHandled = true;
      }
      else if (InsertPos != null)
      {
        // Inserts at the marker and starts dragging the new point at once, using the path index
        // InsertGraphPoint returns.
        int ptIndex = InsertGraphPoint();
        if (ptIndex >= 0)
        {
          MouseOverPtIndex = ptIndex;
          SelectPoint(ptIndex);
          BeginPointDrag(_x, _y, ptIndex);
        }
        InsertPos = null;
        _bHandled = true;
      }
      else
      {
        m_selectedPts.Clear();
        RequireRender = true;
      }
    }
    return _bHandled;
  }

  /// <summary>
  /// Only records state; no undo action starts until the first mouse move that changes a position.
  /// </summary>
  private void BeginPointDrag(float mx, float my, int _ptIndex)
  {
    MPathPoint mp = m_pathPoints[_ptIndex] as MPathPoint;

    float pt_x = mp.XPos;
    float pt_y = mp.YPos;

    // For a point at (100,50) pressed at (98,49) the offset is (2,1); MouseMoveEvent adds it back
    // to each new mouse position.
    m_dragStartOffset = new Core.Utils.point(pt_x - mx, pt_y - my);
    m_dragPtIndex = _ptIndex;
    m_bPointDrag = true;
  }

  /// <summary>
  /// Hit radius in screen pixels; MouseOver divides it by the clip scale.
  /// </summary>
  private static int kTestRadius = 10;

  /// <summary>
  /// Turns the left tangent a quarter turn and dots it with the right one, which equals the 2D
  /// cross product of the two; after normalising, a result under pairTolerance means both lie on
  /// one line. Endpoints are never paired.
  /// </summary>
  private bool TangentsPaired(int _ptIndex)
  {
    GMAnimCurveChannel xchan = m_animCurve.channels[0];
    GMAnimCurveChannel ychan = m_animCurve.channels[1];

    // the first and last points have only one tangent
    if (_ptIndex <= 0 || _ptIndex >= m_pathPoints.Count - 1)
      return false;

    MPathPoint mp = m_pathPoints[_ptIndex] as MPathPoint;

    CurvePoint xpt = mp.cptX;
    CurvePoint ypt = mp.cptY;

    Vector2 pointLeft = new Vector2(-ypt.tv0, xpt.tv0);
    Vector2 pointRight = new Vector2(xpt.tv1, ypt.tv1);
    pointLeft.Normalize();
    pointRight.Normalize();
    if (Math.Abs(Vector2.Dot(pointLeft, pointRight)) < pairTolerance)
      return true;

    return false;
  }

  /// <summary>
  /// Make sure both channels hold a real point at the path point's time, inserting one where it is missing.
  /// </summary>
  private bool InsertChannelMatchedPoint(MPathPoint mpt, out int xi, out int yi)
  {
    // Fills in only one channel, since a merged path point always has at least one real index.
    // Returns true when a key was added; the other path points' indices in that channel are then
    // out of date until ShiftPathIndices runs.
    xi = mpt.XPtIndex;
    yi = mpt.YPtIndex;
    bool created = false;
    if (xi < 0)
    {
      // In this branch the y curve point is a real key, so its time is used for the new x key.
      float time = mpt.cptY.x;
      GMAnimCurveChannelAdapter c1 = m_animCurve.channels[0].adapter<GMAnimCurveChannelAdapter>();
      xi = c1.InsertCurvePoint(time, false);
      created = true;
    }
    else if (yi < 0)
    {
      float time = mpt.cptY.x;
      GMAnimCurveChannelAdapter c2 = m_animCurve.channels[1].adapter<GMAnimCurveChannelAdapter>();
      yi = c2.InsertCurvePoint(time, false);
      created = true;
    }
    return created;
  }

  /// <summary>
  /// After a key is inserted into one channel, moves later path points' indices in that channel up
  /// by one and records the new key's indices on the path point.
  /// </summary>
  private void ShiftPathIndices(MPathPoint _mpt, int _xi, int _yi)
  {
    // bX is true when the new key went into the x channel. Example: after an x key is inserted at
    // index 3, path points with XPtIndex 3 and 4 become 4 and 5, and _mpt, still at -1, then takes
    // 3.
    bool bX = _mpt.XPtIndex < 0;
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
  /// Keeps each tangent's length but points both along the normalised difference right minus left,
  /// left backwards and right forwards, so they become collinear. Example: left (0,2) and right
  /// (3,0) give direction (3,-2)/√13, scaled by 2 backwards and 3 forwards.
  /// </summary>
  private void RePairTangents(int _ptIndex)
  {
    // the first and last points have only one tangent
    if (_ptIndex <= 0 || _ptIndex >= m_pathPoints.Count - 1)
      return;

    MPathPoint mp = m_pathPoints[_ptIndex] as MPathPoint;

    GMAnimCurveChannel xchan = m_animCurve.channels[0];
    GMAnimCurveChannel ychan = m_animCurve.channels[1];

    GMAnimCurveChannelAdapter xa = xchan.adapter<GMAnimCurveChannelAdapter>();
    GMAnimCurveChannelAdapter ya = ychan.adapter<GMAnimCurveChannelAdapter>();

    CurvePoint xpt = mp.cptX;
    CurvePoint ypt = mp.cptY;

    // Gives both channels a real key so the edited points can be written back at xi and yi.
    InsertChannelMatchedPoint(mp, out int xi, out int yi);

    Vector2 tanL = new Vector2(xpt.tv0, ypt.tv0);
    Vector2 tanR = new Vector2(xpt.tv1, ypt.tv1);

    Vector2 dir = tanR - tanL;
    dir.Normalize();

    float lenL = tanL.Length;
    float lenR = tanR.Length;

    tanL = -lenL * dir;
    tanR = lenR * dir;

    // Copies are stored into the channel lists inside the undo action instead of editing the
    // path's curve points.
    xpt = new CurvePoint(xpt);
    ypt = new CurvePoint(ypt);

    UndoManager.DoUndoableAction("Re-Pair Tangents", m_animCurve.channels, () =>
    {
      xchan.points[xi] = xpt;
      ychan.points[yi] = ypt;

      xpt.tv0 = tanL.X;
      ypt.tv0 = tanL.Y;
      xpt.tv1 = tanR.X;
      ypt.tv1 = tanR.Y;
      // Each point list is assigned back to itself after the edit, as the drag code also does.
      xchan.points = xchan.points;
      ychan.points = ychan.points;
    });
  }

  /// <summary>
  /// Should we be showing the draggable handle for a tangent on this curve point?
  /// </summary>
  private bool ShowTangent(int _ptIndex, int _handleIndex)
  {
    if (bShowAllTangents)
      return true;

    // Without a selection no handle is shown. The last selected point shows both handles, its
    // previous neighbour its right handle and its next neighbour its left handle, so both handles
    // of each segment touching the point appear.
    if (m_lastSelectedPt < 0 || !m_selectedPts.Any())
      return false;

    if (_ptIndex == m_lastSelectedPt)
      return true;

    if (_ptIndex == m_lastSelectedPt - 1 && _handleIndex == 1)
      return true;

    if (_ptIndex == m_lastSelectedPt + 1 && _handleIndex == 0)
      return true;

    return false;
  }


  /// <summary>
  /// Also makes the point the tangent reference used by ShowTangent and ClientRender.
  /// </summary>
  private void SelectPoint(int _ptIndex, bool _bClearSelection = true)
  {
    if (_bClearSelection)
      m_selectedPts.Clear();
    m_selectedPts.Add(_ptIndex);
    m_lastSelectedPt = _ptIndex;

    RequireRender = true;
  }

  public void MouseUpEvent(float _x, float _y, Core.Utils.eMouseButtons _buttons)
  {
    // Ending the drag closes its undo action, so one drag is one undo step however many moves it
    // spans.
    m_bPointDrag = m_bTangentDrag = false;

    if (m_undoActionId != Guid.Empty)
    {
      UndoManager.EndUndoableAction(m_undoActionId);
      m_undoActionId = Guid.Empty;
    }
  }

  /// <summary>
  /// Also clears hover and insertion state so no highlight or marker is left behind.
  /// </summary>
  public void LoseInputFocus()
  {
    m_bPointDrag = m_bTangentDrag = false;

    if (m_undoActionId != Guid.Empty)
    {
      UndoManager.EndUndoableAction(m_undoActionId);
      m_undoActionId = Guid.Empty;
    }

    MouseOverPtIndex = -1;
    HandlePtIndex = -1;

    InsertPos = null;
    m_insertPointIndex = -1;

    RequireRender = true;
  }

  /// <summary>
  /// Hit-tests the cursor, in path coordinates, against points, then visible tangent handles, then
  /// the path line for insertion, and returns true when anything is under it. During a drag it only
  /// stores the mouse position.
  /// </summary>
  public bool MouseOver(float mx, float my, Core.Utils.eMouseButtons _buttons)
  {
    if (!ValidAnimCurve)
      return false;

    m_mousePos.x = mx;
    m_mousePos.y = my;

    if (m_bPointDrag || m_bTangentDrag)
      return true;

    GMAnimCurveChannel xchan = m_animCurve.channels[0];
    GMAnimCurveChannel ychan = m_animCurve.channels[1];

    ResourceList<CurvePoint> xpoints = xchan.points;
    ResourceList<CurvePoint> ypoints = ychan.points;

    float m_clipscale = m_panArea.Layout.ClipScale;

    // Example: at clip scale 2 the 10-pixel radius is 5 path units, compared squared below.
    float testRadius = kTestRadius / m_clipscale;

    // Reset before testing; the setters request a redraw only if the final value differs.
    MouseOverPtIndex = -1;
    HandlePtIndex = -1;

    InsertPos = null;
    m_insertPointIndex = -1;

    bool bBezier = (m_animCurve.function == eAnimCurveType.Bezier2D) ? true : false;

    int n = m_pathPoints.Count;
    for (int ptIndex = 0; ptIndex < n; ptIndex++)
    {
      MPathPoint mp = (MPathPoint)m_pathPoints[ptIndex];

      float px = mp.XPos;
      float py = mp.YPos;

      float dx = px - mx;
      float dy = py - my;

      if (dx * dx + dy * dy < testRadius * testRadius)
        MouseOverPtIndex = ptIndex;

      if (bBezier)
      {
        for (int i = 0; i < 2; i++)
        {
          // The first point has no left tangent and the last has no right tangent.
          if (i == 0 && ptIndex == 0)
            continue;
          if (i == 1 && ptIndex == n - 1)
            continue;

          if (!ShowTangent(ptIndex, i))
            continue;

          px = mp.cptX.cptV(i);
          py = mp.cptY.cptV(i);

          dx = px - mx;
          dy = py - my;

          if (dx * dx + dy * dy < testRadius * testRadius)
          {
            HandlePtIndex = ptIndex;
            m_handleTangentIndex = i;
          }
        }
      }
      // Stops at the first path point with any hit, so among overlapping points the lower index
      // wins.
      if (HandlePtIndex != -1 || MouseOverPtIndex != -1)
        break;
    }

    // A handle wins over a point so it can be grabbed where it overlaps its point.
    if (HandlePtIndex != -1)
      MouseOverPtIndex = -1;

    // Insertion is only offered where no point or handle is hit.
    if (HandlePtIndex < 0 && MouseOverPtIndex < 0)
      CalculateInsertionPoint(mx, my);

    bool result = (MouseOverPtIndex != -1 || HandlePtIndex != -1 || InsertPos != null);

    if (result)
      RequireRender = true;

    return result;
  }

  /// <summary>
  /// Applies an active point or tangent drag to the channel keys; without a drag it only stores the
  /// mouse position.
  /// </summary>
  public void MouseMoveEvent(float mx, float my, Core.Utils.eMouseButtons _buttons)
  {
    if (!ValidAnimCurve)
      return;

    m_mousePos.x = mx;
    m_mousePos.y = my;

    GMAnimCurveChannel xchan = m_animCurve.channels[0];
    GMAnimCurveChannel ychan = m_animCurve.channels[1];

    GMAnimCurveChannelAdapter xa = xchan.adapter<GMAnimCurveChannelAdapter>();
    GMAnimCurveChannelAdapter ya = ychan.adapter<GMAnimCurveChannelAdapter>();

    ResourceList<CurvePoint> xpoints = xchan.points;
    ResourceList<CurvePoint> ypoints = ychan.points;

    int n = m_pathPoints.Count;

    if (m_bPointDrag)
    {
      // Works out how far the dragged point must move to follow the cursor and moves every
      // selected point by that delta. Example: offset (2,1) and cursor (108,49) give target
      // (110,50); a point at (100,50) gets dx 10, dy 0.
      if (m_selectedPts.Any() && m_dragPtIndex >= 0 && m_dragPtIndex < n)
      {
        MPathPoint mp = (MPathPoint)m_pathPoints[m_dragPtIndex];
        float pt_x = mp.XPos;
        float pt_y = mp.YPos;

        float newx = mx + m_dragStartOffset.x;
        float newy = my + m_dragStartOffset.y;

        float dx = newx - pt_x;
        float dy = newy - pt_y;

        if (dx != 0f || dy != 0f)
        {
          // The undo action opens on the first real change and stays open until mouse-up.
          if (m_undoActionId == Guid.Empty)
            m_undoActionId = UndoManager.StartUndoableAction("MotionPath::Drag Points", m_animCurve.channels);

          foreach (int ptIndex in m_selectedPts)
          {
            // Selection indices beyond the current path are skipped.
            if (ptIndex >= n)
              continue;

            mp = (MPathPoint)m_pathPoints[ptIndex];

            // A split point gets a real key first, and the other path points' indices in that
            // channel move up to match.
            if (InsertChannelMatchedPoint(mp, out int xi, out int yi))
              ShiftPathIndices(mp, xi, yi);

            // Copies of the keys are edited and stored back rather than changing the keys in
            // place.
            CurvePoint ptx = new CurvePoint(xpoints[xi]);
            CurvePoint pty = new CurvePoint(ypoints[yi]);

            ptx.y += dx;
            pty.y += dy;

            xpoints[xi] = ptx;
            ypoints[yi] = pty;
          }
          // Assigned once after all selected points have moved.
          xchan.points = xchan.points;
          ychan.points = ychan.points;
        }
      }
    }
    else if (m_bTangentDrag)
    {
      // Edits the handle grabbed at mouse-down; HandlePtIndex stays fixed during the drag because
      // MouseOver returns early while dragging.
      if (HandlePtIndex != -1 && HandlePtIndex < n)
      {
        if (Hotkey.IsPressed(StopPairingTangentHotkey))
        {
          m_bPairTangent = false;
        }
        MPathPoint mp = (MPathPoint)m_pathPoints[HandlePtIndex];

        CurvePoint xpt = mp.cptX;
        CurvePoint ypt = mp.cptY;

        // Tangents are stored relative to their point, so the new tangent is the cursor minus the
        // point position.
        float pdx = mx - xpt.y;
        float pdy = my - ypt.y;

        bool bModified = false;

        if (m_handleTangentIndex == 0)
        {
          if (xpt.tv0 != pdx || ypt.tv0 != pdy)
          {
            // Copies of the curve points are made only on the first change of the drag, when the
            // undo action opens.
            if (m_undoActionId == Guid.Empty)
            {
              m_undoActionId = UndoManager.StartUndoableAction("MotionPath::Drag Tangent", m_animCurve.channels);
              xpt = new CurvePoint(xpt);
              ypt = new CurvePoint(ypt);
            }
            bModified = true;
            InsertChannelMatchedPoint(mp, out int xi, out int yi);
            xpt.tv0 = pdx;
            ypt.tv0 = pdy;

            // While paired, the opposite tangent keeps its captured length and is turned to point
            // away from the dragged one. Example: new direction (0.6,0.8) and captured length 10
            // give (-6,-8).
            if (m_bPairTangent)
            {
              Vector2 tl = new Vector2(xpt.tv0, ypt.tv0);
              Vector2 tr = new Vector2(m_opposingTangent.x, m_opposingTangent.y);

              // Zero-length vectors have no direction to normalise, so mirroring is skipped for
              // them.
              if (tr.LengthSquared > 0 && tl.LengthSquared > 0)
              {
                tl.Normalize();
                tr = -tr.Length * tl;

                xpt.tv1 = tr.X;
                ypt.tv1 = tr.Y;
              }
            }
            xpoints[xi] = xpt;
            ypoints[yi] = ypt;
          }
        }
        else
        {
          // Same as the left-handle case with tv0 and tv1 swapped.
          if (xpt.tv1 != pdx || ypt.tv1 != pdy)
          {
            if (m_undoActionId == Guid.Empty)
            {
              m_undoActionId = UndoManager.StartUndoableAction("MotionPath::Drag Tangent", m_animCurve.channels);
              xpt = new CurvePoint(xpt);
              ypt = new CurvePoint(ypt);
            }
            bModified = true;
            InsertChannelMatchedPoint(mp, out int xi, out int yi);
            xpt.tv1 = pdx;
            ypt.tv1 = pdy;

            if (m_bPairTangent)
            {
              Vector2 tl = new Vector2(xpt.tv1, ypt.tv1);
              Vector2 tr = new Vector2(m_opposingTangent.x, m_opposingTangent.y);

              if (tr.LengthSquared > 0 && tl.LengthSquared > 0)
              {
                tl.Normalize();
                tr = -tr.Length * tl;

                xpt.tv0 = tr.X;
                ypt.tv0 = tr.Y;
              }
            }
            xpoints[xi] = xpt;
            ypoints[yi] = ypt;
          }
        }
        if (bModified)
        {
          xchan.points = xchan.points;
          ychan.points = ychan.points;
        }
      }
    }
  }

  /// <summary>
  /// Insertion snap distance in screen pixels, converted to path units in CalculateInsertionPoint.
  /// </summary>
  private static float s_minInsertDist = 10;

  /// <summary>
  /// Path point after which an insert would go, or -1 when there is no insertion target.
  /// </summary>
  private int m_insertPointIndex = -1;
  /// <summary>
  /// Curve time of the pending insertion.
  /// </summary>
  private float m_insertTime = 0;
  private Core.Utils.point m_insertPos;
  private IconTTF m_insertIcon;

  /// <summary>
  /// Marker position on the path in path coordinates, or null when no insertion is offered.
  /// </summary>
  private Core.Utils.point InsertPos
  {
    get
    {
      return m_insertPos;
    }

    set
    {
      if (value != m_insertPos)
      {
        m_insertPos = value;
        RequireRender = true;
      }
    }
  }

  /// <summary>
  /// Samples per path segment for non-linear curves; linear curves use 1, so their sampled path is
  /// just the key values.
  /// </summary>
  static int ms_iterations = 30;



  /// <summary>
  /// Finds the sampled path segment nearest the cursor within the snap distance and turns the
  /// nearest spot into a curve time for InsertGraphPoint. It needs the cached sample lists, so it
  /// does nothing while the path is stale.
  /// </summary>
  private void CalculateInsertionPoint(float _mx, float _my)
  {
    if (m_xvals == null || m_yvals == null || m_bComputeRenderPath)
      return;

    // Example: 10 pixels at a DPI conversion of 1 and clip scale 2 give 5 path units.
    float minDist = s_minInsertDist * GUILayout.DPIPixelToScreenConversion / m_panArea.Layout.ClipScale;
    int tIndex = -1;
    float tLineParam = 0;
    float lastParam = 0;

    for (int i = 0, n = Math.Min(m_xvals.Count, m_yvals.Count); i < n - 1; i++)
    {
      float x1 = m_xvals[i];
      float y1 = m_yvals[i];

      float x2 = m_xvals[i + 1];
      float y2 = m_yvals[i + 1];

      // perpendicular distance from line segment

      float dx = _mx - x1;
      float dy = _my - y1;

      float lx = x2 - x1;
      float ly = y2 - y1;

      // t is the cursor's projection onto the segment as a fraction of its length; 0 to 1 means
      // the foot of the perpendicular lies on the segment.
      float lp = dx * lx + dy * ly;
      float ll = lx * lx + ly * ly;
      float t = lp / ll;

      if (t >= 0 && t <= 1)
      {
        // The cross product divided by the segment length is the perpendicular distance.
        float dist = Math.Abs((dx * ly - dy * lx) / (float)Math.Sqrt(ll));
        if (dist < minDist)
        {
          minDist = dist;
          tIndex = i;
          tLineParam = t;
        }
      }
      else
      {
        // When the previous segment's projection ran past its end and this one falls before its
        // start, or the reverse, the cursor is beyond a corner, so the distance to the shared
        // vertex is used.
        if ((t < 0 && lastParam > 1) || (t > 1 && lastParam < 0))
        {
          float dist = dx * dx + dy * dy;
          if (dist < minDist * minDist)
          {
            minDist = (float)Math.Sqrt(dist);
            tIndex = i;
            tLineParam = 0;
          }
        }
      }
      lastParam = t;
    }

    if (tIndex >= 0)
    {
      Core.Utils.point tpt = new Core.Utils.point(m_xvals[tIndex], m_yvals[tIndex]);
      Core.Utils.point tpt1 = new Core.Utils.point(m_xvals[tIndex + 1], m_yvals[tIndex + 1]);

      // Maps the sample segment back to path points: with 30 samples, tIndex 65 means path segment
      // 2, sample 5.
      int iter = (m_animCurve.function == eAnimCurveType.Linear) ? 1 : ms_iterations;

      int pIndex = tIndex / iter;
      float tt = tIndex - (pIndex * iter);

      MPathPoint mp0 = (MPathPoint)m_pathPoints[pIndex];
      MPathPoint mp1 = (MPathPoint)m_pathPoints[pIndex + 1];

      float t0 = mp0.cptX.x;
      float t1 = mp1.cptY.x;
      // A segment whose two points share a time gets no insertion.
      if (t0 != t1)
      {
        // Continuing the example, tLineParam 0.4 gives frac (5 + 0.4) / 30 = 0.18, so the time
        // lies 18% of the way from t0 to t1.
        float frac = (tt + tLineParam) / iter;

        m_insertTime = (1 - frac) * t0 + frac * t1;
        m_insertPointIndex = pIndex;
        InsertPos = tpt * (1 - tLineParam) + tpt1 * tLineParam;
      }
    }
  }

  /// <summary>
  /// Insert a point into both channels at the time of the insert position
  /// </summary>
  private int InsertGraphPoint()
  {
    // Both keys are inserted in one undoable action. The path is rebuilt at once so the returned
    // index, one past the segment's first point, refers to the new point for the immediate drag.
    if (InsertPos == null || m_insertPointIndex < 0)
      return -1;

    int xi = -1;
    int yi = -1;

    UndoManager.DoUndoableAction("Add Point", m_animCurve.channels, () =>
    {
      GMAnimCurveChannelAdapter xa = m_animCurve.channels[0].adapter<GMAnimCurveChannelAdapter>();
      GMAnimCurveChannelAdapter ya = m_animCurve.channels[1].adapter<GMAnimCurveChannelAdapter>();

      xi = xa.InsertCurvePoint(m_insertTime, true);
      yi = ya.InsertCurvePoint(m_insertTime, true);
    });
    

    if (xi >= 0 && yi >= 0)
    {
      ComputeRenderPath(true);
      return m_insertPointIndex + 1;
    }
    return -1;
  }

  /// <summary>
  /// Draws three lines of diagnostic text at fixed positions: the clip offset and scale, the last
  /// mouse position, and the pending insertion index and time.
  /// </summary>
  public void OverlayRender(TimeSpan _deltatime, rect _contentArea)
  {
    FontTTF font = FontManager.GetFont(IDE.DefaultFont, 7, IDE.DefaultFontStyle,
        eRenderMode.Normal, IDE.DefaultFontStyleName, 0, true);

    float cx = m_panArea.Layout.ClipOffsetX;
    float cy = m_panArea.Layout.ClipOffsetY;
    float cscale = m_panArea.Layout.ClipScale;

    TextRenderer.DrawText($"cx={cx} cy={cy} cscale={cscale}", 10, 10, font, eFontAlign.Left, eFontAlign.Left);
    TextRenderer.DrawText($"mouse({m_mousePos.x},{m_mousePos.y})", 10, 25, font, eFontAlign.Left, eFontAlign.Left);
    TextRenderer.DrawText($"Insert ix:{m_insertPointIndex} time:{m_insertTime}", 10, 40, font, eFontAlign.Left, eFontAlign.Left);
  }

  /// <summary>
  /// Rebuilds m_pathPoints and the sampled value lists when flagged or forced. Each channel is
  /// sampled separately over the merged segments, so both lists get (path points - 1) * iter + 1
  /// values; 4 points at 30 samples give 91.
  /// </summary>
  private void ComputeRenderPath(bool _bForce = false)
  {
    if (!m_bComputeRenderPath && !_bForce)
      return;

    GMAnimCurveChannel xchan = m_animCurve.channels[0];
    GMAnimCurveChannel ychan = m_animCurve.channels[1];

    GMAnimCurveChannelAdapter xa = xchan.adapter<GMAnimCurveChannelAdapter>();
    GMAnimCurveChannelAdapter ya = ychan.adapter<GMAnimCurveChannelAdapter>();

    List<Core.Utils.point> xpoints = xchan.adapter<GMAnimCurveChannelAdapter>().CurvePoints;
    List<Core.Utils.point> ypoints = ychan.adapter<GMAnimCurveChannelAdapter>().CurvePoints;

    int xi = 0;
    int yi = 0;

    int xcount = xchan.points.Count;
    int ycount = ychan.points.Count;

    m_pathPoints = new List<MPathPoint>(capacity: xcount + ycount);

    // merge the points of both channels by time, splitting the other channel where only one has a point

    while (xi < xcount && yi < ycount)
    {
      // The merge stops as soon as either channel runs out of keys.
      CurvePoint xpt = xchan.points[xi];
      CurvePoint ypt = ychan.points[yi];

      // Keys within 0.001 time units form one path point; otherwise the earlier key is used and
      // the other channel gets a split value at that time with index -1.
      float dif = xpt.x - ypt.x;

      MPathPoint mp = null;
      if (Math.Abs(dif) < 0.001f)
      {
        mp = new MPathPoint(xpt, ypt, xi, yi);
        xi++;
        yi++;
      }
      else if (dif < 0)
      {
        CurvePoint cpty = ychan.adapter<GMAnimCurveChannelAdapter>().CalculateSplitPoint(xpt.x);
        mp = new MPathPoint(xpt, cpty, xi, -1);
        xi++;
      }
      else
      {
        CurvePoint cptx = xa.CalculateSplitPoint(ypt.x);
        mp = new MPathPoint(cptx, ypt, -1, yi);
        yi++;
      }
      m_pathPoints.Add(mp);
    }

    m_bComputeRenderPath = false;

    // add interpolated fragments to the render path
    // also cache x and y vals

    int plen = m_pathPoints.Count;

    int iter = (m_animCurve.function == eAnimCurveType.Linear) ? 1 : ms_iterations;

    m_xvals = new List<float>(capacity: plen * iter + 1);
    m_yvals = new List<float>(capacity: plen * iter + 1);

    List<float> xvals = m_xvals;
    List<float> yvals = m_yvals;

    for (int ci = 0; ci < 2; ci++)
    {
      GMAnimCurveChannelAdapter chanAdapter = ((ci == 0) ? xchan : ychan).adapter<GMAnimCurveChannelAdapter>();
      List<float> vals = (ci == 0) ? xvals : yvals;

      List<Core.Utils.point> chanpoints = chanAdapter.CurvePoints;

      int pi = 0;
      for (int i = 0; i < plen - 1; i++)
      {
        MPathPoint mpt = m_pathPoints[i] as MPathPoint;
        MPathPoint mpt1 = m_pathPoints[i + 1] as MPathPoint;

        CurvePoint pt = (ci == 0) ? mpt.cptX : mpt.cptY;
        CurvePoint pt1 = (ci == 0) ? mpt1.cptX : mpt1.cptY;

        float ptvalue = pt.x;
        float ptvalue1 = pt1.x;

        vals.Add(pt.y);

        // pi is the start of the current key's span in the adapter's dense CurvePoints,
        // PointsPerSegment entries per key; at a split point it keeps the span of the channel's
        // previous real key.
        if (ci == 0 && mpt.XPtIndex != -1)
        {
          pi = mpt.XPtIndex * chanAdapter.PointsPerSegment;
        }
        else if (ci == 1 && mpt.YPtIndex != -1)
        {
          pi = mpt.YPtIndex * chanAdapter.PointsPerSegment;
        }

        for (int si = 1; si < iter; si++)
        {
          // ivalue is the time of sample si between the two path points.
          float f = si / (float)iter;

          float ivalue = (1 - f) * ptvalue + f * ptvalue1;

          // Binary search within the span for the dense point at or just before the sample time;
          // the loop ends when pMax is pMin + 1.
          int pMin = pi;
          int pMax = pMin + chanAdapter.PointsPerSegment + 1;
          int pMid = (pMin + pMax) >> 1;

          while (pMid != pMin)
          {
            if (chanpoints[pMid].x >= ivalue)
              pMax = pMid;
            else
              pMin = pMid;
            pMid = (pMin + pMax) >> 1;
          }

          float yvalue;
          // Past the last dense point or before the first, the value is held; otherwise it is
          // interpolated linearly between neighbours.
          if (pMid == chanpoints.Count - 1 || (pMid == 0 && chanpoints[0].x > ivalue))
          {
            yvalue = chanpoints[pMid].y;
          }
          else
          {
            float x0 = chanpoints[pMid].x;
            float x1 = chanpoints[pMid + 1].x;

            if (x1 > x0)
            {
              f = (ivalue - x0) / (x1 - x0);
              yvalue = (1 - f) * chanpoints[pMid].y + f * chanpoints[pMid + 1].y;
            }
            else
            {
              yvalue = chanpoints[pMid].y;
            }
          }

          vals.Add(yvalue);
        }
      }
      // The final path point is added once after the loop, giving the +1 in the count.
      MPathPoint last = m_pathPoints[plen - 1] as MPathPoint;
      CurvePoint lastvals = (ci == 0) ? last.cptX : last.cptY;
      vals.Add(lastvals.y);
    }

    // Bezier2D paths are drawn as a continuous textured line; other curve types get precomputed
    // dashes.
    if (m_animCurve.function != eAnimCurveType.Bezier2D)
    {
      m_dashedPoints = CreateDashedLine(DashLength);
    }
    else
    {
      m_dashedPoints = null;
    }
  }

  /// <summary>
  /// Walks the sampled polyline emitting the start and end of each dash, carrying the dash and gap
  /// pattern across vertices. dashEnd is the distance along the current segment where the next dash
  /// starts, and f is how much of the current dash remains.
  /// </summary>
  private List<Vector2> CreateDashedLine(int _dashLength)
  {
    List<Vector2> dvals = new List<Vector2>();

    int vallen = Math.Min(m_xvals.Count, m_yvals.Count);

    float f = _dashLength;
    bool bCut = false;
    float dashEnd = 0;
    Vector2 start = new Vector2(m_xvals[0], m_yvals[0]);
    for (int i = 1; i < vallen; i++)
    {
      Vector2 stop = new Vector2(m_xvals[i], m_yvals[i]);

      Vector2 d = stop - start;
      float len = d.LengthFast;
      Vector2 dn = d / len;

      while (dashEnd < len)
      {
        float dseg = f;
        // Example with dash length 6 on a 10-long segment: one dash from 0 to 6, then dashEnd is
        // 12; after the segment it is reduced by 10 to 2, so the next segment opens with a 2-unit
        // gap.
        if (dashEnd + dseg > len)
        {
          // cut off the segment beyond the end of the current part of the line
          dseg = len - dashEnd;
          bCut = true;
        }
        Vector2 p1 = start + dn * dashEnd;
        Vector2 p2 = p1 + dn * dseg;

        dvals.Add(p1);
        dvals.Add(p2);

        dashEnd += dseg + _dashLength;

        // advance at the end of the segment
        f -= dseg;

        if (f <= 0)
        {
          f = _dashLength;
        }
      }
      // When a dash was cut at the segment end, its remainder f starts at distance 0 on the next
      // segment.
      if (!bCut)
      {
        dashEnd -= len;
      }
      else
      {
        dashEnd = 0;
      }

      bCut = false;

      start = stop;
    }

    return dvals;
  }

  /// <summary>
  /// Sampled x and y positions of the path in path coordinates, rebuilt by ComputeRenderPath and
  /// shared by hit-testing and drawing.
  /// </summary>
  private List<float> m_xvals;
  private List<float> m_yvals;

  /// <summary>
  /// Outlines a square centred on the given point with the given line thickness.
  /// </summary>
  private void DrawBox(float _cx, float _cy, float _size, float _thickness, Core.Utils.Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
  {
    float left = _cx - _size * 0.5f;
    float top = _cy - _size * 0.5f;
    Scene.DrawBox(left, top, _size, _size, _colour, _builder, _thickness);
  }

  /// <summary>
  /// Rebuilds the path if flagged, then draws the line, the points, tangent handles for the last
  /// selected point and its neighbours in Bezier2D mode, and the insertion marker. Sizes are
  /// divided by the clip scale so they stay fixed on screen.
  /// </summary>
  public void ClientRender(TimeSpan _deltatime, rect _contentArea)
  {
    if (!ValidAnimCurve)
      return;

    float cx = m_panArea.Layout.ClipOffsetX;
    float cy = m_panArea.Layout.ClipOffsetY;
    float cscale = m_panArea.Layout.ClipScale;

    ComputeRenderPath();

    // Lists of different length cannot be paired into positions, so nothing is drawn.
    if (m_xvals.Count != m_yvals.Count)
      return;


    if (m_dashedPoints == null)
    {
      int vallen = m_xvals.Count;

      if (m_bThickLine)
      {
        PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, vallen * 6, "PolyLine").SetTexture1(m_texLine);
        rect uvrect = new rect(0, 0, m_texLine.width, m_texLine.height);

        Vector2[] points = new Vector2[vallen];
        for (int i = 0; i < vallen; i++)
          points[i] = new Vector2(m_xvals[i], m_yvals[i]);

        Scene.DrawPolyLineTextured(points, DashThickness / cscale, LineColour, uvrect, m_texLine, builder);
        builder.End();
      }
      else
      {
        PrimitiveBuilder<VertexFormatXYC> builder = new PrimitiveBuilder<VertexFormatXYC>(
          ePrimType.LineStrip, vallen + 1, "AnimCurveEditor::MotionPathDisplay");

        Colour linecol = LineColour;

        for (int i = 0; i < vallen; i++)
        {
          float x = m_xvals[i];
          float y = m_yvals[i];

          builder.AddXYC(x, y, linecol);
        }

        builder.End();
      }
    }
    else
    {
      PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList,
        m_dashedPoints.Count * 3, "DashedLine").SetTexture1(m_texLine);
      rect uvrect = new rect(0, 0, m_texLine.width, m_texLine.height);

      // m_dashedPoints holds a start and end point for each dash.
      Scene.DrawPolyLineTextured(m_dashedPoints, DashThickness / cscale, LineColour, uvrect, m_texLine, builder, 2);
      builder.End();
    }


    int ptCount = m_pathPoints.Count;

    bool bSelected = m_selectedPts.Any();
    int reftangPt = (bSelected) ? m_lastSelectedPt : -1;

    PrimitiveBuilder<VertexFormatXYC> lineBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, ptCount * 2, "AnimCurveEditor::MotionPathDisplay");
    PrimitiveBuilder<VertexFormatXYC> triBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, ptCount * 6, "AnimCurveEditor::MotionPathDisplay2");

    float size = PointSize.value / cscale;
    float thk = 1 / cscale;

    bool bBezier = (m_animCurve.function == eAnimCurveType.Bezier2D);

    for (int ci = 0; ci < ptCount; ci++)
    {
      MPathPoint mp = m_pathPoints[ci] as MPathPoint;
      CurvePoint xpt = mp.cptX;
      CurvePoint ypt = mp.cptY;

      bool selected = m_selectedPts.Contains(ci);
      bool mouseOver = MouseOverPtIndex == ci;
      Colour pointcol;
      // A hovered point uses PointColour; with no selection every point uses PointSelectColour;
      // otherwise selected points use it and the rest use PointColour.
      if (mouseOver)
        pointcol = PointColour;
      else if (!bSelected || selected)
        pointcol = PointSelectColour;
      else
        pointcol = PointColour;


      // Selected or hovered points are solid squares, hovered ones also outlined in the select
      // colour; other points are filled with the fill colour and outlined in pointcol.
      if (selected || mouseOver)
      {
        Scene.DrawQuad(xpt.y - size * 0.5f, ypt.y - size * 0.5f, size, size, pointcol, triBuilder);
        if (mouseOver)
          DrawBox(xpt.y, ypt.y, size, thk, PointSelectColour, triBuilder);
      }
      else
      {
        Scene.DrawQuad(xpt.y - size * 0.5f, ypt.y - size * 0.5f, size, size, PointFillColour, triBuilder);
        DrawBox(xpt.y, ypt.y, size, thk, pointcol, triBuilder);
      }
      if (bBezier && reftangPt != -1)
      {
        for (int ptIndex = 0; ptIndex < 2; ptIndex++)
        {
          if (ptIndex == 0 && ci == 0)
            continue;
          if (ptIndex == 1 && ci == ptCount - 1)
            continue;

          // Same rule as ShowTangent: both handles of the reference point, the left handle of the
          // next point and the right handle of the previous one.
          if (ci != reftangPt && !(ptIndex == 0 && ci == reftangPt + 1) && !(ptIndex == 1 && ci == reftangPt - 1))
            continue;

          // A hovered handle is highlighted; when its point's tangents are paired, both handles of
          // that point are.
          pointcol = (HandlePtIndex == ci && (m_handleTangentIndex == ptIndex || TangentsPaired(ci))) ? PointColour : PointSelectColour;

          float px = xpt.cptV(ptIndex);
          float py = ypt.cptV(ptIndex);

          Scene.DrawDiamond(px - size / 2f, py - size / 2, size, size, pointcol, triBuilder);
          // Line from the point to its handle.
          lineBuilder.AddXYC(xpt.y, ypt.y, pointcol);
          lineBuilder.AddXYC(px, py, pointcol);
        }
      }
    }

    lineBuilder.End();
    triBuilder.End();

    // Insert icon plus a small quad at the marker; the icon's font scale is also divided by the
    // clip scale.
    if (InsertPos != null)
    {
      float fontscale = 1 / m_panArea.Layout.ClipScale;
      m_insertIcon.Draw(InsertPos.x, InsertPos.y, true, PointSelectColour, fontscale);

      float size1 = InsertPointSize.value / cscale;
      Scene.DrawQuad(InsertPos.x - size1 * 0.5f, InsertPos.y - size1 * 0.5f, size1, size1, PointColour);
    }
  }
}
