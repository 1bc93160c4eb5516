/*
 * Lets the user build a chain of Bezier anchors on the image, shape it by dragging knots and
 * control points, preview it with the current brush and then draw it onto the image.
 * MouseInputDown adds or picks an anchor, and MouseInputOver drags its points. After each change
 * ConvertAnchorsToPoints and m_curve.ComputePoints rebuild m_points, the sampled polyline.
 * OnRender draws m_points into the editor preview when m_updated is set, and OnGuiRender draws the
 * handles. It also sets the static hit-test sizes that Anchor uses on the next mouse event. Before
 * each change AddUndo stores a copy of the anchor list for undo, and Commit draws or discards the
 * arc and then clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
  [ImageToolAttribute(100, ImageToolAttribute.eCategory.PRIMITIVES)]
  public sealed class ArcTool : BaseTool
  {
    /// <summary>
    /// Preference-backed colours and handle size for the tool's on-screen handles. The constructor
    /// supplies the defaults, and SetupPreferences registers the type and reloads it.
    /// </summary>
    public class ArcToolSettings
    {
      public ArcToolSettings()
      {
        KnotColour = new Colour(Colour.Red);
        ControlPointColour = new Colour(Colour.Red);
        ControlLineColour = new Colour(Colour.Cyan);
        SelectedColour = new Colour(Colour.Green);
        PointSize = 10;
      }

      [Prefs("cloud.Image Editor.Tools.Arc.knotcolour", "Colour of Knots", "arctool_colourofknots", ePrefType.colour)]
      public Colour KnotColour { get; set; }

      [Prefs("cloud.Image Editor.Tools.Arc.controlpointcolour", "Colour of Control Points", "arctool_colourofcontrolpoints", ePrefType.colour)]
      public Colour ControlPointColour { get; set; }

      [Prefs("cloud.Image Editor.Tools.Arc.controllinecolour", "Colour of Control Lines", "arctool_colourofcontrollines", ePrefType.colour)]
      public Colour ControlLineColour { get; set; }

      [Prefs("cloud.Image Editor.Tools.Arc.selectioncolour", "Colour of Selected Points", "arctool_colourofselectedpoints", ePrefType.colour)]
      public Colour SelectedColour { get; set; }

      [Prefs("cloud.Image Editor.Tools.Arc.knotsize", "Size of Points", "arctool_sizeofpoints", ePrefType.text_int, 1, 256)]
      public int PointSize { get; set; }

      public delegate void SettingsChanged();

      public WeakEventStruct<SettingsChanged> OnChange = new WeakEventStruct<SettingsChanged>();
    };
    
    /// <summary>
    /// Bezier curve rebuilt from m_anchors. Its sampled output goes into m_points, which OnRender
    /// and Commit draw as line segments between consecutive entries.
    /// </summary>
    private Curve m_curve = new Curve();
    private List<point> m_points = new List<point>();
    /// <summary>
    /// Anchors in drawing order. The first one starts the curve and the last one ends it.
    /// </summary>
    private List<Anchor> m_anchors = new List<Anchor>();
    /// <summary>
    /// Says which of an anchor's three points a hit test matched.
    /// </summary>
    public enum Point { POINT_NONE, POINT_CP_A, POINT_CP_B, POINT_KNOT };

    private enum Stage { STAGE_NONE, STAGE_PATH, STAGE_MOVE };

    /// <summary>
    /// One knot with control point A, which shapes the segment coming into the knot, and control
    /// point B, which shapes the segment leaving it. ConvertAnchorsToPoints uses them in that
    /// order.
    /// </summary>
    private class Anchor
    {
      /// <summary>
      /// All three points start on the click position. Each is its own copy, so dragging one does
      /// not drag the others.
      /// </summary>
      public Anchor(ipoint _point)
      {
        m_cpA = new ipoint(_point);
        m_knot = new ipoint(_point);
        m_cpB = new ipoint(_point);
      }

      /// <summary>
      /// Copy constructor used for undo snapshots. When _rhs is null, all three points stay null.
      /// </summary>
      public Anchor(Anchor _rhs)
      {
        if (null == _rhs)
        {
          return;
        }

        m_cpA = new ipoint(_rhs.m_cpA);
        m_knot = new ipoint(_rhs.m_knot);
        m_cpB = new ipoint(_rhs.m_cpB);
      }

      public List<ipoint> GetPoints()
      {
        return new List<ipoint> { m_cpA, m_knot, m_cpB };
      }

      /// <summary>
      /// Hit test of a stored point _b against a box around the cursor _a. The box reaches
      /// m_pointSize to either side, plus m_offset on the high side. Example: with m_pointSize 5,
      /// m_offset 1 and _a.x 100, _b.x matches from 96 to 105, which is a span of 10 pixels.
      /// </summary>
      private bool IsPointAInPointB(ipoint _a, ipoint _b)
      {
        ipoint pointB = _a;
        if (_b.x < _a.x && _b.y < _a.y)
        {
          pointB = _b;
        }

        if (_a.x - m_pointSize < _b.x && _a.x + m_pointSize + m_offset > _b.x
          && _a.y - m_pointSize < _b.y && pointB.y + m_pointSize + m_offset > _b.y)
        {
          return true;
        }

        return false;
      }

      /// <summary>
      /// Returns the stored ipoint itself, so callers can compare it with m_selectedPoint or move
      /// it. With no wanted type the knot is tested first, so a new anchor, whose three points
      /// coincide, yields the knot. When a wanted type misses, null is returned and _type keeps the
      /// wanted value.
      /// </summary>
      public ipoint SelectPoint(ipoint _point, out Point _type, Point _wanted = Point.POINT_NONE)
      {
        _type = _wanted;
        // choose for me
        if (Point.POINT_NONE == _wanted)
        {
          // which one is the closest.
          if (IsPointAInPointB(_point, m_knot))
          {
            _type = Point.POINT_KNOT;
            return m_knot;
          }
          else if (IsPointAInPointB(_point, m_cpA))
          {
            _type = Point.POINT_CP_A;
            return m_cpA;
          }
          else if (IsPointAInPointB(_point, m_cpB))
          {
            _type = Point.POINT_CP_B;
            return m_cpB;
          }
          else
          {
            _type = Point.POINT_NONE;
            return null;
          }
        }

        switch (_wanted)
        {
          case Point.POINT_KNOT:
            if (IsPointAInPointB(_point, m_knot))
            {
              _type = Point.POINT_KNOT;
              return m_knot;
            }
            break;
          case Point.POINT_CP_A:
            if (IsPointAInPointB(_point, m_cpA))
            {
              _type = Point.POINT_CP_A;
              return m_cpA;
            }
            break;
          case Point.POINT_CP_B:
            if (IsPointAInPointB(_point, m_cpB))
            {
              _type = Point.POINT_CP_B;
              return m_cpB;
            }
            break;
        }

        return null;
      }

      /// <summary>
      /// A hit on a control point folds it back onto the knot and keeps the anchor, returning
      /// false. A hit on the knot removes the anchor's three points from _list and returns true so
      /// the caller drops the anchor. A miss returns false.
      /// </summary>
      public bool DeletePoint(ipoint _point, List<point> _list)
      {
        Point point;
        // choose for me
        SelectPoint(_point, out point, Point.POINT_NONE);
        //mouse position is on control point A
        if (Point.POINT_CP_A == point)
        {
          m_cpA.x = m_knot.x; m_cpA.y = m_knot.y;
          return false;
        }
        else if (Point.POINT_CP_B == point)
        {
          m_cpB.x = m_knot.x; m_cpB.y = m_knot.y; return false;
        }
        else if (Point.POINT_KNOT == point)
        {
          if (0 < _list.Count)
          {
            _list.Remove(m_cpA);
            _list.Remove(m_knot);
            _list.Remove(m_cpB);
          }
          return true;
        }

        return false;
      }

      /// <summary>
      /// Moves all three points by the floored vector, so the handles keep their shape. Example:
      /// (2.7, -1.2) becomes (2, -2). Returns a copy of the knot as it was before the move.
      /// </summary>
      public ipoint KnotMove(Vector2 _vec)
      {
        var old = new ipoint(m_knot);
        var vec = new ipoint((int)System.Math.Floor(_vec.X), (int)System.Math.Floor(_vec.Y));
        m_cpA = m_cpA + vec;
        m_knot = m_knot + vec;
        m_cpB = m_cpB + vec;
        return old;
      }

      /// <summary>
      /// Replaces control point A with the given instance and returns a copy of the old one.
      /// </summary>
      public ipoint CPAMove(ipoint _point)
      {
        var old = new ipoint(m_cpA);
        m_cpA = _point;
        return old;
      }

      /// <summary>
      /// Replaces control point B with the given instance and returns a copy of the old one.
      /// </summary>
      public ipoint CPBMove(ipoint _point)
      {
        var old = new ipoint(m_cpB);
        m_cpB = _point;
        return old;
      }

      public ipoint m_cpA;
      public ipoint m_knot;
      public ipoint m_cpB;

      /// <summary>
      /// Shared by every anchor and set from OnGuiRender, so hit tests use the zoom of the last GUI
      /// render. Example: PointSize 10 at scale 2 gives ceil(2.5) = 3, and m_offset 0 because 6 is
      /// not 10.
      /// </summary>
      public static int m_pointSize;
      public static int m_offset;
    };

    bool m_isCtrlDown = false;
    bool m_isShiftDown = false;
    bool m_isAltDown = false;
    /// <summary>
    /// Set by a ctrl-click on the first anchor. While it is set, clicks never add anchors. Commit
    /// resets it.
    /// </summary>
    bool m_isClosed = false;
    bool m_mouseDown = false;
    int m_brushIndex = 0;
    Point m_point = Point.POINT_NONE;
    /// <summary>
    /// True while a drag pulls the two control points out of a knot symmetrically. False while a
    /// drag moves an existing point by increments.
    /// </summary>
    bool m_isNewAnchor = false;
    /// <summary>
    /// Makes sure each drag records one undo snapshot. MouseInputUp resets it.
    /// </summary>
    bool m_beginMove = false;

    /// <summary>
    /// Copies of the anchor list kept in step with the Guid actions registered in m_undoActions.
    /// UndoManager calls back into PerformUndo and PerformRedo.
    /// </summary>
    private Stack<List<Anchor>> m_anchorUndo = new Stack<List<Anchor>>();
    private Stack<List<Anchor>> m_anchorRedo = new Stack<List<Anchor>>();

    Anchor m_anchorCopy = null;
    Anchor m_currentAnchor = null;

    BitmapBrush m_outlineBrush = null;
    BitmapBrush m_previewBrush = null;
    int m_halfBrushWidth = 0;
    int m_halfBrushHeight = 0;
    ipoint m_selectedPoint = null;
    ipoint m_lastMousePos = new ipoint();
    ipoint m_clickDownPos = new ipoint();
    /// <summary>
    /// Sample count passed to ComputePoints. The quality slider sets it and keeps it at 1 or more.
    /// </summary>
    int m_iterations = 10;
    /// <summary>
    /// OnRender redraws the preview only while this is set, and clears it afterwards.
    /// </summary>
    bool m_updated = false;
    ContextMenu m_contextMenu = null;

    private List<Guid> m_undoActions = new List<Guid>();

    /// <summary>
    /// Static, so all instances share one settings object. SetupPreferences loads it only once.
    /// </summary>
    private static ArcToolSettings m_PrefSettings = null;
    protected override string HotkeyName => "Select Arc Tool";

    public override string LocalisedName
    {
      get { return "ImageEditor_Tool_Arc"; }
    }

    public override string IconFile
    {
      get { return "icon_IE_arc.png"; }
    }

    /// <summary>
    /// Returns a localisation key plus the captions of the two control-point hotkeys as format
    /// arguments. A caption is null when its hotkey name is not found.
    /// </summary>
    override public string GetInfoMessage(ref string[] _retLocArgs)
    {
      var hotkey1 = KeyboardShortcutManager.GetHotkeyByName("Arc Tool Move Control Point")?.Caption;
      var hotkey2 = KeyboardShortcutManager.GetHotkeyByName("Arc Tool Move Control Point Alt")?.Caption;

      _retLocArgs = new string[] { hotkey1, hotkey2};
      return "ImageEditor_ArcTool_Info";
    }

    public override string ToolCursor
    {
      get { return "NEW_arc"; }
    }

    public override bool UsesBrush => true;

    public override bool AllowSecondaryTool => false;

    public override bool StopAnimOnEdit => true;

    public override bool DisablePinchToZoomOnUse => true;

    /// <summary>
    /// The null check makes registration and the change subscription happen once. After that, any
    /// changed preference key containing the tool's prefix reloads the settings.
    /// </summary>
    public override void SetupPreferences()
    {
      if (null == m_PrefSettings)
      {
        PreferencesManager.Register(typeof(ArcToolSettings));
        m_PrefSettings = PreferencesManager.Get<ArcToolSettings>();

        PreferencesManager.OnChange.DoEveryTime(
           (List<string> _changes) =>
           {
             if (_changes.Any((_pref) => _pref.Contains("Image Editor.Tools.Arc")))
             {
               m_PrefSettings = PreferencesManager.Get<ArcToolSettings>();
             }
           });
      }
    }

    /// <summary>
    /// Get the configuration gadget to be shown above the tool box.
    /// </summary>
    /// <returns>The settings object for this tool.</returns>
    public override SolbeTec.GUI.GUIBase GetSettingsGadget(ModulePackage _modulePackage)
    {
      return CreateSettingsPanel(_modulePackage);
    }

    /// <summary>
    /// Uses the first element of the named layout as the panel. When a slider drag ends, the new
    /// value is clamped to at least 1 and the curve is rebuilt so the preview follows.
    /// </summary>
    private GUIBase CreateSettingsPanel(ModulePackage _package)
    {
      GUIBase settings = (((_package.WindowManager.CreateLayout("Tool_Settings_ArcTool")[0]) as GUIBase));
      var quality = settings.FindGadget<Slider>("quality_slider");
      quality.SliderValue = (float)m_iterations;
      quality.OnSliderChangeComplete.DoEveryTime((_newVal) =>
      {
        m_iterations = (int)_newVal;
        if (1 > m_iterations)
        {
          m_iterations = 1;
        }

        ConvertAnchorsToPoints();
        m_points = m_curve.ComputePoints(m_iterations, true);
      });
      return settings;
    }

    /// <summary>
    /// Creates the context menu whose delete entry calls DeletePointUnderMouse. MouseInputOver and
    /// MouseInputUp read m_contextMenu, so Activate has to run before mouse input arrives.
    /// </summary>
    override public bool Activate(int _mode)
    {
      m_curve.SetType(CurveType.Bezier);

      m_contextMenu = new ContextMenu();
      m_contextMenu.AddLocalisedEntry("SplineEditor_DeletePoints", string.Empty, null, new ButtonClick(DeletePointUnderMouse));

      return false;
    }

    override public void OnBrushUpdated()
    {
      CreateBrush();
      m_updated = true;
    }

    /// <summary>
    /// Keeps the colour index so CreateBrush picks the matching brush and draw colour.
    /// </summary>
    override public void OnColourUpdated(Colour _colour, int _index)
    {
      m_brushIndex = _index;
      CreateBrush();
      m_updated = true;
    }

    /// <summary>
    /// True as soon as one anchor has been converted into the curve.
    /// </summary>
    override public bool CommitWaiting()
    {
      return 0 < m_curve.Count;
    }

    override public void CommitChanges()
    {
      ApplyChanges(true);
    }

    override public void DiscardChanges()
    {
      ApplyChanges(false);
    }

    private void ApplyChanges(bool _bApply)
    {
      Commit(_bApply);
    }

    /// <summary>
    /// Commits or discards through Commit, then releases the menu and resets the modifier flags and
    /// outline brush.
    /// </summary>
    override public EditResult Deactivate(bool _writeChanges)
    {
      Commit(_writeChanges);

      m_contextMenu.Destroy();
      m_contextMenu = null;

      m_isAltDown = false;
      m_isCtrlDown = false;
      m_isShiftDown = false;
      m_outlineBrush = null;
      return null;
    }

    /// <summary>
    /// The snapshot is taken before the add, so undo removes the new anchor. The new anchor becomes
    /// current and its knot is selected, leaving m_point as POINT_KNOT.
    /// </summary>
    private void AddPoint(ipoint _point)
    {
      Anchor anchor = new Anchor(_point);
      AddUndo("Arc anchor added");
      m_anchors.Add(anchor);

      m_currentAnchor = anchor;
      m_selectedPoint = anchor.SelectPoint(_point, out m_point);
      m_updated = true;
    }

    /// <summary>
    /// Builds the Bezier control list from the anchors. Middle knots appear twice, so each segment
    /// has its own start and end. Example with anchors A, B and C: A.knot, A.cpB, B.cpA, B.knot,
    /// B.knot, B.cpB, C.cpA, C.knot, which is two four-point segments. A single anchor takes the
    /// first branch and gives only its knot and cpB.
    /// </summary>
    private void ConvertAnchorsToPoints()
    {
      List<ipoint> tmpList = new List<ipoint>();
      int anchorCount = m_anchors.Count;
      m_curve.Clear();
      for (int i = 0; i < anchorCount; ++i)
      {
        if (0 == i)
        {
          tmpList.Add(m_anchors[i].m_knot);
          tmpList.Add(m_anchors[i].m_cpB);
        }
        else if (anchorCount > (i + 1))
        {
          tmpList.Add(m_anchors[i].m_cpA);
          tmpList.Add(m_anchors[i].m_knot);
          tmpList.Add(m_anchors[i].m_knot);
          tmpList.Add(m_anchors[i].m_cpB);
        }
        else
        {
          tmpList.Add(m_anchors[i].m_cpA);
          tmpList.Add(m_anchors[i].m_knot);
        }

        // The curve is rebuilt on every pass of the loop. Only the last pass, which has the
        // complete list, leaves its result. With no anchors the curve is cleared before the loop
        // and stays empty.
        m_curve.Clear();
        m_curve.AddPoints(tmpList);
      }

      m_updated = true;
    }

    /// <summary>
    /// The first anchor in list order with a hit wins. Every call overwrites m_point, so on a miss
    /// m_point ends as POINT_NONE. m_currentAnchor changes only on a hit.
    /// </summary>
    private Anchor FindAnchor(ipoint _point, out ipoint _selected)
    {
      _selected = null;
      foreach (Anchor anchor in m_anchors)
      {
        _selected = anchor.SelectPoint(_point, out m_point);

        if (null != _selected)
        {
          m_currentAnchor = anchor;
          return anchor;
        }
      }

      return null;
    }

    private Anchor FindAnchor(Anchor _anchor)
    {
      foreach (Anchor anchor in m_anchors)
      {
        if (anchor.m_cpA == _anchor.m_cpA && anchor.m_knot == _anchor.m_knot && anchor.m_cpB == _anchor.m_cpB)
        {
          return anchor;
        }
      }

      return null;
    }

    /// <summary>
    /// The anchor is removed only when the knot itself was hit. A hit on a control point only folds
    /// that point back onto the knot. Either way the curve is rebuilt.
    /// </summary>
    private void DeletePoint(ipoint _point)
    {
      Anchor anchor = FindAnchor(_point, out m_selectedPoint);

      if (null == m_selectedPoint)
      {
        return;
      }

      // The undo snapshot is taken before the anchor or the anchor list is changed.
      AddUndo("Arc anchor deleted");
      int toRemove = 0;
      if (anchor.DeletePoint(m_selectedPoint, m_points))
      {
        toRemove = 0;
        for (; toRemove < m_anchors.Count; ++toRemove)
        {
          //find the corresponding anchor 
          if (m_anchors[toRemove] == anchor)
          {
            m_anchors.Remove(anchor);
            break;
          }
        }
      }

      ConvertAnchorsToPoints();
      m_points = m_curve.ComputePoints(m_iterations, true);
    }

    /// <summary>
    /// Updates the hover selection. On a miss both the current anchor and the selected point become
    /// null.
    /// </summary>
    private ipoint SelectPoint(ipoint _point)
    {
      m_currentAnchor = FindAnchor(_point, out m_selectedPoint);
      return m_selectedPoint;
    }

    /// <summary>
    /// Called by the context menu entry and by a ctrl+shift drag. It acts on whatever point hover
    /// or a click last selected.
    /// </summary>
    public void DeletePointUnderMouse()
    {
      if (null != m_selectedPoint)
      {
        DeletePoint(m_selectedPoint);
      }
    }

    /// <summary>
    /// Keys are polled by hotkey name on every mouse event, so the field names stand for those
    /// bindings and not for fixed keys.
    /// </summary>
    private void CheckControlKeys()
    {
      m_isCtrlDown = SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Arc Tool Move Control Point");
      m_isAltDown = SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Arc Tool Move Control Point Alt");
      m_isShiftDown = SolbeTec.KeyboardShortcuts.Hotkey.IsPressed("Snap Tool Modifier");
    }

    /// <summary>
    /// Limits the drag from m_clickDownPos to an axis or a 45-degree diagonal. Example: click at
    /// (100,100) and cursor at (110,104) give y 110, then y drops back to 100 because 4 &lt; 5, so
    /// the result is (10,0). A cursor at (110,108) gives (10,10). _point is changed in place, so
    /// the caller's position takes the snapped value.
    /// </summary>
    private ipoint SnapVector(Vector2 _vec, ipoint _point)
    {
      ipoint ret = new ipoint();
      //which one is greater
      if (System.Math.Abs(_vec.X) < System.Math.Abs(_vec.Y))
      {
        _point.x = (int)System.Math.Floor((m_clickDownPos.x + (System.Math.Sign(_vec.X) * System.Math.Abs(_vec.Y))));
      }
      else
      {
        _point.y = (int)(System.Math.Floor((m_clickDownPos.y + (System.Math.Sign(_vec.Y) * System.Math.Abs(_vec.X)))));
      }

      //if half the size of one dimension is still bigger than the value of the smaller, snap to 0.
      if (System.Math.Abs(_vec.X) < System.Math.Abs((_point.x - m_clickDownPos.x) / 2))
      {
        _point.x = m_clickDownPos.x;
      }

      if (System.Math.Abs(_vec.Y) < System.Math.Abs((_point.y - m_clickDownPos.y) / 2))
      {
        _point.y = m_clickDownPos.y;
      }

      _vec.X = (_point.x - m_clickDownPos.x);
      _vec.Y = (_point.y - m_clickDownPos.y);
      ret.x = (int)System.Math.Floor(_vec.X);
      ret.y = (int)System.Math.Floor(_vec.Y);
      return ret;
    }

    /// <summary>
    /// Which branch runs depends on hover. MouseInputOver already set m_selectedPoint when the
    /// cursor rested on a point before the press.
    /// </summary>
    public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
    {
      CheckControlKeys();
      ipoint cur = new ipoint((int)System.Math.Floor(_px), (int)System.Math.Floor(_py));

      // Nothing hovered, no alt and an open arc: close on the first anchor, add a new anchor, or,
      // with ctrl, try to select.
      if (null == m_selectedPoint && !m_isAltDown && !m_isClosed)
      {
        //user wants to close the arc
        if (m_isCtrlDown && 0 < m_anchors.Count && m_anchors.First() == FindAnchor(cur, out m_selectedPoint))
        {
          cur = m_selectedPoint;
          m_isClosed = true;
        }
        else
        {
          if (!m_isCtrlDown)
          {
            AddPoint(cur);
            m_isNewAnchor = true;
          }
          else
          {
            SelectPoint(cur);
            m_isNewAnchor = false;
          }
        }
      }
      else
      {
        // A point was hovered, alt is held or the arc is closed: select under the cursor. With
        // button index 1 the menu opens and the method returns before any drag state is set.
        SelectPoint(cur);
        if (null != m_selectedPoint)
        {
          if (1 == _buttonIndex)
          {
            m_editor.ShowContextMenu(m_contextMenu);
            return null;
          }
        }

        m_isNewAnchor = false;
      }

      m_mouseDown = true;
      // The click position is the origin for SnapVector and for the new-anchor undo check.
      m_clickDownPos = new ipoint(cur);
      m_anchorCopy = new Anchor(m_currentAnchor);
      m_brushIndex = _buttonIndex;

      m_editor.PreviewBegin(false);
      CreateBrush();
      OnBeginUse(this);
      return null;
    }

    /// <summary>
    /// The preview brush copies the outline brush, with alpha taken from the draw colour minus 1
    /// and clamped to 0..128. Example: alpha 255 gives 128 and alpha 0 gives 0. The half sizes
    /// widen the bounds in CalcArcBounds.
    /// </summary>
    private void CreateBrush()
    {
      m_outlineBrush = m_editor.GetBrush(m_brushIndex);
      Bitmap32 preview = new Bitmap32(m_outlineBrush.Width, m_outlineBrush.Height);
      int alpha = System.Math.Max(0, System.Math.Min(m_editor.GetDrawColour(m_brushIndex).alpha - 1, 128));

      // create some slight editing preview only.
      // we don't let the user see what the results will be on the actual image till they're done.
      preview.CopyFrom(m_outlineBrush.Bitmap);
      preview.SetAlpha(255, alpha);
      preview.Invert(true);
      preview.SetAlpha(255, alpha);
      preview.Invert(true);
      m_previewBrush = new BitmapBrush(m_outlineBrush.Width, m_outlineBrush.Height, preview.Data);
      m_halfBrushWidth = m_outlineBrush.Width / 2;
      m_halfBrushHeight = m_outlineBrush.Height / 2;
    }

    public override EditResult MouseInputOver(float _px, float _py, object _params = null)
    {
      int px = (int)System.Math.Floor(_px);
      int py = (int)System.Math.Floor(_py);
      CheckControlKeys();
      ipoint cur = new ipoint(px, py);

      // Dragging a selected point. Otherwise the hover selection is only refreshed.
      if (m_mouseDown && null != m_selectedPoint)
      {
        //user has clicked on a control point and pressed both ctrl and shift it's time to delete this point
        if (m_isCtrlDown && m_isShiftDown)
        {
          DeletePointUnderMouse();
          return null;
        }

        // Shift while dragging an existing anchor's knot folds both control points onto the knot
        // and switches to the symmetric pull, starting again from that knot.
        if (!m_isNewAnchor && m_isShiftDown)
        {
          Point ptType;
          ipoint selected = m_currentAnchor.SelectPoint(cur, out ptType, Point.POINT_KNOT);
          if (m_selectedPoint == selected)
          {
            m_isNewAnchor = true;
            m_clickDownPos = new ipoint(selected);
            m_point = Point.POINT_KNOT;
            m_selectedPoint = new ipoint(m_currentAnchor.m_knot);
            m_currentAnchor.CPAMove(new ipoint(m_currentAnchor.m_knot));
            m_currentAnchor.CPBMove(new ipoint(m_currentAnchor.m_knot));
          }
        }

        if (m_isNewAnchor)
        {
          //user has clicked on the new anchor knot
          if (Point.POINT_KNOT == m_point)
          {
            // The vector runs from the knot to the cursor and is not incremental. Control point A
            // goes to the knot minus it and B to the knot plus it. Example: knot (50,50) and
            // cursor (60,55) give A at (40,45) and B at (60,55).
            Vector2 vec = new Vector2((float)(cur.x - m_selectedPoint.x), (float)(cur.y - m_selectedPoint.y));
            ipoint vecPoint = new ipoint((int)System.Math.Floor(vec.X), (int)System.Math.Floor(vec.Y));
            if (0.0f < vec.Length && !m_beginMove)
            {
              // Undo is recorded once the previous event's position differs from the click
              // position, and m_beginMove then stops any further snapshot in this drag.
              if ((m_clickDownPos.x != m_lastMousePos.x || m_clickDownPos.y != m_lastMousePos.y))
              {
                AddUndo("Arc point moved");
                m_beginMove = true;
              }
            }

            if (m_isShiftDown)
            {
              vecPoint = SnapVector(vec, cur);
            }

            m_currentAnchor.CPAMove(new ipoint(m_selectedPoint - vecPoint));
            m_currentAnchor.CPBMove(new ipoint(m_selectedPoint + vecPoint));

            ConvertAnchorsToPoints();
            m_points = m_curve.ComputePoints(m_iterations, true);
          }
        }
        //user is moving an existing anchor
        else
        {
          // Existing points move by the step since the last event, not by the total offset from
          // the click.
          Vector2 vec = new Vector2((float)(cur.x - m_lastMousePos.x), (float)(cur.y - m_lastMousePos.y));
          ipoint vecPoint = new ipoint((int)System.Math.Floor(vec.X), (int)System.Math.Floor(vec.Y));
          if (0.0f < vec.Length && !m_beginMove)
          {
            AddUndo("Arc point moved");
            m_beginMove = true;
          }

          if (Point.POINT_KNOT == m_point)
          {
            // With alt, B is tried before A at the last cursor position. Ctrl tries A first. This
            // way a control point that still sits on its knot can be pulled out to a chosen side.
            // If neither is hit, the selection is dropped and the drag stops moving.
            if (m_isAltDown)
            {
              //move the anchor with the other control point
              if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_B))
              {
                m_currentAnchor.CPBMove(m_selectedPoint + vecPoint);
                m_selectedPoint = m_currentAnchor.m_cpB;
              }
              else if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_A))
              {
                m_currentAnchor.CPAMove(m_selectedPoint + vecPoint);
                m_selectedPoint = m_currentAnchor.m_cpA;
              }
              else
              {
                m_selectedPoint = null;
              }
            }
            else if (m_isCtrlDown)
            {
              //move control point by itself
              if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_A))
              {
                m_currentAnchor.CPAMove(m_selectedPoint + vecPoint);
                m_selectedPoint = m_currentAnchor.m_cpA;
              }
              else if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_B))
              {
                m_currentAnchor.CPBMove(m_selectedPoint + vecPoint);
                m_selectedPoint = m_currentAnchor.m_cpB;
              }
              else
              {
                m_selectedPoint = null;
              }
            }
            else
            {
              // With no modifier the whole anchor moves and the selection follows the knot's
              // current instance.
              m_currentAnchor.KnotMove(vec);
              m_selectedPoint = m_currentAnchor.m_knot;
            }
          }
          else if (Point.POINT_CP_A == m_point)
          {
            m_currentAnchor.CPAMove(m_selectedPoint + vecPoint);
            m_selectedPoint = m_currentAnchor.m_cpA;
          }

          else if (Point.POINT_CP_B == m_point)
          {
            m_currentAnchor.CPBMove(m_selectedPoint + vecPoint);
            m_selectedPoint = m_currentAnchor.m_cpB;
          }
          ConvertAnchorsToPoints();
          m_points = m_curve.ComputePoints(m_iterations, true);
        }
      }
      else if (!m_contextMenu.HasFocus)
      {
        SelectPoint(cur);
      }

      // Stored after every event because the incremental moves above measure from it.
      m_lastMousePos = new ipoint(cur);
      return null;
    }

    /// <summary>
    /// While the menu has focus the release is ignored, so m_selectedPoint survives until the
    /// menu's delete entry uses it.
    /// </summary>
    public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
    {
      if (m_contextMenu.HasFocus)
      {
        return null;
      }
      m_updated = true;
      m_selectedPoint = null;
      m_mouseDown = false;
      m_beginMove = false;
      OnEndUse(this);

      return null;
    }

    /// <summary>
    /// Draws a segment between each pair of neighbouring points, so fewer than two points draw
    /// nothing. Only the arc's bounds are refreshed.
    /// </summary>
    public override void OnRender(rect _contentArea)
    {
      if (!m_updated || null == m_previewBrush || null == m_outlineBrush)
      {
        return;
      }

      Bitmap32 brush;
      brush = m_outlineBrush.Bitmap;

      m_editor.PreviewUpdateBegin(true);
      for (int i = 0; i < (m_points.Count - 1); ++i)
      {
        m_editor.PreviewImage.DrawLine(new ipoint(m_points[i]), new ipoint(m_points[i + 1]), brush, null, null, true);
      }

      //update just the area of the bounds of the arc.
      irect bounds = CalcArcBounds();

      m_editor.PreviewUpdateEnd(bounds);

      m_updated = false;
    }

    /// <summary>
    /// Merges a brush-sized box around every sampled point. Example: a 9x5 brush gives half sizes 4
    /// and 2, so point (20,30) adds the box from (16,28) to (25,33). With no points an empty irect
    /// is returned.
    /// </summary>
    private irect CalcArcBounds()
    {
      int iHalfWidth = m_halfBrushWidth;
      int iHalfHeight = m_halfBrushHeight;

      irect retRect = null;
      //just imagine a rectangle over each point in the arc.
      // we then merge all the rectangles into one
      foreach (point pt in m_points)
      {
        irect rect = new irect((int)pt.x - iHalfWidth, (int)pt.y - iHalfHeight,
                               (int)pt.x + iHalfWidth + 1, (int)pt.y + iHalfHeight + 1);
        retRect = retRect != null ? ImageUtils.MergeRects(retRect, rect) : rect;
      }

      if (null == retRect)
      {
        retRect = new irect();
      }
      return retRect;
    }

    public override void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale)
    {
      // These values are written before any hit test uses them, and they convert the preference
      // size from screen pixels into image pixels at the current zoom.
      Anchor.m_pointSize = (int)System.Math.Ceiling((m_PrefSettings.PointSize / 2.0f) / _scale);
      Anchor.m_offset = ((Anchor.m_pointSize * 2) == m_PrefSettings.PointSize) ? 1 : 0;
      foreach (Anchor anchor in m_anchors)
      {
        List<ipoint> points = anchor.GetPoints();
        // GetPoints returns cpA, knot and cpB, so index 1 is the knot.
        DrawControlPoint(points[0], m_selectedPoint == points[0], _scale);
        DrawControlPoint(points[2], m_selectedPoint == points[2], _scale);
        DrawKnot(points[1], m_selectedPoint == points[1], _scale);
        DrawControlLine(points[0], points[1]);
        DrawControlLine(points[2], points[1]);
      }
    }

    /// <summary>
    /// The tool's undo actions and snapshots are discarded because the anchors they restore are
    /// cleared at the end. Bounds are taken before m_points is cleared. When writing, the line is
    /// redrawn with the selection mask and committed over those bounds.
    /// </summary>
    public void Commit(bool _writeChanges = true)
    {
      UndoManager.DiscardActions(m_undoActions);
      m_undoActions.Clear();
      m_anchorUndo.Clear();
      m_anchorRedo.Clear();

      irect bounds = new irect();
      bounds = CalcArcBounds();
      m_editor.PreviewUpdateEnd(bounds);

      //move the current preview onto the image.
      if (_writeChanges)
      {
        m_editor.PreviewUpdateBegin(true);
        for (int i = 0; i < (m_points.Count - 1); ++i)
        {
          m_editor.PreviewImage.DrawLine(new ipoint(m_points[i]), new ipoint(m_points[i + 1]), m_outlineBrush.Bitmap, null, m_editor.SelectionMask, true);
        }

        m_editor.PreviewUpdateEnd(bounds);

        m_editor.CommitBitmapEdit(bounds);
      }

      m_editor.PreviewEnd(_writeChanges);
      m_isClosed = false;
      m_curve.Clear();
      m_anchors.Clear();
      m_points.Clear();
    }

    /// <summary>
    /// The half-pixel offset puts both line ends on pixel centres.
    /// </summary>
    private void DrawControlLine(ipoint a, ipoint b)
    {
      Colour colour = m_PrefSettings.ControlLineColour;
      PrimitiveBuilder<VertexFormatXYC> points = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 2, "ArcTool::DrawControlLine");
      float offset = 0.5f;
      points.AddXYC(a.x + offset, a.y + offset, colour);
      points.AddXYC(b.x + offset, b.y + offset, colour);
      points.End();
    }

    /// <summary>
    /// Eight vertices make the four edges of a square outline as a line list. Size is PointSize
    /// over the zoom scale, at least 1. Example: PointSize 10 at scale 1 gives offset -4.5, so the
    /// square runs from x-4.5 to x+5.5.
    /// </summary>
    private void DrawControlPoint(ipoint point, bool isSelected = false, float _scale = 1.0f)
    {
      PrimitiveBuilder<VertexFormatXYC> points = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 6, "ArcTool::DrawControlPoint");
      Colour pointColour = isSelected ? m_PrefSettings.SelectedColour : m_PrefSettings.ControlPointColour;
      float size = m_PrefSettings.PointSize / _scale;
      size = System.Math.Max(1, size);
      float offset = (0.5f - (size / 2));

      points.AddXYC(point.x + offset, point.y + offset, pointColour);
      points.AddXYC(point.x + offset + size, point.y + offset, pointColour);
      points.AddXYC(point.x + offset + size, point.y + offset, pointColour);
      points.AddXYC(point.x + offset + size, point.y + offset + size, pointColour);
      points.AddXYC(point.x + offset + size, point.y + offset + size, pointColour);
      points.AddXYC(point.x + offset, point.y + offset + size, pointColour);
      points.AddXYC(point.x + offset, point.y + offset + size, pointColour);
      points.AddXYC(point.x + offset, point.y + offset, pointColour);
      points.End();
    }

    /// <summary>
    /// Filled square with the same size and centring as DrawControlPoint.
    /// </summary>
    private void DrawKnot(ipoint point, bool isSelected = false, float _scale = 1.0f)
    {
      Colour pointColour = isSelected ? m_PrefSettings.SelectedColour : m_PrefSettings.KnotColour;
      float size = m_PrefSettings.PointSize / _scale;
      size = System.Math.Max(1, size);
      float offset = (0.5f - (size / 2));
      
      Scene.DrawQuad(point.x + offset, point.y + offset, size, size, pointColour);
    }
    /// <summary>
    /// The deep copy keeps the snapshot fixed while the live anchors are moved in place. A new
    /// action clears the redo stack.
    /// </summary>
    private void AddUndo(string _reason)
    {
      List<Anchor> anchors = new List<Anchor>();
      foreach (var anchor in m_anchors)
      {
        anchors.Add(new Anchor(anchor));
      }
      m_anchorUndo.Push(anchors);
      m_anchorRedo.Clear();

      Guid action = UndoManager.UndoableAction(_reason, PerformUndo, PerformRedo);
      m_undoActions.Add(action);
    }

    /// <summary>
    /// The current list is copied onto the redo stack before the popped list replaces it. The
    /// selection is cleared because it refers to points in the list being replaced.
    /// </summary>
    private void PerformUndo()
    {
      if (0 < m_anchorUndo.Count)
      {
        m_selectedPoint = null;
        List<Anchor> anchors = new List<Anchor>();
        foreach (var anchor in m_anchors)
        {
          anchors.Add(new Anchor(anchor));
        }

        m_anchorRedo.Push(anchors);

        m_anchors = m_anchorUndo.Pop();
        ConvertAnchorsToPoints();
        m_points = m_curve.ComputePoints(m_iterations, true);
        m_updated = true;
      }
    }

    /// <summary>
    /// Mirror of PerformUndo: the current list is saved onto the undo stack, then the popped redo
    /// list is restored and the curve rebuilt.
    /// </summary>
    private void PerformRedo()
    {
      if (0 < m_anchorRedo.Count)
      {
        m_selectedPoint = null;
        List<Anchor> anchors = new List<Anchor>();
        foreach (var anchor in m_anchors)
        {
          anchors.Add(new Anchor(anchor));
        }

        m_anchorUndo.Push(anchors);

        m_anchors = m_anchorRedo.Pop();
        ConvertAnchorsToPoints();
        m_points = m_curve.ComputePoints(m_iterations, true);
        m_updated = true;
      }
    }
  };
}
