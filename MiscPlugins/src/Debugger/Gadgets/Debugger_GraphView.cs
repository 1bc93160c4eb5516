/*
 * Records debugger stats into static per-series sample lists and draws them as a horizontally
 * scrollable, zoomable set of line and bar graphs, with tag markers and hover readouts.
 * BeginTracking creates the lists and subscribes StatsUpdated_Static, which skips the first few
 * ticks and then appends memory, sampled FPS (with its per-tick batch), game FPS and two running
 * averages, trimming the oldest sample once the cap is reached. GraphPoint keeps static per-series
 * maxima, so every point rescales when a new peak arrives. Each view instance resizes its panel
 * and labels on each stats update. Its mouse handlers set hover and tag state, which RenderGraphs
 * reads each frame. The sample data is static, so all instances show the same history, and Reset
 * restarts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
  

  public class Debugger_GraphView : GUIBase, IGadget, IDebugView
  {
    #region Ignorance

    /// <summary>
    /// StatsUpdated_Static counts m_ignoreTickCount up to this value before it stores any sample;
    /// tag names that arrive in the meantime are still recorded, with their index shifted by the
    /// skipped ticks.
    /// </summary>
    private const int IGNORE_INITIAL_TICKS = 5;

    #endregion

    #region TooltipStuff

    /// <summary>
    /// Compared against a squared distance in MouseMoveGraph, so the popup closes once the cursor
    /// moves more than 20 pixels from where it opened.
    /// </summary>
    private const int TOOLTIP_MOUSE_DISTANCE_TO_DEACTIVATE = 400;

    [CSS("tooltip_color", "", 0)]
    public Colour TooltipColor { get; set; }

    [CSS("tooltip_text_color", "", 0)]
    public Colour TooltipTextColor { get; set; }

    /// <summary>
    /// These colour properties write straight into m_graphColors, so style values replace the
    /// dictionary defaults; labels copy their colour only once, in Callback_LayoutCreated.
    /// </summary>
    [CSS("memory_color", "", 0)]
    public Colour MemoryColor { get { return m_graphColors[eGraph.Memory]; } set { m_graphColors[eGraph.Memory] = value; } }

    [CSS("fps_color", "", 0)]
    public Colour SampledFpsColor { get { return m_graphColors[eGraph.SampledFps]; } set { m_graphColors[eGraph.SampledFps] = value; } }

    [CSS("actual_fps_color", "", 0)]
    public Colour FpsColor { get { return m_graphColors[eGraph.Fps]; } set { m_graphColors[eGraph.Fps] = value; } }

    [CSS("memory_avg_color", "", 0)]
    public Colour MemoryAvgColor { get { return m_graphColors[eGraph.MemoryAverage]; } set { m_graphColors[eGraph.MemoryAverage] = value; } }

    [CSS("fps_avg_color", "", 0)]
    public Colour SampledFpsAvgColor { get { return m_graphColors[eGraph.SampledFpsAverage]; } set { m_graphColors[eGraph.SampledFpsAverage] = value; } }

    /// <summary>
    /// The int maps onto eGraphType, with 0 for Line and 1 for Bar; only Line series are hit-tested
    /// by GetGraphPointAtPos.
    /// </summary>
    [CSS("memory_graph_type", "", 0)]
    public int MemoryGraphType { get { return (int)m_graphTypes[eGraph.Memory]; } set { m_graphTypes[eGraph.Memory] = (eGraphType)value; } }

    /// <summary>
    /// A Bar series is drawn from GraphPointBatch values, which only SampledFps points carry; for
    /// any other series the cast in RenderGraphs yields null and RenderBarGraph only advances x.
    /// </summary>
    [CSS("fps_graph_type", "", 0)]
    public int FpsGraphType { get { return (int)m_graphTypes[eGraph.SampledFps]; } set { m_graphTypes[eGraph.SampledFps] = (eGraphType)value; } }

    /// <summary>
    /// The order in which series are drawn by RenderGraphs and their labels are bound by
    /// Callback_LayoutCreated.
    /// </summary>
    [CSS("graph_render_order", "", 0)]
    public int[] RenderOrder
    {
      get { return m_renderOrder.Cast<int>().ToArray(); }
      set { m_renderOrder = value != null && value.Length != 0 && value.Length < (int)eGraph.Count ? value.Cast<eGraph>().ToArray() : new eGraph[] { eGraph.SampledFps, eGraph.Memory, eGraph.SampledFpsAverage, eGraph.MemoryAverage, eGraph.Fps }; }
    }

    #endregion
    #region Init

    /// <summary>
    /// Localised value text for m_hoverPoint, built in MouseOverGraph and drawn by
    /// RenderGraphInformation; null whenever nothing is hovered.
    /// </summary>
    private string m_hoverStr;

    /// <summary>
    /// Static, so every constructor reassigns the one font that all instances use for the hover
    /// box.
    /// </summary>
    private static FontTTF m_font;

    /// <summary>
    /// Scroll panel found in the layout; it hosts m_graphPanel and supplies the wheel, mouse and
    /// scroll events.
    /// </summary>
    private ScrollPanel m_scrollparent;

    /// <summary>
    /// Point under the cursor, or a temporary point built from a batch value; m_hoverPointX is its
    /// x in graph-panel space, where the marker line and dot are drawn.
    /// </summary>
    private GraphPoint m_hoverPoint;
    private float m_hoverPointX;

    /// <summary>
    /// Cap of 8192 samples per series; once the longest list reaches it, each new tick drops the
    /// oldest sample from every series and shifts tag indices down by one.
    /// </summary>
    private const int MAX_SAMPLE_COUNT = 1024 * 8;

    /// <summary>
    /// Child panel whose width is sample count times xstep, which makes the scroll panel scroll
    /// horizontally; the graphs are drawn in its client render.
    /// </summary>
    private GUIBase m_graphPanel;

    /// <summary>
    /// Field initialisers have already filled the colour, type and label dictionaries that
    /// Callback_LayoutCreated reads when LayoutCreated fires here. StatsUpdated_GUI returns early
    /// until BeginTracking has created the static data.
    /// </summary>
    public Debugger_GraphView()
    {
      m_tagTagPopupWindow = new GraphView_TagPopupWindow(this);
      DebuggerManager.OnStatsUpdated.DoEveryTime(StatsUpdated_GUI);
      XStep = new GUIAlignmentInput(15, eGUIAlignmentMode.Pixel);
      TooltipColor = new Colour(2248146944u);
      TooltipTextColor = Colour.White;
      StyleName = "debugger_graph_view";
      OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);

      var layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_GraphView"));
      AddLayout(layout, null);
      LayoutCreated();

      m_font = FontManager.GetFont(SolbeTec.IDE.DefaultFont, SolbeTec.IDE.DefaultFontSize, SolbeTec.IDE.DefaultFontStyle, SolbeTec.IDE.DefaultFontStyleAA, SolbeTec.IDE.DefaultFontStyleName);
    }

    /// <summary>
    /// Discards all history and starts again: StopTracking removes the static handler and clears
    /// the GraphPoint maxima before BeginTracking subscribes again, so normalisation restarts from
    /// the new samples. The tag popup is replaced, and the panel shrinks to the new sample count.
    /// </summary>
    public void Reset()
    {
      m_ignoreTickCount = 0;
      m_hoverPoint = null;
      m_hoverStr = null;
      m_tagTagPopupWindow.Close(eWindowCloseReason.Cancel);
      m_tagTagPopupWindow = new GraphView_TagPopupWindow(this);
      StopTracking();
      BeginTracking();
      UpdateGraphWidth();
      foreach (Label lbl in m_graphLabels.Values)
      {
        lbl.LocalisationArguments = new string[] { "0" };
      }
    }

    #endregion
    #region Static Trackers

    /// <summary>
    /// Count is only a loop bound and never a series; the byte underlying type matters for the
    /// enum-to-int conversions.
    /// </summary>
    private enum eGraph : byte { SampledFps = 0, Memory, SampledFpsAverage, MemoryAverage, Fps, Count }
    private enum eGraphType { Line = 0, Bar }
    /// <summary>
    /// Static and shared by all view instances; null while not tracking, which every handler checks
    /// before touching it.
    /// </summary>
    private static IDictionary<eGraph, IList<GraphPoint>> m_graphData;
    /// <summary>
    /// Each entry pairs a sample index (where that tick's samples land in the series lists) with
    /// the tags reported on that tick.
    /// </summary>
    private static IList<Tuple<int, DebugTag[]>> m_tagNamesForTick;

    private static int m_ignoreTickCount;

    /// <summary>
    /// Allocates one list per series, with room for 1024 points, then feeds the current stats
    /// straight in, so the first tick counts towards the ignored ones.
    /// </summary>
    public static void BeginTracking()
    {
      m_graphData = new Dictionary<eGraph, IList<GraphPoint>>();
      m_tagNamesForTick = new List<Tuple<int, DebugTag[]>>();
      for (int i = 0; i < (int)eGraph.Count; i++)
      {
        m_graphData[(eGraph)i] = new List<GraphPoint>(1024);
      }

      DebuggerManager.OnStatsUpdated.DoEveryTime(StatsUpdated_Static);
      m_ignoreTickCount = 0; //ignore the very first few ticks, because they will appear huge due to initalising DB link
      StatsUpdated_Static(DebuggerManager.GetStats());
    }

    /// <summary>
    /// After this, the GUI handlers and the render callback return early because m_graphData is
    /// null.
    /// </summary>
    public static void StopTracking()
    {
      m_graphData = null;
      m_tagNamesForTick = null;
      GraphPoint.Reset();
      DebuggerManager.OnStatsUpdated.Remove(StatsUpdated_Static);
    }

    /// <summary>
    /// One sample value, normalised against a static running maximum. Average and game-FPS points
    /// redirect to their base series, so they share its scale and line up with it, and they never
    /// change the maxima themselves.
    /// </summary>
    private class GraphPoint
    {
      public readonly eGraph GraphType;

      protected readonly eGraph m_redirType;

      public readonly float Value;

      public float Normalized
      {
        get
        {
          // Computed on each access, so older points rescale when a higher value arrives; the
          // clamp keeps lines off the exact top and bottom. Example: Memory maximum 200 and value
          // 50 give 0.25; a zero maximum gives 0.001. The redirect target must already have a
          // maximum; StatsUpdated_Static builds the SampledFps point before the Fps one.
          return MathHelper.Clamp(HighestValues[m_redirType] == 0 ? 0f : Value / HighestValues[m_redirType], 0.001f, 0.999f);
        }
      }

      private static IDictionary<eGraph, eGraph> HighLowRedirection = new Dictionary<eGraph, eGraph>()
      {
        { eGraph.MemoryAverage, eGraph.Memory },

        { eGraph.SampledFpsAverage, eGraph.SampledFps },
        { eGraph.Fps, eGraph.SampledFps },
      };

      /// <summary>
      /// Keyed by base series only; replaced by Reset and otherwise updated only by constructors of
      /// non-redirected points.
      /// </summary>
      protected static IDictionary<eGraph, float> HighestValues = new Dictionary<eGraph, float>(), LowestValues = new Dictionary<eGraph, float>();

      public GraphPoint(eGraph _graphType, float _value)
      {
        GraphType = _graphType;
        Value = _value;

        eGraph redirType;
        // Redirected types take their scale from the target series and return here without
        // updating any extreme.
        if (HighLowRedirection.TryGetValue(_graphType, out redirType))
        {
          m_redirType = redirType;
          return;
        }

        m_redirType = _graphType;

        // A base series updates its running maximum and minimum with every new point, including
        // temporary points built for hover.
        if (!HighestValues.ContainsKey(_graphType)) { HighestValues[_graphType] = _value; }
        else if (_value > HighestValues[_graphType]) { HighestValues[_graphType] = _value; }

        if (!LowestValues.ContainsKey(_graphType)) { LowestValues[_graphType] = _value; }
        else if (_value < LowestValues[_graphType]) { LowestValues[_graphType] = _value; }
      }

      /// <summary>
      /// Called from StopTracking, so a fresh tracking session starts with empty maxima.
      /// </summary>
      public static void Reset()
      {
        HighestValues = new Dictionary<eGraph, float>();
        LowestValues = new Dictionary<eGraph, float>();
      }

      public override string ToString()
      {
        return "["+GraphType.ToString()+", "+Normalized.ToString()+"] (GraphPoint)";
      }
    }

    /// <summary>
    /// A sampled-FPS point that also keeps every per-tick FPS value of its stats tick;
    /// RenderBarGraph draws these as thin sub-bars within one xstep.
    /// </summary>
    private class GraphPointBatch : GraphPoint
    {
      public List<float> BatchValues;
      public List<float> BatchNormalized { get {
          // Takes the reciprocal of the maximum once and builds a new list on each call. Example:
          // maximum 60 and values 30 and 60 give 0.5 and 0.999 after the clamp.
          float max = HighestValues[m_redirType];
          float imax = max != 0 ? 1 / max : 0;
          return BatchValues.Select(_val => MathHelper.Clamp(max == 0 ? 0 : _val * imax, 0.001f, 0.999f)).ToList();
      }
      }

      /// <summary>
      /// The base constructor already compared the averaged value; this also raises the maximum to
      /// the batch peak so no sub-bar exceeds the scale.
      /// </summary>
      public GraphPointBatch(eGraph _graphType, float _value, List<float> _batchValues) : base(_graphType, _value)
      {
        BatchValues = _batchValues;
        float max = BatchValues.Max();

        if (!HighestValues.ContainsKey(_graphType)) { HighestValues[_graphType] = max; }
        else if (max > HighestValues[_graphType]) { HighestValues[_graphType] = max; }
      }
    }

    /// <summary>
    /// Static handler for each stats tick. After the ignore phase it builds the three direct points
    /// first, so SampledFps has a maximum before the redirected Fps point reads it. It trims if
    /// needed, appends, then derives the averages from the updated lists.
    /// </summary>
    private static void StatsUpdated_Static(TargetStats _stats)
    {
      if (m_graphData == null) { return; }

      if (m_ignoreTickCount >= IGNORE_INITIAL_TICKS)
      {
        GraphPoint mem = new GraphPoint(eGraph.Memory, _stats.MemUsed);
        GraphPointBatch sfps = new GraphPointBatch(eGraph.SampledFps, _stats.SampledFps, _stats.FpsPerTick);
        GraphPoint fps = new GraphPoint(eGraph.Fps, _stats.Fps);
        // The longest list decides, and all five series are trimmed together, so they keep equal
        // length and the same index means the same tick.
        if (m_graphData.Values.Max(_l => _l.Count) >= MAX_SAMPLE_COUNT)
        {
          for (int i = 0; i < m_tagNamesForTick.Count; i++)
          {
            Tuple<int, DebugTag[]> stuff = m_tagNamesForTick[i];
            // A tag already at index 0 belongs to the sample being dropped; i-- keeps the loop on
            // the element that shifts into its slot.
            if (stuff.Item1 - 1 < 0)
            {
              m_tagNamesForTick.RemoveAt(i--);
              continue;
            }

            m_tagNamesForTick[i] = new Tuple<int, DebugTag[]>(stuff.Item1 - 1, stuff.Item2);
          }

          // Enum.GetValues also returns Count, which is not a series key, so the loop stops there.
          foreach (eGraph graph in System.Enum.GetValues(typeof(eGraph)))
          {
            if (graph == eGraph.Count) { break; }
            m_graphData[graph].RemoveAt(0);
          }
        }
        m_graphData[eGraph.Memory].Add(mem);
        m_graphData[eGraph.SampledFps].Add(sfps);
        m_graphData[eGraph.Fps].Add(fps);


        // The memory average covers the whole retained history, while the FPS average covers only
        // the last two sampled-FPS points, including the one just added. Example: 58 then 62 give
        // 60.
        GraphPoint memAvg = new GraphPoint(eGraph.MemoryAverage, SafeAverage(m_graphData[eGraph.Memory], _p => _p.Value));
        GraphPoint fpsAvg = new GraphPoint(eGraph.SampledFpsAverage, SafeAverageSample(m_graphData[eGraph.SampledFps], 2, _p => _p.Value));

        m_graphData[eGraph.MemoryAverage].Add(memAvg);
        m_graphData[eGraph.SampledFpsAverage].Add(fpsAvg);

      }
      else { m_ignoreTickCount++; }

      // Tags are stored even during the ignore phase, when no samples are being added.
      if (_stats.TagNames != null && _stats.TagNames.Length != 0)
      {
        // Once the ignore phase ends, m_ignoreTickCount stays at 5 and the offset stays at 4.
        // Example: on the sixth tick the Memory list holds 1 point, so a tag gets index 1 + 4 = 5.
        int extraIndices = m_ignoreTickCount - 1;
        if (m_tagNamesForTick.Count+extraIndices >= MAX_SAMPLE_COUNT) { m_tagNamesForTick.RemoveAt(0); }

        m_tagNamesForTick.Add(new Tuple<int, DebugTag[]>(m_graphData[eGraph.Memory].Count+extraIndices, _stats.TagNames));
      }
    }
    #endregion
    #region Gadget Functions

    /// <summary>
    /// Runs when the layout is created. It wires the scroll panel events, inserts the graph panel,
    /// binds the optional labels and creates one primitive builder per graph type in use. Series of
    /// the same type share a builder, which RenderGraphs ends and resets after each series.
    /// </summary>
    private void Callback_LayoutCreated()
    {
      GUIBase gapGadget = FindGadget("graph_help", true); //im lazy!
      // The help tooltip uses a separate localisation key on macOS.
      if (gapGadget != null) { gapGadget.ToolTipLocalisationCaption = global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS ? "Debugger_Graph_Help_Mac" : "Debugger_Graph_Help"; }

      m_scrollparent = FindGadget<ScrollPanel>("scrollparent", true);
      m_scrollparent.OnMouseWheel.DoEveryTime(ZoomGraph);
      m_scrollparent.ScrollPanelFlags = eScrollPanelFlags.None | eScrollPanelFlags.HorizontalScroll; // disaable vert scrollbar
      m_scrollparent.OnMouseOver.DoEveryTime(MouseOverGraph);
      m_scrollparent.OnMouseMove.DoEveryTime(MouseMoveGraph);
      m_scrollparent.OnLeave.DoEveryTime(MouseLeaveGraph);
      m_scrollparent.OnScroll.DoEveryTime(ScrollParent_Scroll);

      m_graphPanel = new GUIBase();
      // The width starts at zero and is then set by UpdateGraphWidth; Right, Top and Bottom pin
      // the panel one pixel inside the scroll area.
      m_graphPanel.Width = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
      m_graphPanel.Right = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
      m_graphPanel.Top = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
      m_graphPanel.Bottom = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
      m_graphPanel.HandleMouseEvents = false;

      m_scrollparent.AddChildGadget(m_graphPanel);

      foreach (eGraph graph in m_renderOrder)
      {
        // Labels are looked up by enum name, for example "label_Memory"; a series without a label
        // is still drawn.
        Label lbl = FindGadget<Label>("label_" + graph.ToString(), true); //just too lazy to set up the labels in the CSS/json
        if (lbl != null)
        {
          m_graphLabels[graph] = lbl;
          // The alpha is forced to 1, so the label text stays opaque even when the series colour
          // is translucent.
          lbl.ContentColour = new Colour(m_graphColors[graph]) { alphaf = 1 };
          lbl.LocalisationArguments = new string[] { "0" };
        }

        ePrimType builderPrimType = ePrimType.LineList;
        eGraphType graphType = m_graphTypes[graph];
        switch (graphType)
        {
          case eGraphType.Line: { builderPrimType = ePrimType.LineList; break; }
          case eGraphType.Bar: { builderPrimType = ePrimType.TriList; break; }
        }
        // Capacity 1536 for the first builder of each type; Line uses line lists and Bar uses
        // triangle lists.
        if (!m_builders.ContainsKey(graphType)) { m_builders[graphType] = new PrimitiveBuilder<VertexFormatXYC>(builderPrimType, 1536, "Debugger Graph View"); }
      }

      m_graphPanel.OnClientRender.DoEveryTime(RenderGraphs);

      // Drawn in the scroll panel's post-render rather than the graph panel, so the hover box
      // stays fixed in the corner instead of scrolling with the graph.
      m_scrollparent.OnPostRender.DoEveryTime(RenderGraphInformation); // render tooltip on top of panel

      StatsUpdated_GUI(DebuggerManager.GetStats());
    }

    
    #endregion

    #region Xstep & Width

    private const int MIN_XSTEP = 1;
    private const int MAX_XSTEP = 32;

    /// <summary>
    /// Pixels per sample, used by every layout, hit-test and render calculation. It is set from
    /// XStep and changed directly by ZoomGraph, so assigning XStep again replaces any zoom.
    /// </summary>
    private float m_convertedXstep;
    private GUIAlignmentInput m_xStep;
    /// <summary>
    /// Pixel padding betwenn each bar graph point (and between bars and end of graph)
    /// </summary>
    [CSS("xstep", "the horizontal pixel step between each point", 0)]
    public GUIAlignmentInput XStep
    {
      get { return m_xStep; }
      set
      {
        m_xStep = value;
        // A null XStep falls back to 6 pixels; otherwise the value is resolved against the content
        // width, and the 15-pixel default stays 15.
        if (value == null) { m_convertedXstep = 6; }
        else { m_convertedXstep = GUILayout.CalculateValue(value, RelativeContentRect.w); }
      }
    }

    /// <summary>
    /// Becomes 1 while the horizontal scroll value is non-zero and 0 when it returns to zero. A
    /// scroll value of zero shows the newest samples (see RenderGraphs), so a non-zero count means
    /// the user has scrolled back into history.
    /// </summary>
    private int m_freezeScroll = 0;
    private float m_preHorScrollValue = 0;

    private void ScrollParent_Scroll(eGUIDirection _scrolldirection, float _scrollvalue)
    {
      if(_scrolldirection == eGUIDirection.Horizontal)
      {
        // Only the transitions between zero and non-zero change the counter, so repeated scrolling
        // within history does not keep increasing it.
        if (m_preHorScrollValue == 0 && _scrollvalue != 0) { m_freezeScroll++; }
        else if (m_preHorScrollValue != 0 && _scrollvalue == 0) { m_freezeScroll--; }
        m_preHorScrollValue = _scrollvalue;
      }
    }

    [CSS("tag_width", "", 0)]
    public GUIAlignmentInput TagWidth { get; set; }

    [CSS("tag_height", "", 0)]
    public GUIAlignmentInput TagHeight { get; set; }

    private string m_tagIconPath;
    private TextureRef m_tagIcon;
    [CSS("tag_icon", "", 0)]
    public string TagIcon
    {
      get { return m_tagIconPath; }
      set {
        // Assigning the same path again does nothing; otherwise the old texture is disposed before
        // the new one loads. Without an icon, tags are drawn as plain quads.
        if (m_tagIconPath == value) { return; }
        m_tagIconPath = value;
        if (m_tagIcon != null) { m_tagIcon.Dispose(); }
        m_tagIcon = TextureManager.Load(GUIStyle.ResolveGUIPath(value));
      }
    }

    [CSS("color_user_event", "", 0)]
    public Colour Colour_eTagUserEvent { get; set; }
    [CSS("color_game_event", "", 0)]
    public Colour Colour_eTagGameEvent { get; set; }
    [CSS("color_graphics_event", "", 0)]
    public Colour Colour_eTagGraphicsEvent { get; set; }

    #endregion

    #region Tags

    /// <summary>
    /// Per-instance handler: it resizes the panel and refreshes the labels. The FPS average label
    /// covers the whole retained history, unlike the SampledFpsAverage series, which covers two
    /// points.
    /// </summary>
    private void StatsUpdated_GUI(TargetStats _stats)
    {
      if (m_graphData == null) { return; }

      UpdateGraphWidth();

      if (m_graphLabels.ContainsKey(eGraph.Memory)) { m_graphLabels[eGraph.Memory].LocalisationArguments = new[] { DebuggerHelpers.PrettyBytes(_stats.MemUsed) + " MB" }; }
      if (m_graphLabels.ContainsKey(eGraph.SampledFps)) { m_graphLabels[eGraph.SampledFps].LocalisationArguments = new[] { _stats.SampledFps.ToString("0") }; }

      if (m_graphLabels.ContainsKey(eGraph.MemoryAverage)) { m_graphLabels[eGraph.MemoryAverage].LocalisationArguments = new[] { DebuggerHelpers.PrettyBytes(SafeAverage(m_graphData[eGraph.Memory], _p => _p.Value)) + " MB" }; }
      if (m_graphLabels.ContainsKey(eGraph.SampledFpsAverage)) { m_graphLabels[eGraph.SampledFpsAverage].LocalisationArguments = new[] { SafeAverage(m_graphData[eGraph.SampledFps], _p => _p.Value).ToString("0") }; }
    }
    
    /// <summary>
    /// Returns 0 for an empty list, because LINQ Average throws on an empty sequence.
    /// </summary>
    private static float SafeAverage(ICollection<GraphPoint> _list, Func<GraphPoint, float> _delegate)
    {
      if (_list.Count == 0) { return 0f; }
      return _list.Average(_delegate);
    }

    private static float SafeAverageSample(IList<GraphPoint> _list, int _samples, Func<GraphPoint, float> _delegate)
    {
      if (_list.Count == 0) { return 0f; }
      // Averages the last _samples points, or all of them when there are fewer. Example: count 1
      // with 2 samples skips Math.Max(-1, 0) = 0 points.
      return _list.Skip(Math.Max(_list.Count - _samples, 0)).Average(_delegate);
    }
    
    /// <summary>
    /// Width is the longest series count times xstep; example: 100 samples at 15 pixels give 1500
    /// pixels. RequireRender makes the graph redraw even when the width does not change.
    /// </summary>
    private void UpdateGraphWidth()
    {
      // With no data or no panel there is nothing to size, so the width is cleared whenever the
      // panel exists.
      if (m_graphPanel == null || m_graphData == null) { if (m_graphPanel != null) { m_graphPanel.Width = null; } return; }
      m_graphPanel.RequireRender = true;

      float max = m_graphData.Values.Max(_l => _l.Count);
      float newsize = max * m_convertedXstep;
      m_graphPanel.Width = new GUIAlignmentInput(newsize, eGUIAlignmentMode.Pixel, false);

      // Runs once, on the next layout pass after the new width applies, so the scroll correction
      // sees the updated extent.
      m_scrollparent.OnLayoutUpdate.DoOnce(delegate(bool _upd, rect _rect, rect _clip)
      {
        if (m_freezeScroll > 0)
        {
          // Detached during this scroll so that a programmatic move does not change
          // m_freezeScroll.
          m_scrollparent.OnScroll.Remove(ScrollParent_Scroll);
          // The argument works out to the current value minus one xstep, since (max-1)*step -
          // max*step = -step; example: 300 with step 15 gives 285. This keeps a scrolled-back view
          // on the same samples as new ones arrive.
          m_scrollparent.Scroll(eGUIDirection.Horizontal, (m_scrollparent.HorizontalScrollValue+((max-1)* m_convertedXstep) - newsize));
          m_scrollparent.OnScroll.DoEveryTime(ScrollParent_Scroll);
          RequireRender = true;
        }
      });
    }

    #endregion

    #region Events

    /// <summary>
    /// Tag index whose popup is open, or -1 when none; ActivateTagToolTip and DeactivateTagToolTip
    /// keep it in step with the popup.
    /// </summary>
    private int m_activeTagName = -1;
    /// <summary>
    /// Screen position of the cursor when the popup opened; MouseMoveGraph measures the distance
    /// from here.
    /// </summary>
    private ipoint m_tagTooltipScreenPos;
    private GraphView_TagPopupWindow m_tagTagPopupWindow;

    /// <summary>
    /// Converts the cursor into graph-panel space and tests tag markers first, since they sit over
    /// the top of the graphs. A hit opens the popup and skips point hover; otherwise the nearest
    /// point sets the hover text.
    /// </summary>
    private void MouseOverGraph(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (m_graphData == null) { return; }
      m_scrollparent.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
      m_graphPanel.Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);

      point mousePoint_gadgetSpace = new point(_mousex, _mousey); // do this once so doesnt happen multiple times per tips

      float tagWidth = GUILayout.CalculateValue(TagWidth, 0, RelativeContentRect.w);
      float tagHeight = GUILayout.CalculateValue(TagHeight, 0, RelativeContentRect.h);
      foreach (Tuple<int, DebugTag[]> tags in m_tagNamesForTick)
      {
        // The tag's hit box is centred on its drawn x, (index + 1) * xstep. Example: step 15,
        // index 5 and tag width 10 give x 85 to 95 and y 0 to tag height.
        if (new rect(m_convertedXstep * (tags.Item1 + 1) - tagWidth / 2, 0, tagWidth, tagHeight, true).Contains(mousePoint_gadgetSpace))
        {
          ActivateTagToolTip(tags);
          m_tagTooltipScreenPos = new ipoint(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY);
          return;
        }
      }

      GraphPoint prevPoint = m_hoverPoint;
      if (GetGraphPointAtPos(mousePoint_gadgetSpace.x, mousePoint_gadgetSpace.y, out m_hoverPoint, out m_hoverPointX))
      {
        RequireRender = true;
        switch (m_hoverPoint.GraphType)
        {
          case eGraph.Memory:
          case eGraph.MemoryAverage: m_hoverStr = DebuggerHelpers.PrettyBytes(m_hoverPoint.Value) + " MB"; break;
          case eGraph.SampledFps:
          case eGraph.SampledFpsAverage:
          case eGraph.Fps: m_hoverStr = m_hoverPoint.Value.ToString("0"); break;
          default: m_hoverStr = m_hoverPoint.Value.ToString(ms_floatingpointFormat); break;
        }
        // The value text is passed into the series' localisation string from m_graphText.
        m_hoverStr = Core.Utils.Language.GetString(m_graphText[m_hoverPoint.GraphType], m_hoverStr);
        return;
      }

      // On a miss, m_hoverPoint was set to null by the out parameter, so a redraw is needed only
      // if something was hovered before.
      RequireRender = (!ReferenceEquals(prevPoint, m_hoverPoint));
      m_hoverStr = null;
    }
    private void MouseMoveGraph(float _mousex, float _mousey, eMouseButtons _buttons) // check if the mouse has moved away, so we can hide any tooltips
    {
      // The tooltip is kept while any button is held, so that panning does not close it.
      if (_buttons != eMouseButtons.None) { return; } //this allows right-click panning of the graph _without_ dismissing the tooltip
      if (m_activeTagName == -1) { return; }
      if (m_tagTooltipScreenPos == null) { DeactivateTagToolTip(); return; }

      point mousePoint_screenSpace = new point(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY);
      // If the cursor has not moved since the popup opened, or is inside the popup itself, the
      // popup stays so it can be used.
      if ((point)m_tagTooltipScreenPos == mousePoint_screenSpace) { return; }
      if (m_tagTagPopupWindow.AbsoluteMouseInputRect.Contains(mousePoint_screenSpace)) { return; }

      if (mousePoint_screenSpace.DistanceSquared((point)m_tagTooltipScreenPos) > TOOLTIP_MOUSE_DISTANCE_TO_DEACTIVATE) { DeactivateTagToolTip(); }
    }
    /// <summary>
    /// Clears the hover state, and asks for a redraw only if a marker was showing.
    /// </summary>
    private void MouseLeaveGraph(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (m_hoverPoint != null) { RequireRender = true; }
      m_hoverPoint = null;
      m_hoverStr = null;
    }

    /// <summary>
    /// Hovering the same tag again is a no-op, so the popup does not reopen on every mouse-over
    /// event. The popup opens one tag height below the cursor.
    /// </summary>
    private void ActivateTagToolTip(Tuple<int, DebugTag[]> _tagPair)
    {
      if (m_activeTagName == _tagPair.Item1) { return; }
      DeactivateTagToolTip();

      m_activeTagName = _tagPair.Item1;
      m_tagTagPopupWindow.SetTags(m_activeTagName, _tagPair.Item2);
      float tagHeight = GUILayout.CalculateValue(TagHeight, 0, m_graphPanel.RelativeContentRect.h);
      m_tagTagPopupWindow.ActivateAt(new point(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY + tagHeight), null, true);
    }

    /// <summary>
    /// Clearing the stored screen position also means MouseMoveGraph will not measure against a
    /// stale position.
    /// </summary>
    private void DeactivateTagToolTip()
    {
      if (m_activeTagName == -1) { return; }
      m_tagTagPopupWindow.DeactivatePopup();
      m_activeTagName = -1;
      m_tagTooltipScreenPos = null;
    }

    #endregion

    #region Rendering

    /// <summary>
    /// m_processOrder is the hit-test order; because the distance test uses a strict less-than, an
    /// earlier series wins a tie.
    /// </summary>
    private eGraph[] m_renderOrder = new eGraph[] { eGraph.SampledFps, eGraph.MemoryAverage, eGraph.Memory, eGraph.SampledFpsAverage, eGraph.Fps };
    private eGraph[] m_processOrder = new eGraph[] { eGraph.Fps, eGraph.Memory, eGraph.MemoryAverage, eGraph.SampledFpsAverage, eGraph.SampledFps };

    /// <summary>
    /// One builder per graph type, filled and emptied for each series in turn within RenderGraphs.
    /// </summary>
    private IDictionary<eGraphType, PrimitiveBuilder<VertexFormatXYC>> m_builders = new Dictionary<eGraphType, PrimitiveBuilder<VertexFormatXYC>>();
    /// <summary>
    /// Defaults: only SampledFps is a bar graph; styles can change them through the graph type
    /// properties.
    /// </summary>
    private IDictionary<eGraph, eGraphType> m_graphTypes = new Dictionary<eGraph, eGraphType>()
    {
      { eGraph.Memory, eGraphType.Line },
      { eGraph.SampledFps, eGraphType.Bar },
      { eGraph.MemoryAverage, eGraphType.Line },
      { eGraph.SampledFpsAverage, eGraphType.Line },
      { eGraph.Fps, eGraphType.Line },
    };

    private IDictionary<eGraph, Label> m_graphLabels = new Dictionary<eGraph, Label>();
    private IDictionary<eGraph, Colour> m_graphColors = new Dictionary<eGraph, Colour>()
    {
      { eGraph.Memory, new Colour(0xff00ee00) },
      { eGraph.SampledFps, new Colour(0x80ffff00) },
      { eGraph.MemoryAverage, new Colour(0xff40e1ec) },
      { eGraph.SampledFpsAverage, new Colour(0xff4040ec) },
      { eGraph.Fps, new Colour(0xffffff00) },
    };

    /// <summary>
    /// Localisation keys for the hover text, one per series, indexed by the hovered point's
    /// GraphType.
    /// </summary>
    private IDictionary<eGraph, string> m_graphText = new Dictionary<eGraph, string>()
    {
      { eGraph.Memory						, "Debugger_Graph_Mem"		},
      { eGraph.SampledFps				, "Debugger_Graph_Fps"		},
      { eGraph.MemoryAverage		, "Debugger_Graph_MemAvg"	},
      { eGraph.SampledFpsAverage, "Debugger_Graph_FpsAvg"	},
      { eGraph.Fps							, "Debugger_Graph_GameFps"}
    };

    /// <summary>
    /// Collects the tag stems and the hover marker line; it is reset at the start of RenderGraphs
    /// and drawn at its end.
    /// </summary>
    private PrimitiveBuilder<VertexFormatXYC> m_lineOverlayBuffer = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 256, "GraphOverlay");

    /// <summary>
    /// Static scratch geometry: m_line is built from m_pStart and m_pEnd, so DistanceToGraphPoint
    /// mutates the points and recalculates instead of allocating. All instances share them.
    /// </summary>
    private static ipoint m_pStart;
    private static ipoint m_pEnd;
    private static iline m_line;

    /// <summary>
    /// First tries the segment nearest the cursor in every line series; if none is within
    /// tolerance, it falls back to the per-tick value of the sampled-FPS batch under the cursor.
    /// Sample k is drawn at x = (k + 1) * xstep, which explains the offsets used here.
    /// </summary>
    private bool GetGraphPointAtPos(float _mousex, float _mousey, out GraphPoint _point, out float _pointX)
    {
      if (m_line == null)
      {
        m_pStart = new ipoint();
        m_pEnd = new ipoint();
        m_line = new iline(m_pStart, m_pEnd);
      }

      _pointX = 0;
      _point = null;
      float graphHeight = m_graphPanel.RelativeContentRect.h;

      // After this shift, x divided by the step is in sample-index units.
      _mousex -= m_convertedXstep; // compensate for offset as i draw the graph inside padding
      if(_mousex < 0) { return false; }

      // Example: step 15 and mouse x 52 give 37 after the shift, so relPoint is 2.47 and i is 2;
      // the fraction 0.47 is not past half, so segment 2 to 3 is tested, while 2.6 would test 3 to
      // 4.
      float relPoint = _mousex / m_convertedXstep;
      int i = (int)relPoint;
      ipoint checkPoint = new ipoint(_mousex, _mousey);

      float min = float.MaxValue;

      // find the 'main' point which is the 'most valid' in the building of the graph, before deciding on alternates
      int mainIndexI = i, mainIndexJ = i + 1;
      if (relPoint - i > 0.5f) { mainIndexI = mainIndexJ; mainIndexJ++; }

      ipoint fullXandHeight = new ipoint(m_convertedXstep * mainIndexI, graphHeight);
      // The marker x is the start sample's drawn position, (mainIndexI + 1) * step.
      _pointX = m_convertedXstep * mainIndexJ; // to draw the actual point

      foreach (eGraph graphToCheck in m_processOrder)
      {
        eGraphType graph = m_graphTypes[graphToCheck];
        // Bar series are skipped here and handled by the batch fallback below.
        if (graph != eGraphType.Line) { continue; }

        IList<GraphPoint> graphData = m_graphData[graphToCheck];

        // Both ends of the segment must exist, so the newest sample can only be hit through the
        // segment that ends on it.
        if (mainIndexJ >= graphData.Count || mainIndexI >= graphData.Count) { continue; }
        float calcDist;   //lets us know which graph type is closer; we only check for main point here

        if (!DistanceToGraphPoint(checkPoint, fullXandHeight, graph, graphData[mainIndexI], graphData[mainIndexJ], out calcDist) || calcDist >= min) { continue; }
        min = calcDist;
        _point = graphData[mainIndexI];
      }

      if (_point != null) { return true; }

      // 'main' point wasnt near to the cursor, so check all points
      IList<GraphPoint> fpsGraph = m_graphData[eGraph.SampledFps];
      if (i < fpsGraph.Count)
      {
        GraphPointBatch batch = fpsGraph[i] as GraphPointBatch;
        int j = (int)((relPoint - i) * batch.BatchValues.Count);
        if (j >= 0 && j < batch.BatchValues.Count)
        {
          _point = new GraphPoint(eGraph.SampledFps, batch.BatchValues[j]);
          float relCalc = (float)j / batch.BatchValues.Count;
          _pointX = (relCalc + i + 1) * m_convertedXstep; //take 1 off relpoint, as defacto we did that at the start; plus 1/1 for where we will draw the graph point)
        }
      }

      return _point != null;
    }

    /// <summary>
    /// Bar mode uses a vertical line from the bar's top to the baseline; Line mode uses the segment
    /// to the next point one step right. y is flipped, so height 100 and normalised 0.25 give y 75.
    /// The tolerance is xstep but never under POINT_LINE_DEVIATION.
    /// </summary>
    private bool DistanceToGraphPoint(ipoint _checkPoint, ipoint _graphXAndHeight, eGraphType _graph, GraphPoint _current, GraphPoint _next, out float _dist)
    {
      if (_graph == eGraphType.Bar)
      {
        m_pStart.x = _graphXAndHeight.x;
        m_pStart.y = (int)(_graphXAndHeight.y - (_graphXAndHeight.y * _current.Normalized));
        m_pEnd.x = _graphXAndHeight.x;
        m_pEnd.y = _graphXAndHeight.y;
      }
      else
      {
        m_pStart.x = _graphXAndHeight.x;
        m_pStart.y = (int)(_graphXAndHeight.y - (_graphXAndHeight.y * _current.Normalized));
        m_pEnd.x = (int)(_graphXAndHeight.x + m_convertedXstep);
        m_pEnd.y = (int)(_graphXAndHeight.y - (_graphXAndHeight.y * _next.Normalized));
      }

      m_line.Calculate();
      return m_line.IntersectsWith(_checkPoint, out _dist, m_convertedXstep < POINT_LINE_DEVIATION ? POINT_LINE_DEVIATION : m_convertedXstep);
    }


    private static KeyboardShortcuts.Hotkey ZoomHotkey = KeyboardShortcuts.KeyboardShortcutManager.GetHotkeyByName("Pan Area Zoom");
    /// <summary>
    /// Zooms only while the pan-zoom hotkey is held and returns true to consume the wheel;
    /// otherwise it returns false so the panel scrolls. Example: step 15 with delta 4 gives 16,
    /// clamped to between 1 and 32 DPI-scaled pixels.
    /// </summary>
    private bool ZoomGraph(float _wheeldelta, float _wheelvalue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
    {
      if (KeyboardShortcuts.KeyboardShortcutManager.IsHotkeyPressed(ZoomHotkey))
      {
        m_convertedXstep += _wheeldelta * 0.25f;
        if (m_convertedXstep < 1 * GUILayout.DPIPixelToScreenConversion) { m_convertedXstep = 1 * GUILayout.DPIPixelToScreenConversion; }
        if (m_convertedXstep > 32 * GUILayout.DPIPixelToScreenConversion) { m_convertedXstep = 32 * GUILayout.DPIPixelToScreenConversion; }
        UpdateGraphWidth();

        return true;
      }

      return false;
    }

    /// <summary>
    /// Emits one segment from the previous value to the current one and advances x by one step.
    /// </summary>
    private static void RenderLineGraph(PrimitiveBuilder<VertexFormatXYC> _b, ref float x, float y, Colour col, float x_step, float _pre, float _cur)
    {
      _b.AddXYC(x, y - (y * _pre), col);
      x += x_step;
      _b.AddXYC(x, y - (y * _cur), col);
    }

    /// <summary>
    /// Draws a tick's batch as adjacent thin bars filling one xstep, each made of two triangles.
    /// When there are more values than pixels, it strides so there is about one bar per pixel.
    /// Example: 40 values at step 15 give stride 2, 20 bars, each 0.75 pixels wide.
    /// </summary>
    private static void RenderBarGraph(PrimitiveBuilder<VertexFormatXYC> _b, ref float _x, float _y0, Colour col, float _x_step, GraphPointBatch _batch)
    {
      if(_batch == null) { _x += _x_step; return; }
      List<float> points = _batch.BatchNormalized;

      float bottom = _x;

      int step = Math.Max((int)(points.Count / _x_step), 1);

      int linesPerPoint = (int)Math.Ceiling(points.Count / (float)step);
      float generatedLineMaxWidth = _x_step / linesPerPoint;

      for (int i = 0; i < points.Count; i += step)
      {
        float p = points[i];
        float top = _y0 - (_y0 * p);
        float next = bottom + generatedLineMaxWidth;

        _b.AddXYC(bottom,	top , col);
        _b.AddXYC(bottom,	_y0, col);
        _b.AddXYC(next,		top	, col);
        _b.AddXYC(next,		top	, col);
        _b.AddXYC(bottom,	_y0	, col);
        _b.AddXYC(next,		_y0	, col);

        bottom = next;
      }

      _x += _x_step;
    }
    /// <summary>
    /// Fills the area between the segment and the baseline y with two triangles, advancing x by one
    /// step.
    /// </summary>
    private static void RenderTriGraph(PrimitiveBuilder<VertexFormatXYC> _b, ref float x, float y, Colour col, float x_step, float _pre, float _cur)
    {
      _b.AddXYC(x, y - (y * _pre), col);
      _b.AddXYC(x, y, col);
      x += x_step;
      _b.AddXYC(x, y - (y * _cur), col);

      _b.AddXYC(x, y - (y * _cur), col);
      _b.AddXYC(x - x_step, y, col);

      _b.AddXYC(x, y, col);
    }

    /// <summary>
    /// Draws only the visible window of samples. Example: panel 3000, viewport 600, scroll 0 and
    /// step 15 give offset (2400 / 15) - 1 = 159, sampleCount 41 and end 201, so scroll value 0
    /// shows the newest samples.
    /// </summary>
    private void RenderGraphs(TimeSpan _deltatime, rect _contentarea)
    {
      if (m_graphData == null) { return; }

      m_lineOverlayBuffer.Reset();
      rect relRect = new rect(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, true);


      rect ScrollClient_relRect = m_scrollparent.RelativeContentRect;
      int sampleCount = (int)(ScrollClient_relRect.w / m_convertedXstep) + 1;
      int offset = Math.Max((int)(((relRect.w-ScrollClient_relRect.w)+m_scrollparent.HorizontalScrollValue) / m_convertedXstep)-1, 0);
      int end = offset + sampleCount + 1;

      foreach (eGraph graph in m_renderOrder)
      {
        IList<GraphPoint> list = m_graphData[graph];
        eGraphType type = m_graphTypes[graph];
        PrimitiveBuilder<VertexFormatXYC> b = m_builders[type];

        var col = m_graphColors[graph];

        // Starting at (offset + 1) * step matches the drawn position of sample offset.
        float x = (offset + 1) * m_convertedXstep;
        float y = relRect.h;

        if (type == eGraphType.Bar) { for (int i = offset; i < Math.Min(end, list.Count); i++) { GraphPointBatch gData = list[i] as GraphPointBatch; RenderBarGraph(b, ref x, y, col, m_convertedXstep, gData); } }
        else { for (int i = offset + 1; i < Math.Min(end, list.Count); i++) { GraphPoint prev = list[i - 1], current = list[i]; RenderLineGraph(b, ref x, y, col, m_convertedXstep, prev.Normalized, current.Normalized); } }

        // The builder is ended and reset after each series, so the next series of the same type
        // starts empty.
        b.End(false);
        b.Reset();
      }

      float tagWidth = GUILayout.CalculateValue(TagWidth, 0, _contentarea.w);
      float tagHeight = GUILayout.CalculateValue(TagHeight, 0, _contentarea.h);

      // Every tag is processed, not just the visible ones; a tag within 0.75 of a tag width of the
      // last drawn tag is skipped to avoid overlap, and cX starts at -100 so the first tag always
      // draws. The colour comes from the first tag of that tick.
      if (m_tagNamesForTick.Count > 0)
      {
        int cX = -100;
        float offset2 = tagWidth * 0.75f;//if we get within this offs of the previous tag's x step, we dont render to avoid overlap
        foreach (Tuple<int, DebugTag[]> tags in m_tagNamesForTick)
        {
          int x = (int)(m_convertedXstep * (tags.Item1 + 1));
          if (x - cX <= offset2) { continue; }

          Colour col = GetTagColor(tags.Item2[0]);
          int hw = (int)(tagWidth / 2);
          int sX = x - hw;
          if (m_tagIcon != null)
          {
            Scene.DrawTexturedQuadRegion(m_tagIcon, new rect(sX, 0, tagWidth, tagHeight, true), new rect(0, 0, m_tagIcon.width, m_tagIcon.height), col);
          }
          else { Scene.DrawQuad(sX, 0, tagWidth, tagHeight, col); }
          // A stem runs from the bottom of the tag icon to the bottom of the panel.
          m_lineOverlayBuffer.AddXYC(x, tagHeight, col);
          m_lineOverlayBuffer.AddXYC(x, _contentarea.h, col);

          cX = x;
        }
      }

      if (m_hoverPoint != null)
      {
        // If a tag sits on the hovered sample (pointX / step - 1, for example 45 / 15 - 1 = 2),
        // the marker line starts below the icon instead of at the top.
        float calc1 = m_tagNamesForTick.Any(_t => _t.Item1 == (int)(m_hoverPointX / m_convertedXstep) - 1) ? tagHeight : 0;
        float calc2 = relRect.h - (relRect.h * m_hoverPoint.Normalized);
        Colour col = m_graphColors[m_hoverPoint.GraphType];
        m_lineOverlayBuffer.AddXYC(m_hoverPointX, calc1, col);
        m_lineOverlayBuffer.AddXYC(m_hoverPointX, relRect.h, col);
        Scene.DrawEllipse(m_hoverPointX, calc2, POINT_HIGHLIGHT_RADIUS, POINT_HIGHLIGHT_RADIUS, POINT_HIGHLIGHT_SMOOTHNESS, col);
      }

      m_lineOverlayBuffer.End(false);
    }

    /// <summary>
    /// Draws the hover text in a padded box in the top-right corner of the scroll panel's content
    /// area.
    /// </summary>
    private void RenderGraphInformation(TimeSpan _deltatime, rect _contentarea)
    {
      if (m_hoverPoint == null) { return; }
      float height = m_font.FontHeight + 4;
      float width = m_font.GetWidth(m_hoverStr) + 4;
      float x = _contentarea.w - width - 4;
      float y = _contentarea.y + 4;

      Scene.DrawQuad(x, y, width + 4, height + 4, TooltipColor);
      TextEditor.TextRenderer.DrawText(m_hoverStr, x + 4, y + 4, m_font, eFontAlign.Left | eFontAlign.Left, eFontAlign.Centre, TooltipTextColor);
    }

    private const int POINT_LINE_DEVIATION = 10;
    private const int MAX_LINE_DISTANCE = 20;
    private const int POINT_HIGHLIGHT_RADIUS = 2;
    private const int POINT_HIGHLIGHT_SMOOTHNESS = 16;

    /// <summary>
    /// Unknown tag types are drawn white.
    /// </summary>
    public Colour GetTagColor(DebugTag _tag)
    {
      switch (_tag.Type)
      {
        case eTagNameType.eTagUserEvent: return Colour_eTagUserEvent;
        case eTagNameType.eTagGameEvent: return Colour_eTagGameEvent;
        case eTagNameType.eTagGraphicsEvent: return Colour_eTagGraphicsEvent;
      }

      return Colour.White;
    }

    #endregion

    /// <summary>
    /// Frees this instance's buffers, icon and popup, and unsubscribes its GUI handler; static
    /// tracking keeps running until StopTracking.
    /// </summary>
    public override void Destroy()
    {
      m_lineOverlayBuffer.Free();
      m_tagTagPopupWindow.Destroy();
      if (m_tagIcon != null) { m_tagIcon.Dispose(); }
      foreach (KeyValuePair<eGraphType, PrimitiveBuilder<VertexFormatXYC>> kvp in m_builders) { kvp.Value.Free(); }
      DebuggerManager.OnStatsUpdated.Remove(StatsUpdated_GUI);
      base.Destroy();
    }

    #region IGadget

    /// <summary>
    /// All three IGadget members delegate to the LayoutManager basic helpers.
    /// </summary>
    public void Load(XmlElement _node) { LayoutManager.BasicLoad(this, _node); }
    public void AddLayout(XmlElement _node, LayoutInstanceID _instance) { LayoutManager.BasicAddLayout(this, _node, _instance); }
    public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument) { return LayoutManager.BasicSave(this, _parentNode, _parentDocument); }

    #endregion
  }
}
