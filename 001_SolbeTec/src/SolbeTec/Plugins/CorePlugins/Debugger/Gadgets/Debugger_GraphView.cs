/*
 * Records debugger stats into capped per-graph sample histories and draws them as a scrollable,
 * zoomable strip of line and bar graphs, with tag markers and hover readouts. The static
 * BeginTracking and StopTracking own the shared history. For each stats update,
 * StatsUpdated_Static appends raw memory, FPS and per-update FPS batches plus derived averages.
 * Each view instance's StatsUpdated_GUI then resizes the graph panel and refreshes the value
 * labels. Rendering uses the scroll offset and x step to draw only the visible samples, and the
 * mouse handlers map panel coordinates back to sample indices for hover text and tag popups.
 * GraphPoint scales every value against a static running maximum, so StopTracking clears those
 * maxima together with the samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Utils;
using SolbeTec.Graphics;
using SolbeTec.TextEditor;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins.Debugger.Gadgets
{
  /// <summary>
  /// Uses the same action name and "Global" context that ZoomGraph checks, with CTRL as its first
  /// argument.
  /// </summary>
  [FrameBasedInputDefault("CTRL", "DebuggerGraphView_ZoomCommand", "Global", "Zoom")]
  public class Debugger_GraphView : GUIBase, IGadget, IDebugView
	{
		#region Static

		/// <summary>
		/// Number of stats updates after BeginTracking that are counted but not stored as samples.
		/// </summary>
		private const       int                   IGNORE_INITIAL_TICKS             =    5;
		/// <summary>
		/// Squared screen distance, equal to 20 pixels, that the mouse may move from where a tag
		/// popup opened during a left-button drag before the popup closes.
		/// </summary>
		private const       int                   TOOLTIP_MOUSE_DISTANCE_TO_DEACTIVATE = 400;
        /// <summary>
        /// Zoom bounds for the x step in unscaled pixels; ZoomGraph multiplies them by the DPI
        /// conversion.
        /// </summary>
        private const       int                   MIN_XSTEP = 1;
        private const       int                   MAX_XSTEP = 32;
        /// <summary>
        /// Minimum hit tolerance in pixels for segment tests; the x step is used instead when it is
        /// larger.
        /// </summary>
        private const       int                   POINT_LINE_DEVIATION    =  10;
        private const       int                   MAX_LINE_DISTANCE       =  20;
        private const       int                   POINT_HIGHLIGHT_RADIUS  =   2;
        private const       int                   POINT_HIGHLIGHT_SMOOTHNESS = 16;
        /// <summary>
        /// Cap on samples per graph; once reached, each new sample evicts the oldest one.
        /// </summary>
        private const       int                   MAX_SAMPLE_COUNT        = 8192;
        /// <summary>
        /// Counts updates up to IGNORE_INITIAL_TICKS and then stays there, which fixes the tag
        /// index offset computed from it at 4.
        /// </summary>
        private static      int                   m_ignoreTickCount       =    0;
        /// <summary>
        /// Endpoints passed to m_line when it is created; DistanceToGraphPoint writes their
        /// coordinates and then calls m_line.Calculate before testing.
        /// </summary>
        private static      ipoint                m_pStart;
		private static      ipoint                m_pEnd;
		private static      iline                 m_line;
        /// <summary>
        /// Sample history per graph, null while not tracking, so every handler checks for null
        /// first. All five lists gain one point per stored update and lose one per eviction, so
        /// they always have the same length.
        /// </summary>
        private static      IDictionary<eGraph, IList<GraphPoint>> m_graphData;
        /// <summary>
        /// Pairs of sample index and the tags reported with that update. They stay in ascending
        /// index order because entries are only appended, and indices are only ever shifted down
        /// all together.
        /// </summary>
        private static      IList<Tuple<int, DebugTag[]>>          m_tagNamesForTick;

        #endregion

        #region Members

        /// <summary>
        /// Localized readout for the hovered point that RenderGraphInformation draws; null when
        /// nothing is hovered.
        /// </summary>
        private   string                m_hoverStr   = null;
        /// <summary>
        /// Sample index of the tag whose popup is open, or -1 when no tag popup is active.
        /// </summary>
        private  int                 m_activeTagName         = -1;
        /// <summary>
        /// Pixel distance between adjacent samples. The XStep setter derives it, and zooming then
        /// changes it directly.
        /// </summary>
        private  float               m_convertedXstep;
        /// <summary>
        /// Layout value behind XStep, kept as given; zooming never writes back to it.
        /// </summary>
        private  GUIAlignmentInput   m_xStep;

        /// <summary>
        /// Subscribes to stats updates before the layout exists. This works because
        /// UpdateGraphWidth returns early while m_graphPanel is still null.
        /// </summary>
        public Debugger_GraphView()
        {
            m_tagTagPopupWindow = new GraphView_TagPopupWindow(this);
            DebuggerManager.OnStatsUpdated += StatsUpdated_GUI;
            
            // XStep must be set before the layout callback runs, because that callback sizes the
            // graph panel from m_convertedXstep.
            XStep                      = new SolbeTec.GUI.GUIAlignmentInput(15.0f, eGUIAlignmentMode.PixelInput, true);
            TooltipColor               = new Colour(0x86000000);
            TooltipTextColor           = Colour.White;
            base.StyleName             = "debugger_graph_view";

            // Subscribed before the layout is added and LayoutCreated is called, so the callback
            // is in place whenever that event fires.
            OnLayoutCreated += Callback_LayoutCreated;
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_GraphView")), null);
            LayoutCreated();

            m_font = FontManager.GetFont(SolbeTec.IDE.DefaultFont, SolbeTec.IDE.DefaultFontSize, SolbeTec.IDE.DefaultFontStyle, SolbeTec.IDE.DefaultFontStyleAA, SolbeTec.IDE.DefaultFontStyleName, 0, true);
        }

        /// <summary>
        /// Restarts the shared history from empty for every view. Stopping and restarting tracking
        /// also clears the GraphPoint maxima and the initial-tick skip. The popup is replaced by a
        /// fresh instance, and the labels show zero until the next stats update refreshes them.
        /// </summary>
        public void Reset()
        {
            m_ignoreTickCount   = 0;
            m_hoverPoint        = null;
            m_hoverStr          = null;
            m_tagTagPopupWindow.Close(eWindowCloseReason.Undefined);
            m_tagTagPopupWindow = new GraphView_TagPopupWindow(this);

            StopTracking();
            BeginTracking();
            UpdateGraphWidth();
            foreach(var label in m_graphLabels.Values)
            {
                label.LocalisationArguments = new string[] { "0" };
            }
        }

        /// <summary>
        /// Creates an empty list for every eGraph below Count and subscribes the static recorder.
        /// The current stats are processed at once, so that call counts as the first of the ignored
        /// ticks.
        /// </summary>
        public static void BeginTracking()
        {
            m_graphData = new Dictionary<eGraph, IList<GraphPoint>>();
            m_tagNamesForTick = new List<Tuple<int, DebugTag[]>>();
            for (int i = 0; i < (int)eGraph.Count; ++i)
            {
                m_graphData[(eGraph)i] = new List<GraphPoint>(1024);
            }
            DebuggerManager.OnStatsUpdated += StatsUpdated_Static;

            m_ignoreTickCount = 0;
            StatsUpdated_Static(DebuggerManager.GetStats());
        }

        /// <summary>
        /// Drops the history and the GraphPoint maxima together. Views then treat the null history
        /// as nothing to draw, label or hit-test.
        /// </summary>
        public static void StopTracking()
        {
            m_graphData = null;
            m_tagNamesForTick = null;
            GraphPoint.Reset();
            DebuggerManager.OnStatsUpdated -= StatsUpdated_Static;
        }

        /// <summary>
        /// Once the initial ticks have passed, appends one point to each graph per update, evicting
        /// the oldest sample first when the cap is reached. It also records any tags reported with
        /// the update. MemoryAverage is the mean over all stored Memory samples, while
        /// SampledFpsAverage is the mean of only the last two SampledFps values.
        /// </summary>
        private static void StatsUpdated_Static(TargetStats _stats)
        {
            if (m_graphData == null)
            {
                return;
            }

            if (m_ignoreTickCount >= IGNORE_INITIAL_TICKS)
            {
                // Each of these constructors updates the static maxima as soon as it runs, before
                // any eviction or append below.
                var memPoint = new GraphPoint(eGraph.Memory, _stats.MemUsed);
                var sampledFpsPoint = new GraphPointBatch(eGraph.SampledFps, _stats.SampledFps, _stats.FpsPerTick);
                var fpsPoint = new GraphPoint(eGraph.Fps, _stats.Fps);
                
                // We need to keep the latest MAX_SAMPLE_COUNT samples, but also
                // the tag names that go with those samples. So, if we are at any
                // point at MAX_SAMPLE_COUNT prior to adding a new sample, we first
                // need to remove a sample from the front, and also remove the tag
                // associated with it, or reduce tag indices by one for any following
                // samples.
                if (m_graphData.Values.Max(_l => _l.Count) >= MAX_SAMPLE_COUNT)
                {
                    // Moves every tag index down by one. A tag on the evicted sample (index 0) is
                    // removed instead, and i steps back so the entry that slides into its slot is
                    // still visited.
                    for (var i = 0; i < m_tagNamesForTick.Count; ++i)
                    {
                        var storedValue = m_tagNamesForTick[i];
                        if (storedValue.Item1 - 1 < 0)
                        {
                            m_tagNamesForTick.RemoveAt(i);
                            --i;
                        }
                        else
                        {
                            m_tagNamesForTick[i] = new Tuple<int, DebugTag[]>(storedValue.Item1 - 1, storedValue.Item2);
                        }
                    }
                    // Enum.GetValues lists values in ascending order, so Count comes last; the
                    // break stops there because Count has no list.
                    foreach (var val in Enum.GetValues(typeof(eGraph)))
                    {
                        if (((eGraph)val) == eGraph.Count)
                        {
                            break;
                        }
                        m_graphData[(eGraph)val].RemoveAt(0);
                    }
                }

                m_graphData[eGraph.Memory].Add(memPoint);
                m_graphData[eGraph.SampledFps].Add(sampledFpsPoint);
                m_graphData[eGraph.Fps].Add(fpsPoint);
                
                // Computed after the new samples are appended, so the averages include them. For
                // example, stored SampledFps values 30, 40 and 50 give a SampledFpsAverage point
                // of 45, the mean of the last two.
                var avgMemPoint = new GraphPoint(eGraph.MemoryAverage, SafeAverage(m_graphData[eGraph.Memory], (_p) => _p.Value));
                var avgSampledFpsPoint = new GraphPoint(eGraph.SampledFpsAverage, SafeAverageSample(m_graphData[eGraph.SampledFps], 2, (_p) => _p.Value));

                m_graphData[eGraph.MemoryAverage].Add(avgMemPoint);
                m_graphData[eGraph.SampledFpsAverage].Add(avgSampledFpsPoint);
            }
            else
            {
                ++m_ignoreTickCount;
            }

            // Tags are kept even during the ignored ticks, using the index computed below.
            if (_stats.TagNames != null && _stats.TagNames.Length != 0)
            {
                // Offset added to the Memory sample count. Across the five ignored ticks it runs
                // from 0 to 4, because the counter was just incremented, and it then stays at 4.
                // For example, a tag arriving when 10 Memory samples are stored is filed at index
                // 14.
                int count = m_ignoreTickCount - 1;

                // Drops the oldest tag when the list length plus that offset would reach the cap.
                if (m_tagNamesForTick.Count + count >= MAX_SAMPLE_COUNT)
                {
                    m_tagNamesForTick.RemoveAt(0);
                }

                // The Memory count is read after this update's points were appended.
                m_tagNamesForTick.Add(new Tuple<int, DebugTag[]>(m_graphData[eGraph.Memory].Count + count, _stats.TagNames));
            }
        }

        /// <summary>
        /// Wires the child gadgets once the layout exists. It hooks wheel, mouse, scroll and render
        /// events on the scroll panel, adds a graph panel whose width tracks the sample count, and
        /// binds the per-graph labels. It creates one primitive builder per graph type, shared by
        /// all graphs of that type. It ends with a stats refresh so the panel and labels match the
        /// current history.
        /// </summary>
        private void Callback_LayoutCreated()
        {
            GUIBase graphHelp = FindGadget("graph_help");

            if (graphHelp != null)
            {
                graphHelp.ToolTipLocalisationCaption = global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.Platform.OSTypeEnum.macOS ? 
                    "Debugger_Graph_Help_Mac" : 
                    "Debugger_Graph_Help";
            }

            m_scrollparent = FindGadget<ScrollPanel>("scrollparent");
            m_scrollparent.OnMouseWheel    += ZoomGraph;
            m_scrollparent.ScrollPanelFlags = eScrollPanelFlags.AlignScrollbarsWithEdges    | 
                                              eScrollPanelFlags.ShowOnlyVisibleScrollBar     |
                                              eScrollPanelFlags.Shy;

            m_scrollparent.OnMouseOver     += MouseOverGraph;
            m_scrollparent.OnMouseMove     += MouseMoveGraph;
            m_scrollparent.OnLeave         += MouseLeaveGraph;
            m_scrollparent.OnScroll        += ScrollParent_Scroll;
            // The graph panel is pinned to the right with zero width and ignores the mouse, so the
            // scroll panel handlers receive all input. UpdateGraphWidth sets its real width later.
            m_graphPanel                    = new GUIBase();
            m_graphPanel.Width              = new GUIAlignmentInput(0, eGUIAlignmentMode.PixelInput);
            m_graphPanel.Right              = new GUIAlignmentInput(1.0f, eGUIAlignmentMode.PixelInput);
            m_graphPanel.Top                = new GUIAlignmentInput(1, eGUIAlignmentMode.PixelInput);
            m_graphPanel.Bottom             = new GUIAlignmentInput(1, eGUIAlignmentMode.PixelInput);
            m_graphPanel.HandleMouseEvents  = false;

            m_scrollparent.AddChildGadget(m_graphPanel);

            for (int i = 0; i < m_renderOrder.Length; ++i)
            {
                var graphType = m_renderOrder[i];

                var graphLabel = FindGadget<Label>("label_" + graphType.ToString());
                if (graphLabel != null)
                {
                    m_graphLabels[graphType] = graphLabel;
                    // The label takes the graph colour with full alpha, so a translucent graph
                    // colour still gives an opaque label.
                    graphLabel.ContentColour = new Colour(m_graphColors[graphType]) { alphaf = 1.0f };
                    graphLabel.LocalisationArguments = new []{"0"};
                }

                // Bars are filled triangles and lines are segment pairs, so each eGraphType maps
                // to one primitive type. The first graph found with a given type creates that
                // type's builder.
                var type = ePrimType.LineList;
                var graphPrimType = m_graphTypes[graphType];
                switch (graphPrimType)
                {
                    case eGraphType.Line:
                        type = ePrimType.LineList;
                        break;
                    case eGraphType.Bar:
                        type = ePrimType.TriList;
                        break;
                }
                if (!m_builders.ContainsKey(graphPrimType))
                {
                    m_builders[graphPrimType] = new PrimitiveBuilder(type, null, VertexFormat.Standard2D_NoTexture, 1536, "Debugger Graph View");
                }
            }

            m_graphPanel.OnClientRender   += RenderGraphs;
            m_scrollparent.OnPostRender   += RenderGraphInformation;
            StatsUpdated_GUI(DebuggerManager.GetStats());
        }

        /// <summary>
        /// Tracks whether the view is scrolled away from the newest samples. m_freezeScroll rises
        /// when the horizontal value leaves zero and falls when it returns to zero, and
        /// UpdateGraphWidth compensates for growth only while it is positive. Vertical scrolling is
        /// ignored.
        /// </summary>
        private void ScrollParent_Scroll(eGUIDirection _scrolldirection, float _scrollvalue)
        {
            if (_scrolldirection == eGUIDirection.Horizontal)
            {
                if (m_preHorScrollValue == 0.0f && _scrollvalue != 0.0f)
                {
                    ++m_freezeScroll;
                }
                else if (m_preHorScrollValue != 0.0f && _scrollvalue == 0.0f)
                {
                    --m_freezeScroll;
                }
                m_preHorScrollValue = _scrollvalue;
            }
        }

        /// <summary>
        /// Resizes the panel and rewrites the four value labels from the update and the stored
        /// history. The SampledFpsAverage label averages every stored SampledFps value, unlike the
        /// graphed average, which uses only the last two; Fps gets no label here.
        /// </summary>
        private void StatsUpdated_GUI(TargetStats _stats)
        {
            if (m_graphData == null)
            {
                return;
            }

            UpdateGraphWidth();

            if (m_graphLabels.ContainsKey(eGraph.Memory))
            {
                m_graphLabels[eGraph.Memory].LocalisationArguments = new []{DebuggerHelpers.PrettyBytes(_stats.MemUsed, 2) + " MB"};
            }
            if (m_graphLabels.ContainsKey(eGraph.SampledFps))
            {
                m_graphLabels[eGraph.SampledFps].LocalisationArguments = new []{_stats.SampledFps.ToString("0")};
            }
            if (m_graphLabels.ContainsKey(eGraph.MemoryAverage))
            {
                m_graphLabels[eGraph.MemoryAverage].LocalisationArguments = new []
                {
                    DebuggerHelpers.PrettyBytes(SafeAverage(
                                                    m_graphData[eGraph.Memory], 
                                                    (_p) => _p.Value), 
                                                2) + " MB"
                };
            }
            if (m_graphLabels.ContainsKey(eGraph.SampledFpsAverage))
            {
                m_graphLabels[eGraph.SampledFpsAverage].LocalisationArguments = new []
                {
                    SafeAverage(
                        m_graphData[eGraph.SampledFps],
                        (_p) => _p.Value).ToString("0")
                };
            }
        }

        /// <summary>
        /// Returns 0 for an empty list, because Enumerable.Average throws on an empty sequence.
        /// </summary>
        private static float SafeAverage(ICollection<GraphPoint> _list, Func<GraphPoint, float> _delegate)
        {
            if (_list.Count == 0)
            {
                return 0.0f;
            }
            return _list.Average(_delegate);
        }

        /// <summary>
        /// Averages only the last _samples points. With 5 points and _samples 2 it skips 3 and
        /// averages the last two; with 1 point it skips none.
        /// </summary>
        private static float SafeAverageSample(IList<GraphPoint> _list, int _samples, Func<GraphPoint, float> _delegate)
        {
            if (_list.Count == 0)
            {
                return 0.0f;
            }
            return _list.Skip(Math.Max(_list.Count - _samples, 0)).Average(_delegate);
        }

        /// <summary>
        /// Sizes the graph panel to the sample count times the x step, so 100 samples at 6 pixels
        /// give 600 pixels. While the view is frozen, a layout handler then shifts the horizontal
        /// scroll by the expression below, which reduces to minus one step. That keeps the same
        /// samples in view as the panel grows, and also at the cap, where the width stays fixed but
        /// the samples slide one step left.
        /// </summary>
        private void UpdateGraphWidth()
        {
            // Before the layout callback runs there is no panel to size.
            if (m_graphPanel == null)
            {
                return;
            }
            if (m_graphData == null)
            {
                m_graphPanel.Width = null;
                return;
            }
            m_graphPanel.RequireRender = true;
            var maxSamples = (float)m_graphData.Values.Max((_l) => _l.Count);
            var newsize = maxSamples * m_convertedXstep;
            m_graphPanel.Width = new GUIAlignmentInput(newsize, eGUIAlignmentMode.PixelInput);
            // Deferred to the next layout update so the scroll applies to the new width.
            m_scrollparent.OnLayoutUpdate += (_upd, _rect, _clip) =>
            {
                m_scrollparent.OnLayoutUpdate.RemoveThis();
                if (m_freezeScroll > 0)
                {
                    // The scroll handler is detached around this programmatic scroll so the shift
                    // does not change m_freezeScroll.
                    m_scrollparent.OnScroll -= ScrollParent_Scroll;
                    m_scrollparent.Scroll(eGUIDirection.Horizontal, m_scrollparent.HorizontalScrollValue +
                                                                  ((maxSamples - 1) * m_convertedXstep - newsize));
                    
                    m_scrollparent.OnScroll += ScrollParent_Scroll;
                    RequireRender = true;
                }
            };
        }

        /// <summary>
        /// Converts the mouse position into graph-panel coordinates, then gives tags priority: a
        /// tag marker under the mouse opens its popup and ends the handler. Otherwise the nearest
        /// graph point is found and its value formatted. Memory is shown in megabytes with two
        /// decimals and FPS values with no decimals, then the text is localized with the graph's
        /// key.
        /// </summary>
        private void MouseOverGraph(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_graphData == null)
            {
                return;
            }

            m_scrollparent.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
            m_graphPanel.Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);

            var mousePos = new point(_mousex, _mousey);

            var tagWidth = GUILayout.CalculateValue(TagWidth, 0.0f, RelativeContentRect.w);
            var tagHeight = GUILayout.CalculateValue(TagHeight, 0.0f, RelativeContentRect.h);

            // Each tag is tested as a tagWidth by tagHeight rectangle at the top, centred on its
            // sample's x of step × (index + 1).
            foreach (var tagName in m_tagNamesForTick)
            {
                var temp = m_convertedXstep * (tagName.Item1 + 1);
                var tagRect = new rect(temp - tagWidth / 2.0f, 0.0f, tagWidth, tagHeight);
                if (tagRect.Contains(mousePos))
                {
                    ActivateTagToolTip(tagName);
                    m_tagTooltipScreenPos = new ipoint(WindowManager.MouseX, WindowManager.MouseY);
                    return;
                }
            }
            var oldHoverPoint = m_hoverPoint;
            if (GetGraphPointAtPos(mousePos.x, mousePos.y, out m_hoverPoint, out m_hoverPointX))
            {
                RequireRender = true;

                switch (m_hoverPoint.GraphType)
                {
                    case eGraph.Memory:
                    case eGraph.MemoryAverage:
                    {
                        m_hoverStr = string.Concat(DebuggerHelpers.PrettyBytes(m_hoverPoint.Value, 2), " MB");
                        break;
                    }
                    case eGraph.SampledFps:
                    case eGraph.SampledFpsAverage:
                    case eGraph.Fps:
                    {
                        m_hoverStr = m_hoverPoint.Value.ToString("0");
                        break;
                    }
                    default:
                    {
                        m_hoverStr = m_hoverPoint.Value.ToString(ms_floatingpointFormat);
                        break;
                    }
                }
                m_hoverStr = Language.GetString(m_graphText[m_hoverPoint.GraphType], m_hoverStr);
            }
            else
            {
                // With no point found, this re-renders only when an earlier hover has to be
                // cleared.
                RequireRender = oldHoverPoint != m_hoverPoint;
                m_hoverStr = null;
            }
        }

        /// <summary>
        /// Acts only on left-button drags while a tag popup is open. The popup stays open while the
        /// mouse is over it or still at its opening position, and also while the mouse is within 20
        /// pixels of that position. Beyond that it closes.
        /// </summary>
        private void MouseMoveGraph(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons != eMouseButtons.Left || m_activeTagName == -1)
            {
                return;
            }

            if (m_tagTooltipScreenPos == null)
            {
                DeactivateTagToolTip();
                return;
            }

            var mousePos = new point(WindowManager.MouseX, WindowManager.MouseY);

            if (m_tagTooltipScreenPos == mousePos)
            {
                return;
            }

            if (m_tagTagPopupWindow.AbsoluteMouseInputRect.Contains(mousePos))
            {
                return;
            }

            if (mousePos.DistanceSquared(m_tagTooltipScreenPos) > TOOLTIP_MOUSE_DISTANCE_TO_DEACTIVATE)
            {
                DeactivateTagToolTip();
            }
        }

        /// <summary>
        /// Clears the hover readout, re-rendering only if a point was shown.
        /// </summary>
        private void MouseLeaveGraph(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_hoverPoint != null) RequireRender = true;
            m_hoverPoint = null;
            m_hoverStr   = null;
        }

        /// <summary>
        /// Opens the popup for a tag entry, keyed by its sample index, so hovering the same tag
        /// again does nothing. The popup is placed one tag height below the mouse and is not
        /// allowed to flip.
        /// </summary>
        private void ActivateTagToolTip(Tuple<int, DebugTag[]> _tagPair)
        {
            if (m_activeTagName == _tagPair.Item1)
            {
                return;
            }

            DeactivateTagToolTip();
            m_activeTagName = _tagPair.Item1;
            m_tagTagPopupWindow.SetTags(m_activeTagName, _tagPair.Item2);

            var tagHeight = GUILayout.CalculateValue(TagHeight, 0.0f, m_graphPanel.RelativeContentRect.h);

            point initialPos = new point(WindowManager.MouseX, WindowManager.MouseY + tagHeight);
            m_tagTagPopupWindow.ActivateAt(initialPos, null, makeImmortal: true, allowFlip: false);
        }

        /// <summary>
        /// Does nothing when no popup is open; otherwise it closes the popup and forgets its
        /// opening position.
        /// </summary>
        private void DeactivateTagToolTip()
        {
            if (m_activeTagName == -1)
            {
                return;
            }
            
            m_tagTagPopupWindow.DeactivatePopup();
            m_activeTagName = -1;
            m_tagTooltipScreenPos = null;
        }

	    /// <summary>
	    /// Maps a panel position to a sample and returns the nearest line graph at that sample,
	    /// falling back to the single bar value under the mouse. Sample i is drawn at x = step × (i
	    /// + 1), so one step is removed first, and positions left of the first sample find nothing.
	    /// With step 6, x 27 maps to sample 3.5 and stays on sample 3, since only a fraction above
	    /// 0.5 moves on; x 28 maps to about 3.67 and moves to sample 4. _pointX returns the panel x
	    /// of the chosen point.
	    /// </summary>
	    private bool GetGraphPointAtPos(float _mousex, float _mousey, out GraphPoint _point, out float _pointX)
	    {
		    var step = m_convertedXstep;

		    // The line and its endpoints are created on first use and then reused for every test.
		    if (m_line == null)
		    {
			    m_pStart = new ipoint();
			    m_pEnd   = new ipoint();

				m_line = new iline(m_pStart, m_pEnd);
		    }

            _pointX = 0;
            _point = null;
            var graphHeight = m_graphPanel.RelativeContentRect.h;

            _mousex -= step;
		    if (_mousex < 0)
		    {
			    return false;
		    }

            var mousesample = _mousex / step;

            var preIndex = (int)mousesample;
            var mousePos = new ipoint((int)(_mousex), (int)(_mousey));

            var nearestPoint = float.MaxValue;
            // Figure out if the mouse is closer to the sample point at
            // the beginning or the end of the line and test against both.
            var currentSampleIndex = preIndex;
            var nextSampleIndex = preIndex + 1;
            // Shift to the nearest point
            if (mousesample - preIndex > 0.5f)
            {
                currentSampleIndex = nextSampleIndex;
                ++nextSampleIndex;
            }
            // Start of the tested segment, in the same shifted space as mousePos, with y at the
            // panel bottom where a zero value sits.
            var graphCurrentPoint = new ipoint((int)(step * currentSampleIndex), graphHeight);
            _pointX = step * nextSampleIndex;

            // Only line graphs are tested, in m_processOrder. A graph is skipped unless it has
            // both the current and the next sample. A later graph replaces the match only with a
            // strictly smaller distance, so on a tie the earlier one, starting with Fps, is kept.
            foreach (var _graph in m_processOrder)
		    {
                var graphType = m_graphTypes[_graph];
		        if (graphType != eGraphType.Line)
		        {
                    continue;
		        }
                var set = m_graphData[_graph];
	            if (nextSampleIndex >= set.Count || currentSampleIndex >= set.Count || !DistanceToGraphPoint(mousePos, graphCurrentPoint, graphType, set[currentSampleIndex], set[nextSampleIndex], out float distance))
				{
                    continue;
				}
			    if (distance >= nearestPoint)
			    {
				    continue;
			    }
                nearestPoint = distance;
                _point = set[currentSampleIndex];
	        }
            if (_point != null)
            {
                return true;
            }
            // Bar fallback: picks the batch value under the mouse within sample preIndex; the
            // mouse y plays no part. With a 4-value batch and the mouse 0.6 of the way across the
            // step, index 2 is chosen and _pointX becomes (0.5 + preIndex + 1) × step. The new
            // GraphPoint goes through the constructor, so it updates the static maxima like any
            // other point.
            var sampleSet = m_graphData[eGraph.SampledFps];
            if (preIndex < sampleSet.Count)
            {
                var sampleBatch = sampleSet[preIndex] as GraphPointBatch;
                var index = (int)((mousesample - preIndex) * sampleBatch.BatchValues.Count);
                if (index >= 0 && index < sampleBatch.BatchValues.Count)
                {
                    _point = new GraphPoint(eGraph.SampledFps, sampleBatch.BatchValues[index]);
                    var normalized = (float)index / sampleBatch.BatchValues.Count;
                    _pointX = (normalized + preIndex + 1) * step;
                }
            }
            return _point != null;
	    }

        /// <summary>
        /// Loads the shared segment and asks it for the distance to the mouse, with a tolerance of
        /// the x step but never under 10 pixels: step 6 uses 10, step 15 uses 15. For lines the
        /// segment runs from the current point to the next one, a step to the right; for bars it is
        /// a vertical from the value down to the baseline. Heights are h − h × Normalized because
        /// screen y grows downward.
        /// </summary>
        private bool DistanceToGraphPoint(ipoint _checkPoint, ipoint _graphXAndHeight, eGraphType _graph, GraphPoint _current, GraphPoint _next, out float _dist)
        {
            if (_graph == eGraphType.Bar)
            {
                m_pStart.x = _graphXAndHeight.x;
                m_pStart.y = (int)(_graphXAndHeight.y - _graphXAndHeight.y * _current.Normalized);

                m_pEnd.x = _graphXAndHeight.x;
                m_pEnd.y = _graphXAndHeight.y;
            }
            else
            {
                m_pStart.x = _graphXAndHeight.x;
                m_pStart.y = (int)(_graphXAndHeight.y - _graphXAndHeight.y * _current.Normalized);

                m_pEnd.x = (int)(_graphXAndHeight.x + m_convertedXstep);
                m_pEnd.y = (int)(_graphXAndHeight.y - _graphXAndHeight.y * _next.Normalized);
            }

            m_line.Calculate();
            return m_line.IntersectsWith(_checkPoint, out _dist, m_convertedXstep < POINT_LINE_DEVIATION ? POINT_LINE_DEVIATION : m_convertedXstep);
        }

        /// <summary>
        /// Zooms only while the zoom action is held. Each wheel delta changes the step by a quarter
        /// of its amount, clamped to MIN_XSTEP and MAX_XSTEP scaled by the DPI conversion: 1 to 32
        /// pixels at a conversion of 1, 2 to 64 at 2. It returns true only when it zoomed.
        /// </summary>
        private bool ZoomGraph(float _wheeldelta, float _wheelvalue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            if(KeyboardShortcutManager.IsActionDown("Global", ZoomCommand))
            {
                m_convertedXstep += _wheeldelta * 0.25f;
                if(m_convertedXstep < MIN_XSTEP * GUILayout.DPIPixelToScreenConversion)
                {
                    m_convertedXstep = MIN_XSTEP * GUILayout.DPIPixelToScreenConversion;
                }
                if (m_convertedXstep > MAX_XSTEP * GUILayout.DPIPixelToScreenConversion)
                {
                    m_convertedXstep = MAX_XSTEP * GUILayout.DPIPixelToScreenConversion;
                }
                UpdateGraphWidth();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws the visible slice of each graph, then the tag markers and the hover marker. The
        /// first index comes from the view's left edge in panel pixels (panel width − view width +
        /// scroll value), divided by the step, minus one and floored at zero. For example, with
        /// panel 600, view 300, scroll 0 and step 6, drawing starts at sample 49 with 51 visible
        /// points. The end of 101 is capped at the 100 stored samples, and x starts at 300, where
        /// sample 49 sits.
        /// </summary>
        private void RenderGraphs(TimeSpan _deltatime, rect _contentarea)
        {
            if (m_graphData == null)
            {
                return;
            }

            // The overlay buffer gathers tag and hover lines during this pass and is flushed once
            // at the end.
            m_lineOverlayBuffer.Reset();

            var graphPanelRelativeContentRect = new rect(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h);
            var relativeGraphPanelRelativeContentRect = m_scrollparent.RelativeContentRect;

            // Calculate the number of points we should render, based off
            // the current width of the graph panel and the line step size
            int nvis_pts = (int)(relativeGraphPanelRelativeContentRect.w / m_convertedXstep) + 1;

            int active_sample_point = (int)Math.Max((int)((graphPanelRelativeContentRect.w - relativeGraphPanelRelativeContentRect.w + m_scrollparent.HorizontalScrollValue) / m_convertedXstep) - 1, 0);

            // Push the range of visible points up by 1 to draw all lines that have an ending in view
            int num_end_pts         = active_sample_point + nvis_pts + 1;

            // Graphs are drawn in m_renderOrder, later ones over earlier ones. Each type's shared
            // builder is ended and reset per graph, so one graph's vertices are flushed before the
            // next graph reuses the builder.
            foreach (var _graph in m_renderOrder)
            {
                var graphData = m_graphData[_graph];
                var graphType = m_graphTypes[_graph];
                var builder = m_builders[graphType];
                var colour = m_graphColors[_graph];

                float x = (active_sample_point + 1) * m_convertedXstep;
                float y = graphPanelRelativeContentRect.h;

                if (graphType == eGraphType.Bar) // BAR
                {
                    for (int i = active_sample_point; i < Math.Min(num_end_pts, graphData.Count); ++i)
                    {
                        var graphPoint = graphData[i] as GraphPointBatch;
                        RenderBarGraph(builder, ref x, y, colour, m_convertedXstep, graphPoint);
                    }
                }
                else // LINE
                {
                    // Lines start one index later because each segment joins sample i − 1 to
                    // sample i, beginning at the x of sample active_sample_point.
                    for (int i = active_sample_point + 1; i < Math.Min(num_end_pts, graphData.Count); ++i)
                    {
                        GraphPoint graphPoint     = graphData[i - 1];
                        GraphPoint nextGraphPoint = graphData[i];
                        RenderLineGraph(builder, ref x, y, colour, m_convertedXstep, graphPoint.Normalized, nextGraphPoint.Normalized);
                    }
                }

                builder.End();
                builder.Reset();
            }

            var tagWidth = GUILayout.CalculateValue(TagWidth, 0.0f, _contentarea.w);
            var tagHeight = GUILayout.CalculateValue(TagHeight, 0.0f, _contentarea.h);
            if (m_tagNamesForTick.Count > 0)
            {
                // A tag closer than three quarters of a tag width to the last drawn tag is
                // skipped. With width 12 the spacing is 9, so tags at 30, 36 and 42 are drawn at
                // 30 and 42. The starting value of -100 lets the first tag draw.
                int lastTagPos = -100;
                float tagMinSpacing = tagWidth * 0.75f;
                foreach (var tagName in m_tagNamesForTick)
                {
                    var xPos = (int)(m_convertedXstep * (tagName.Item1 + 1));

                    if (xPos - lastTagPos <= tagMinSpacing)
                    {
                        continue;
                    }
                    // A tick that carries several tags is coloured by its first tag.
                    var iconColour = GetTagColor(tagName.Item2[0]);
                    var xOffset = (int)(tagWidth / 2.0f);
                    var xTagPos = xPos - xOffset;
                    if (m_tagIcon != null)
                    {
                        Scene.DrawTexturedQuadRegion(m_tagIcon, new rect(xTagPos, 0.0f, tagWidth, tagHeight), new rect(0.0f, 0.0f, m_tagIcon.width, m_tagIcon.height), iconColour, null);
                    }
                    else
                    {
                        Scene.DrawQuad(xTagPos, 0.0f, tagWidth, tagHeight, iconColour);
                    }
                    // The guide line runs from under the tag icon to the bottom of the graph.
                    m_lineOverlayBuffer.Position(xPos, tagHeight);
                    m_lineOverlayBuffer.Colour(iconColour);
                    m_lineOverlayBuffer.Position(xPos, _contentarea.h);
                    m_lineOverlayBuffer.Colour(iconColour);
                    lastTagPos = xPos;
                }
            }

            if (m_hoverPoint != null)
            {
                // The hover line starts under the tag icon when a tag sits on the hovered sample,
                // whose index is recovered from the hover x as x / step − 1.
                float lineHeight = m_tagNamesForTick.Any(_t => _t.Item1 == (int)(m_hoverPointX / m_convertedXstep) - 1) ? tagHeight : 0.0f;
                float hoverY = _contentarea.h - _contentarea.h * m_hoverPoint.Normalized;
                var hoverCol = m_graphColors[m_hoverPoint.GraphType];
                m_lineOverlayBuffer.Position(m_hoverPointX, lineHeight);
                m_lineOverlayBuffer.Colour(hoverCol);
                m_lineOverlayBuffer.Position(m_hoverPointX, _contentarea.h);
                m_lineOverlayBuffer.Colour(hoverCol);
                Scene.DrawEllipse(m_hoverPointX, hoverY, POINT_HIGHLIGHT_RADIUS, POINT_HIGHLIGHT_RADIUS, POINT_HIGHLIGHT_SMOOTHNESS, hoverCol);
            }
            m_lineOverlayBuffer.End();
        }

        /// <summary>
        /// Draws the hover readout after the scroll panel renders, as a box in its top-right corner
        /// with 4-pixel padding. Nothing is drawn when no point is hovered.
        /// </summary>
        private void RenderGraphInformation(TimeSpan _deltatime, rect _contentarea)
        {
            if (m_hoverPoint == null)
            {
                return;
            }

            float   notestrheight                   = m_font.FontHeight + 4;
            float   notestrwidth                    = m_font.GetWidth(m_hoverStr) + 4;
            float   notestrx                        = _contentarea.w - notestrwidth - 4;
            float   notestry                        = _contentarea.y + 4;

            Scene.DrawQuad(notestrx, notestry, notestrwidth + 4, notestrheight + 4, TooltipColor);
            TextRenderer.DrawText(m_hoverStr, notestrx + 4, notestry + 4, m_font, eFontAlign.Left, eFontAlign.Left, TooltipTextColor);
        }

        /// <summary>
        /// Emits one line-list segment from the previous value to the current one and advances x by
        /// one step.
        /// </summary>
        private static void RenderLineGraph(PrimitiveBuilder _b, ref float x, float y, Colour col, float x_step, float _pre, float _cur)
        {
            _b.Position(x, y - y * _pre);
            _b.Colour(col);
            x = x + x_step;
            _b.Position(x, y - y * _cur);
            _b.Colour(col);
        }

        /// <summary>
        /// Fills one sample's step with a bar per batch value, two triangles each. When a batch has
        /// more values than the step has pixels, values are thinned: 40 values in a 6-pixel step
        /// use every 6th value, giving 7 bars of 6/7 pixel each. With 3 values the stride is 1 and
        /// each bar is 2 pixels wide. A null batch still advances x so later samples stay aligned.
        /// </summary>
        private static void RenderBarGraph(PrimitiveBuilder _b, ref float _x, float _y0, Colour col, float _x_step,
                                            GraphPointBatch _batch)
        {
            if (_batch == null)
            {
                _x = _x + _x_step;
                return;
            }
            var batchNormalized = _batch.BatchNormalized;

            var x = _x;
            var step = Math.Max((int)(batchNormalized.Count / _x_step), 1);
            var subCount = (int)Math.Ceiling(((float)batchNormalized.Count) / step);
            var subX_step = _x_step / subCount;

            for (var i = 0; i < batchNormalized.Count; i += step)
            {
                var norm = batchNormalized[i];
                var yVal = _y0 - _y0 * norm;
                var x1 = x + subX_step;

                _b.Position(x, yVal);
                _b.Colour(col);

                _b.Position(x, _y0);
                _b.Colour(col);

                _b.Position(x1, yVal);
                _b.Colour(col);

                _b.Position(x1, yVal);
                _b.Colour(col);

                _b.Position(x, _y0);
                _b.Colour(col);

                _b.Position(x1, _y0);
                _b.Colour(col);

                x = x1;
            }
            _x = _x + _x_step;
        }

        /// <summary>
        /// Emits two triangles filling the area under a segment from the previous value to the
        /// current one, then advances x by one step.
        /// </summary>
        private static void RenderTriGraph(PrimitiveBuilder _b, ref float x, float y, Colour col, float x_step, float _pre, float _cur)
        {
            _b.Position(x, y - y * _pre);
            _b.Colour(col);

            _b.Position(x, y);
            _b.Colour(col);

            x = x + x_step;

            _b.Position(x, y - y * _cur);
            _b.Colour(col);

            _b.Position(x, y - y * _cur);
            _b.Colour(col);

            _b.Position(x - x_step, y);
            _b.Colour(col);

            _b.Position(x, y);
            _b.Colour(col);
        }

        /// <summary>
        /// Maps a tag's type to its CSS-set colour; any other type gets white.
        /// </summary>
        public Colour GetTagColor(DebugTag _tag)
        {
            switch (_tag.Type)
            {
                case eTagNameType.eTagUserEvent:
                    {
                        return Colour_eTagUserEvent;
                    }
                case eTagNameType.eTagGameEvent:
                    {
                        return Colour_eTagGameEvent;
                    }
                case eTagNameType.eTagGraphicsEvent:
                    {
                        return Colour_eTagGraphicsEvent;
                    }
                default:
                    {
                        return Colour.White;
                    }
            }
        }

        /// <summary>
        /// Frees this view's builders, overlay buffer, popup and icon, and unsubscribes its GUI
        /// handler. The static history and the static subscription are left untouched.
        /// </summary>
        public override void Destroy()
        {
            m_lineOverlayBuffer.Free();
            m_tagTagPopupWindow.Destroy();
            if (m_tagIcon != null)
            {
                m_tagIcon.Dispose();
            }
            foreach (var builder in m_builders)
            {
                builder.Value.Free();
            }
            DebuggerManager.OnStatsUpdated -= StatsUpdated_GUI;
            base.Destroy();
        }

        /// <summary>
        /// Loading, adding a layout and saving all delegate to LayoutManager's basic handling for
        /// this gadget type.
        /// </summary>
        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad<Debugger_GraphView>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<Debugger_GraphView>(this, _node, _instance, true);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }

        #endregion

        #region Members

        /// <summary>
        /// Background colour of the hover readout box.
        /// </summary>
        [CSS("tooltip_color")]             public Colour             TooltipColor     { get; set; }

        [CSS("tooltip_text_color")]        public Colour             TooltipTextColor { get; set; }

        /// <summary>
        /// These colour properties read and write m_graphColors, the table used for drawing and for
        /// label colours.
        /// </summary>
        [CSS("memory_color")]              public Colour             MemoryColor
        {
            get { return m_graphColors[eGraph.Memory]; }
            set { m_graphColors[eGraph.Memory] = value; }
        }
        
        [CSS("fps_color")]                 public Colour             SampledFpsColor
        {
            get { return m_graphColors[eGraph.SampledFps]; }
            set { m_graphColors[eGraph.SampledFps] = value; }
        }

        [CSS("actual_fps_color")]          public Colour             FpsColor
        {
            get { return m_graphColors[eGraph.Fps]; }
            set { m_graphColors[eGraph.Fps] = value; }
        }

        [CSS("memory_avg_color")]          public Colour             MemoryAvgColor
        {
            get { return m_graphColors[eGraph.MemoryAverage]; }
            set { m_graphColors[eGraph.MemoryAverage] = value; }
        }

        [CSS("fps_avg_color")]             public Colour             SampledFpsAvgColor
        {
            get { return m_graphColors[eGraph.SampledFpsAverage]; }
            set { m_graphColors[eGraph.SampledFpsAverage] = value; }
        }

        /// <summary>
        /// Takes an eGraphType value as an int: 0 for line, 1 for bar.
        /// </summary>
        [CSS("memory_graph_type")]       public int                   MemoryGraphType
        {
            get { return (int)m_graphTypes[eGraph.Memory]; }
            set { m_graphTypes[eGraph.Memory] = (eGraphType)value; }
        }
        [CSS("fps_graph_type")]          public int                   FpsGraphType
        {
            get { return (int)m_graphTypes[eGraph.SampledFps]; }
            set { m_graphTypes[eGraph.SampledFps] = (eGraphType)value; }
        }
        /// <summary>
        /// Exposes the draw order as ints. A null or empty value, or an array of eGraph.Count (5)
        /// or more entries, is replaced by a default order that differs from the field's initial
        /// order.
        /// </summary>
        [CSS("graph_render_order")]        public int                  [] RenderOrder
        {
            get { return m_renderOrder.Cast<int>().ToArray(); }
            set
            {
                if (value == null || value.Length == 0 || value.Length >= (int)eGraph.Count)
                {
                    m_renderOrder = new []
                    {
                        eGraph.SampledFps,
                        eGraph.Memory,
                        eGraph.SampledFpsAverage,
                        eGraph.MemoryAverage,
                        eGraph.Fps
                    };
                }
                else
                {
                    m_renderOrder = value.Cast<eGraph>().ToArray();
                }
            }
        }

        /// <summary>
        /// Null falls back to a 6-pixel step; any other value is resolved against the gadget's
        /// content width at the moment it is set.
        /// </summary>
        [CSS("xstep", "the horizontal pixel step between each point")]
        public GUIAlignmentInput       XStep
        {
            get
            {
                return m_xStep;
            }
            set
            {
                m_xStep = value;
                if (value == null)
                {
                    m_convertedXstep = 6.0f;
                    return;
                }
                m_convertedXstep = GUILayout.CalculateValue(value, base.RelativeContentRect.w);
            }
        }
        [CSS("tag_width")]                   public GUIAlignmentInput       TagWidth           { get; set; }

        [CSS("tag_height")]                  public GUIAlignmentInput       TagHeight          { get; set; }

        private string                 m_tagIconPath;

        /// <summary>
        /// Setting the same path again does nothing. A new path disposes the old texture and loads
        /// the new one, which RenderGraphs draws in place of plain tag quads.
        /// </summary>
        [CSS("tag_icon")]                    public string                  TagIcon
        {
            get { return m_tagIconPath; }
            set
            {
                if (m_tagIconPath == value)
                {
                    return;
                }
                m_tagIconPath = value;
                if (m_tagIcon != null)
                {
                    m_tagIcon.Dispose();
                }
                m_tagIcon = TextureManager.Load(ResolveGUIPath(value));
            }
        }

        [CSS("color_user_event")]            public Colour                 Colour_eTagUserEvent     { get; set; }
        [CSS("color_game_event")]            public Colour                 Colour_eTagGameEvent     { get; set; }
        [CSS("color_graphics_event")]        public Colour                 Colour_eTagGraphicsEvent { get; set; }

		/// <summary>
		/// Shared by all views; each constructor fetches it again.
		/// </summary>
		private static   FontTTF            m_font;
		/// <summary>
		/// Drawing order, with later entries drawn on top.
		/// </summary>
		private   eGraph[]           m_renderOrder = new[] { eGraph.SampledFps, eGraph.MemoryAverage, eGraph.Memory, eGraph.SampledFpsAverage, eGraph.Fps };
        /// <summary>
        /// Hit-test order for hover, where earlier entries win ties.
        /// </summary>
        private   eGraph[]           m_processOrder = new[] { eGraph.Fps, eGraph.Memory, eGraph.MemoryAverage, eGraph.SampledFpsAverage, eGraph.SampledFps };
        /// <summary>
        /// One builder per graph type, shared by every graph of that type.
        /// </summary>
        private   Dictionary<eGraphType, PrimitiveBuilder> m_builders  = new Dictionary<eGraphType, PrimitiveBuilder>();
        /// <summary>
        /// Chooses line or bar drawing per graph; only line graphs take part in the nearest-segment
        /// hover search.
        /// </summary>
        private   IDictionary<eGraph, eGraphType>  m_graphTypes = new Dictionary<eGraph, eGraphType>()
        {
            { eGraph.Memory,            eGraphType.Line },
            { eGraph.SampledFps,        eGraphType.Bar },
            { eGraph.MemoryAverage,     eGraphType.Line },
            { eGraph.SampledFpsAverage, eGraphType.Line },
            { eGraph.Fps,               eGraphType.Line },
        };
        private   IDictionary<eGraph, Label> m_graphLabels = new Dictionary<eGraph, Label>();
        private   IDictionary<eGraph, Colour>        m_graphColors = new Dictionary<eGraph, Colour>()
        {
            { eGraph.Memory,            new Colour(0xFF00EE00) },
            { eGraph.SampledFps,        new Colour(0x80FFFF00) },
            { eGraph.MemoryAverage,     new Colour(0xFF40E1EC) },
            { eGraph.SampledFpsAverage, new Colour(0xFF4040EC) },
            { eGraph.Fps,               new Colour(0xFFFFFF00) },
        };
        /// <summary>
        /// Localization keys for the hover text, each filled in with the formatted value.
        /// </summary>
        private   IDictionary<eGraph, string>        m_graphText = new Dictionary<eGraph, string>()
        {
            { eGraph.Memory,            "Debugger_Graph_Mem" },
            { eGraph.SampledFps,        "Debugger_Graph_Fps" },
            { eGraph.MemoryAverage,     "Debugger_Graph_MemAvg" },
            { eGraph.SampledFpsAverage, "Debugger_Graph_FpsAvg" },
            { eGraph.Fps,               "Debugger_Graph_GameFps" },
        };

        private   ScrollPanel        m_scrollparent;
        private GraphPoint m_hoverPoint = null;
        private float m_hoverPointX = 0;
        private   GUIBase            m_graphPanel;
        private   TextureRef         m_tagIcon;
        /// <summary>
        /// Positive while the view is scrolled horizontally away from zero.
        /// </summary>
        private   int                   m_freezeScroll       =   0;
        /// <summary>
        /// Last horizontal scroll value, used to detect moves away from and back to zero.
        /// </summary>
        private   float                 m_preHorScrollValue  =   0.0f;
        /// <summary>
        /// Screen position where the tag popup opened, or null when it is closed.
        /// </summary>
        private ipoint m_tagTooltipScreenPos = null;

        private const string ZoomCommand = "DebuggerGraphView_ZoomCommand";

        private GraphView_TagPopupWindow m_tagTagPopupWindow;
        /// <summary>
        /// Line list for the tag guide lines and the hover line, rebuilt on every render.
        /// </summary>
        private PrimitiveBuilder m_lineOverlayBuffer = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 256, "GraphOverlay");

        /// <summary>
        /// Values double as history keys from 0 upward; Count bounds the loops that create and trim
        /// the lists.
        /// </summary>
        private enum eGraph : byte
		{
			SampledFps = 0,
			Memory,
			SampledFpsAverage,
			MemoryAverage,
			Fps,

			Count
		}
        private enum eGraphType : int
        {
            Line = 0,
            Bar = 1
        }

        /// <summary>
        /// One sample value plus the graph whose running maximum scales it. Averages and game FPS
        /// are redirected to the maximum of their base graph, so they share its vertical scale and
        /// record no extremes of their own. The maxima are static, shared by every point and view
        /// until Reset, and they only ever rise, even when samples are evicted.
        /// </summary>
        private class GraphPoint
        {
            public readonly eGraph GraphType;
            protected readonly eGraph m_redirType;
            public readonly float Value;

            /// <summary>
            /// Graphs scaled by another graph's maximum; any graph not listed uses its own.
            /// </summary>
            private static IDictionary<eGraph, eGraph> HighLowRedirection = new Dictionary<eGraph, eGraph>()
            {
                { eGraph.MemoryAverage,     eGraph.Memory },
                { eGraph.SampledFpsAverage, eGraph.SampledFps },
                { eGraph.Fps,               eGraph.SampledFps }
            };

            protected static IDictionary<eGraph, float> HighestValues = new Dictionary<eGraph, float>();
            protected static IDictionary<eGraph, float> LowestValues = new Dictionary<eGraph, float>();

            public GraphPoint(eGraph _graphType, float _value)
            {
                GraphType = _graphType;
                Value = _value;
                eGraph redirect;
                if (HighLowRedirection.TryGetValue(_graphType, out redirect))
                {
                    m_redirType = redirect;
                    return;
                }
                m_redirType = _graphType;
                if (!HighestValues.ContainsKey(_graphType))
                {
                    HighestValues[_graphType] = _value;
                } 
                else if (_value > HighestValues[_graphType])
                {
                    HighestValues[_graphType] = _value;
                }

                if (!LowestValues.ContainsKey(_graphType))
                {
                    LowestValues[_graphType] = _value;
                }
                else if (_value < LowestValues[_graphType])
                {
                    LowestValues[_graphType] = _value;
                }
            }

            public static void Reset()
            {
                HighestValues = new Dictionary<eGraph, float>();
                LowestValues = new Dictionary<eGraph, float>();
            }

            /// <summary>
            /// Value divided by the redirected graph's maximum, clamped to the range 0.001 to
            /// 0.999, with a zero maximum giving 0.001. With a maximum of 60, a value of 30 gives
            /// 0.5 and 75 gives 0.999. That maximum must already exist, because the dictionary
            /// indexer throws otherwise.
            /// </summary>
            public float Normalized
            {
                get { return MathHelper.Clamp(HighestValues[m_redirType] == 0.0f ? 0.0f : Value / HighestValues[m_redirType], 0.001f, 0.999f); }
            }

            public override string ToString()
            {
                return "[" + GraphType + ", " + Normalized + "] (GraphPoint)";
            }
        }
        /// <summary>
        /// SampledFps point that carries the values measured within one update. The base
        /// constructor records the single value, and then the maximum is raised to the largest
        /// batch value. It needs a non-empty list, since Max throws on an empty one.
        /// </summary>
        private class GraphPointBatch : GraphPoint
        {
            public List<float> BatchValues;

            public GraphPointBatch(eGraph _graphType, float _value, List<float> _batchValues) : base(_graphType, _value)
            {
                BatchValues = _batchValues;
                var highestValue = BatchValues.Max();
                if (!HighestValues.ContainsKey(_graphType))
                {
                    HighestValues[_graphType] = highestValue;
                    return;
                }
                if (highestValue > HighestValues[_graphType])
                {
                    HighestValues[_graphType] = highestValue;
                }
            }

            /// <summary>
            /// Builds a new list on every read, dividing each value by the current maximum and
            /// clamping it like Normalized. With a maximum of 60, values 30 and 60 become 0.5 and
            /// 0.999.
            /// </summary>
            public List<float> BatchNormalized
            {
                get
                {
                    var max = HighestValues[m_redirType];
                    var imax = max != 0.0f ? 1.0f / max : 0.0f;
                    return BatchValues.Select(
                        _val => MathHelper.Clamp(max == 0.0f ? 0.0f : _val * imax, 0.001f, 0.999f)
                    ).ToList();
                }
            }
        }
        #endregion
    }
}
