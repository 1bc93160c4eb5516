/*
 * Shows a popup window where the user picks a preset curve from a shared library of Bezier
 * channels loaded from a JSON file, watches it animate in a preview, and splices it into the
 * active channel of the anim curve being edited. Init builds the UI, loads the library into a
 * static curve once, groups library channels into presets by their ease suffix, and wires the
 * list, button, tick and change-watch callbacks. Hovering a preset sets m_channelIndex, which
 * GraphPanelRender draws with a moving marker timed by TickAnimation. Pressing a preset row runs
 * an undoable action that first restores the points snapshotted when the window opened, then calls
 * ApplyOverWrite or ApplyBetween according to ApplyMode. Which part of the curve is replaced comes
 * from the segment set that UpdateSegmentSelection derives from the selected points. Destroy must
 * unhook the tick, the change watcher and the undo callbacks, because each of them refers back to
 * this window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Graphics;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using static SolbeTec.Core.Utils.Extensions;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using YPoint = SolbeTec.Resources.Point;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    internal class AnimCurveLibraryWindow : PopupWindow
    {
        /// <summary>
        /// Overwrite replaces the whole span from the first to the last selected segment with one
        /// scaled copy of the preset. Between inserts a separate scaled copy into each selected
        /// segment.
        /// </summary>
        public enum eApplyMode
        {
            Overwrite,
            Between
        }

        /// <summary>
        /// Flags so that one PresetInfo can record which suffixed variants exist in the library,
        /// for example In | Out. The chosen ease mode is always a single value.
        /// </summary>
        [Flags]
        public enum eEaseMode
        {
            None = 0,
            In = 1,
            Out = 2,
            InOut = 4
        }

        /// <summary>
        /// One row of the presets list: the channel name with any ease suffix stripped, plus the OR
        /// of the ease variants found under that name.
        /// </summary>
        private class PresetInfo
        {
            public string Name;
            public eEaseMode EaseFlags;

            public PresetInfo(string _name, eEaseMode _flags)
            {
                Name = _name;
                EaseFlags = _flags;
            }
        }
        private AnimCurveEditorModule m_animCurveEditor;

        // Overwrite / Between buttons
        private ToggleButton m_button_overwrite;
        private ToggleButton m_button_between;

        // ease mode
        private ToggleButton m_button_ease_in;
        private ToggleButton m_button_ease_out;
        private ToggleButton m_button_ease_inout;

        // preview panel
        private GUIBase m_previewPanel;

        // list boxes
        private ListBox m_listbox_curvetype;
        private ListBox m_listbox_presets;

        // overlay so we can disable some options when required
        private GUIBase m_overlayPanel;

        private Grid m_mainGrid;
        private Label m_previewLabel;
        /// <summary>
        /// Curve being edited; its function property is watched so the overlay follows changes,
        /// including those made by undo.
        /// </summary>
        private GMAnimCurve m_animCurve;
        /// <summary>
        /// Static and only filled when still null, so the library file is read once and reused by
        /// later windows; if loading fails it stays null and the next window tries again.
        /// </summary>
        private static GMAnimCurve m_libraryCurve;
        /// <summary>
        /// Preset under the mouse; null both for the reset row and for no row.
        /// </summary>
        private PresetInfo m_currentPreset;
        /// <summary>
        /// Copies of the active channel's points, taken on opening when the function is Bezier2D,
        /// or when the user first switches to Bezier2D. Every apply restores from these first, so
        /// presets replace one another instead of stacking.
        /// </summary>
        private List<CurvePoint> m_storedPoints;
        /// <summary>
        /// Point indices selected when the window opened, reselected whenever the snapshot is
        /// restored.
        /// </summary>
        private List<int> m_storedSelection;
        private bool m_hideCurveType;

        /// <summary>
        /// Static, so the chosen ease mode carries over to the next window.
        /// </summary>
        private static eEaseMode m_easeMode = eEaseMode.Out;
        /// <summary>
        /// Library channel shown in the preview; -1 draws only the background and grid.
        /// </summary>
        private int m_channelIndex = -1;

        /// <summary>
        /// The index of each icon is cast to eAnimCurveType in Init, so the order here decides
        /// which icon goes with which curve type, and the count decides how many rows are built.
        /// </summary>
        private static readonly string[] kCurveTypeIcons = new string[]
        {
            "icon_ac_linear",
            "icon_ac_smooth",
            "icon_ac_ease_in_out",
        };
        private const string kHelpTag = "animation_curve_library";

        private SystemWeakEventRegistration<ProcessEvent> m_registration_TickAnimation;
        /// <summary>
        /// The preview marker sweeps for ms_animTime seconds, then holds at the end for
        /// ms_animDelay seconds before the timer wraps.
        /// </summary>
        private const float ms_animTime = 2.0f;
        private const float ms_animDelay = 0.5f;
        private float m_animTimer = 0;

        // graph widget theme settings
        [CSS("libgraph_bgcol", "bg colour")]
        public Colour BGColour { get; set; } = new Colour(0xFF151515);
        [CSS("libgraph_boxcol", "graph surround colour")]
        public Colour BoxColour { get; set; } = new Colour(0xFF303030);
        [CSS("libgraph_axiscol1", "axis colour")]
        public Colour AxisColour1 { get; set; } = new Colour(0xFF414141);
        [CSS("libgraph_axiscol2", "axis colour")]
        public Colour AxisColour2 { get; set; } = new Colour(0xFF777221);
        [CSS("libgraph_graphcol", "graph line colour")]
        public Colour GraphColour { get; set; } = new Colour(0xFF969696);

        private IconTTF m_blobIcon;
        /// <summary>
        /// Each channel name is checked against these suffixes in this order, and a matching suffix
        /// is stripped to get the preset name.
        /// </summary>
        private static readonly KeyValuePair<string, eEaseMode>[] m_easeTags = new KeyValuePair<string, eEaseMode>[]
        {
            new KeyValuePair<string, eEaseMode>("_in", eEaseMode.In),
            new KeyValuePair<string, eEaseMode>("_out", eEaseMode.Out),
            new KeyValuePair<string, eEaseMode>("_inout", eEaseMode.InOut),
        };
        /// <summary>
        /// Margins are in DPI pixels and are multiplied by DPIPixelToScreenConversion when drawing.
        /// </summary>
        private static point m_BGMargin = new point(6f, 6f);
        private static point m_GraphMargin = new point(16f, 16f);
        private static SRange m_previewRange = new SRange(-0.275f, 1.275f);
        /// <summary>
        /// Vertical grid divisions across the graph width, giving graphLinesX + 1 lines.
        /// </summary>
        private const int graphLinesX = 8;
        /// <summary>
        /// Horizontal grid lines per unit of curve value.
        /// </summary>
        private const int graphLinesY = 7;

        private IWindowInterface WindowInterface => m_animCurveEditor.Ide.WindowManager;
        private IProvideIDE ContextModule => m_animCurveEditor.ContextModule;

        public AnimCurveLibraryWindow.eApplyMode ApplyMode { get; private set; }

        /// <summary>
        /// m_animCurve is assigned before Init because Init reads its function.
        /// </summary>
        public AnimCurveLibraryWindow(AnimCurveEditorModule _module, GMAnimCurve _animCurve, bool _bHideCurveType)
        {
            m_animCurve = _animCurve;
            DestroyOnClose = true;
            m_hideCurveType = _bHideCurveType;
            Init(_module, _bHideCurveType);
        }

        /// <summary>
        /// The window layout must exist before TitleButtonStack and ClientPanel are used, so it is
        /// added first.
        /// </summary>
        private void Init(AnimCurveEditorModule _module, bool _bHideCurveType)
        {
            m_animCurveEditor = _module;
            StyleName = "ab_drop_shadow";
            m_clientStyle = "ab_borderless_client_panel";
            StyleName = _bHideCurveType ? "animcurvelib_window_small" : "animcurvelib_window";
            LocaliseTitle = "AnimCurveLib_Title";
            StyleName = "animcurvelib_style";
            HelpTag = kHelpTag;
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame")));
            OnLayoutCreated.Throw();

            // add help button
            var stack = TitleButtonStack;
            if (stack != null)
            {
                var helpButton = new Button();
                helpButton.StyleName = "title_button_style";
                helpButton.StyleName = "title_info_button";
                stack.AddChildGadget(helpButton);
                helpButton.OnButtonClick.DoEveryTime(() => { Command.execute("show_ide_help", kHelpTag); });
            }

            // create main panel
            var panel = WindowInterface.CreateLayout("AnimCurveLibPanel")[0] as GUIBase;
            m_mainGrid = panel.FindGadget<Grid>("main_grid", true);
            if (_bHideCurveType)
            {
                // Hiding the curve type list collapses its grid column to zero pixels;
                // UpdateOverlay later reads this width to place the overlay.
                m_mainGrid.GridColumnLayout[0] = new GridLayout(0f, eGridLayoutMode.Pixel);
            }
            ClientPanel.AddChildGadget(panel);

            // find gadgets
            m_button_overwrite = panel.FindGadget<ToggleButton>("btn_mode_overwrite", true);
            m_button_between = panel.FindGadget<ToggleButton>("btn_mode_between", true);
            m_button_ease_in = panel.FindGadget<ToggleButton>("btn_ease_in", true);
            m_button_ease_out = panel.FindGadget<ToggleButton>("btn_ease_out", true);
            m_button_ease_inout = panel.FindGadget<ToggleButton>("btn_ease_inout", true);

            m_button_ease_in.OnButtonClick.DoEveryTime(() => SetEaseMode(eEaseMode.In));
            m_button_ease_out.OnButtonClick.DoEveryTime(()=> SetEaseMode(eEaseMode.Out));
            m_button_ease_inout.OnButtonClick.DoEveryTime(() => SetEaseMode(eEaseMode.InOut));

            m_button_overwrite.OnButtonClick.DoEveryTime(() => SetApplyMode(eApplyMode.Overwrite));
            m_button_between.OnButtonClick.DoEveryTime(() => SetApplyMode(eApplyMode.Between));

            m_previewPanel = panel.FindGadget("graph_preview", true);
            m_listbox_curvetype = panel.FindGadget<ListBox>("list_curve_type", true);
            m_listbox_presets = panel.FindGadget<ListBox>("list_presets", true);
            m_previewLabel = panel.FindGadget<Label>("preview_label", true);
            // The preview label stays disabled except while the reset row is hovered.
            if (m_previewLabel != null)
            {
                m_previewLabel.RequestDisabled = true;
            }

            // Must run before PopulateLibraryCurves, which returns early when the library is null.
            LoadLibraryCurves();

            // populate curve type listbox
            ListBox listbox = m_listbox_curvetype;
            for (int i = 0; i < kCurveTypeIcons.Length; i++)
            {
                panel = WindowInterface.CreateLayout("ACListItem")[0] as GUIBase;
                Image icon = panel.FindGadget<Image>("icon", true);
                Label label = panel.FindGadget<Label>("label", true);

                // The row index is cast straight to the enum, so row i stands for curve type i.
                // The caption key is built from the enum type name and the member name.
                eAnimCurveType enumValue = (eAnimCurveType)i;
                var enumType = ((Enum)enumValue).GetType();
                string enumCaption = $"ListBoxEnum_{enumType.Name}_{Enum.GetName(enumType, enumValue)}";
                string iconName = kCurveTypeIcons[i];

                label.LocalisationCaption = enumCaption;
                icon.FontIcon = new IconTTF("anim_curve_icon_font", iconName);

                listbox.AddListItem(panel);
            }

            // Row index equals the enum value, so this highlights the current function. The
            // selection handler is registered after this call.
            listbox.SelectListItem((int)m_animCurve.function);

            // Changing the type goes through the undo manager. On the first switch to Bezier2D
            // with no snapshot yet, the current points are copied so reset and later applies have
            // a base.
            listbox.OnGadgetSelected.DoEveryTime((GUIBase _gadget, int _listIndex) =>
            {
                UndoManager.DoUndoableAction("CurveFunction", m_animCurve, () =>
                {
                    m_animCurve.function = (eAnimCurveType)_listIndex;
                    if (m_storedPoints == null && m_animCurve.function == eAnimCurveType.Bezier2D)
                    {
                        // store the original points if there is not already a user bezier curve
                        m_storedPoints = m_animCurveEditor.ActiveChannel?.points?.Select(_cp => new CurvePoint(_cp)).ToList();
                    }
                }, ContextModule);
            });

            PopulateLibraryCurves();

            m_animCurve.StartWatchingForChange(AnimCurve_FunctionChanged, nameof(GMAnimCurve.function));
            UpdateOverlay();
            m_previewPanel.OnClientRender.DoEveryTime(GraphPanelRender);

            // set initial values
            SetEaseMode(m_easeMode);
            ApplyMode = _bHideCurveType ? eApplyMode.Between : eApplyMode.Overwrite;
            // m_storedPoints is still null at this point, so SetApplyMode only recomputes the
            // segment selection and does not restore points.
            SetApplyMode(ApplyMode);
            // Snapshot taken only for a curve that is already Bezier2D; otherwise the type-list
            // handler takes it later.
            m_storedPoints = (m_animCurveEditor.ActiveChannel?.points != null && m_animCurve.function == eAnimCurveType.Bezier2D)
                ? m_animCurveEditor.ActiveChannel.points.Select(_cp => new CurvePoint(_cp)).ToList()
                : null; 
            m_storedSelection = m_animCurveEditor.GetSelectedPtIndices(m_animCurveEditor.ActiveChannelIndex);

            m_blobIcon = new IconTTF("dope_sheet_icon_font", "ds_keyframe_indicator");
            m_blobIcon.FontSize = 5;

            // register for OnProcess so we can animate preview
            // animate preview
            m_registration_TickAnimation = WindowManager.OnProcess.DoEveryTime(TickAnimation);
        }

        /// <summary>
        /// Also drops the references to the curve and module; the undo and redo lambdas check
        /// m_animCurveEditor for null before using it.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            m_registration_TickAnimation?.Remove();
            m_animCurve?.StopWatchingForChange(AnimCurve_FunctionChanged, nameof(GMAnimCurve.function));
            DiscardUndoDelegates();

            m_animCurve = null;
            m_animCurveEditor = null;
        }

        /// <summary>
        /// Wraps the timer to 0 once it reaches ms_animTime + ms_animDelay (2.5 s). A redraw is
        /// requested on every tick.
        /// </summary>
        private void TickAnimation(TimeSpan _delta)
        {
            m_animTimer += (float)_delta.TotalSeconds;
            if (m_animTimer >= (ms_animTime + ms_animDelay))
            {
                m_animTimer = 0;
            }
            m_previewPanel.RequireRender = true;
        }

        /// <summary>
        /// Returns the library channel index for a preset under an ease mode, or -1 for the reset
        /// row or a missing variant. A preset with ease variants gets the mode's suffix appended,
        /// so "bounce" with In looks up "bounce_in"; if that variant is absent, FindIndex gives -1.
        /// </summary>
        private int GetPresetCurveIndex(PresetInfo _info, eEaseMode _easeMode)
        {
            if (_info == null)
            {
                //reset
                return -1;
            }

            var channelName = _info.Name;
            if (_info.EaseFlags != eEaseMode.None)
            {
                int _easeIx = Array.FindIndex(m_easeTags, _kvp => _kvp.Value == _easeMode);
                if (_easeIx != -1) // should always be valid
                {
                    var kvp = m_easeTags[_easeIx];
                    channelName = _info.Name + kvp.Key;
                }
            }

            return m_libraryCurve.channels.FindIndex(_c => _c.name == channelName);
        }

        /// <summary>
        /// Fills the presets list: first a reset row with no Tag, then one row per preset name.
        /// Channels "sine_in" and "sine_out" merge into one "sine" row with flags In | Out, while a
        /// channel with no suffix gets None.
        /// </summary>
        private void PopulateLibraryCurves()
        {
            if (m_libraryCurve == null)
            {
                return;
            }

            var item = new Label();
            item.StyleName = "ab_resource_list_label";
            item.LocalisationCaption = "AnimCurveLib_Reset";
            m_listbox_presets.AddListItem(item);

            var presets = new Dictionary<string, PresetInfo>();
            foreach (var channel in m_libraryCurve.channels)
            {
                var nm = channel.name;
                // look for a _in, _out, _inout suffix
                var easemode = eEaseMode.None;
                foreach (var tag in m_easeTags)
                {
                    if (nm.EndsWith(tag.Key))
                    {
                        easemode = tag.Value;
                        nm = nm.Substring(0, nm.Length - tag.Key.Length);
                    }
                }
                PresetInfo info = null;
                if (presets.TryGetValue(nm, out info))
                {
                    info.EaseFlags |= easemode;
                }
                else
                {
                    presets[nm] = new PresetInfo(nm, easemode);
                }
            }

            foreach (var kvp in presets)
            {
                item = new Label();
                item.StyleName = "ab_resource_list_label";

                string preset = kvp.Key;
                // A localised caption is used when the "ACL_" key exists; otherwise the raw preset
                // name is shown.
                string locKey = "ACL_" + preset;
                if (Language.HasString(locKey))
                {
                    item.LocalisationCaption = locKey;
                }
                else
                {
                    item.Caption = preset;
                }
                // The Tag is what the mouse handlers read back; the reset row has no Tag, so it
                // yields null.
                item.Tag = kvp.Value;
                m_listbox_presets.AddListItem(item);
            }

            // add mouse callbacks
            m_listbox_presets.OnMouseOver.DoEveryTime(PresetsMouseOver);
            // (a press on a row is the row's: the list's own press is on its empty area)
            foreach (var row in m_listbox_presets.Items)
                row.OnMouseDown.DoEveryTime(PresetsMouseDown);
        }

        /// <summary>
        /// Reads the hovered row rather than the press position; the reset row's null Tag makes
        /// ApplyPreset restore the snapshot.
        /// </summary>
        private void PresetsMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            var g = m_listbox_presets.MouseOverGadget;
            if (g != null)
            {
                PresetInfo _info = g.Tag as PresetInfo;
                ApplyPreset(_info);
            }
        }

        /// <summary>
        /// Acts only when the hovered preset changes. It then updates the preview, highlights the
        /// row and dims the ease buttons for presets with no ease variants. The reset row and empty
        /// space both give null, so moving between them does nothing beyond the label state.
        /// </summary>
        private void PresetsMouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            var g = m_listbox_presets.MouseOverGadget;
            var info = g?.Tag as PresetInfo;
            bool bReset = (g != null && info == null);
            m_previewLabel.RequestDisabled = !bReset;

            if (info != m_currentPreset)
            {
                DisplayPresetCurve(info);
                m_currentPreset = info;

                m_listbox_presets.SelectSingleGadget(m_listbox_presets.MouseOverGadget);

                bool bEnableEaseButtons = (info != null && info.EaseFlags != eEaseMode.None);
                EnableEaseButtons(bEnableEaseButtons);
            }
        }

        /// <summary>
        /// Also called from SetEaseMode, so changing the ease mode switches the preview to the
        /// matching variant. A redraw is requested only when the index actually changes.
        /// </summary>
        private void DisplayPresetCurve(PresetInfo _info)
        {
            int _channelIndex = -1;
            if (_info != null)
            {
                _channelIndex = GetPresetCurveIndex(_info, m_easeMode);
            }

            if (_channelIndex != m_channelIndex)
            {
                m_channelIndex = _channelIndex;
                m_previewPanel.RequireRender = true;
            }
        }

        /// <summary>
        /// Copies the snapshot again, so the channel never shares point objects with it and later
        /// edits cannot alter it. It then reselects the original points and recomputes the
        /// segments.
        /// </summary>
        private void RestoreInitialCurve()
        {
            if (m_storedPoints != null && m_animCurveEditor.ActiveChannel != null)
            {
                var _chIndex = m_animCurveEditor.ActiveChannelIndex;
                var _pts = m_storedPoints.Select(_pt => new CurvePoint(_pt)).ToResourceList();
                m_animCurveEditor.ActiveChannel.points = _pts;
                m_animCurveEditor.SelectChannelPoints(m_storedSelection, _chIndex);
                UpdateSegmentSelection();
            }
        }

        /// <summary>
        /// Runs the change as one undo action, then hooks undo and redo so each restores the point
        /// selection that held before or after it. Guid.Empty means no action was recorded, for
        /// example when nothing was stored to reset to or the library lacks the preset's variant
        /// for the current ease mode.
        /// </summary>
        private void ApplyPreset(PresetInfo info)
        {
            var actionId = Guid.Empty;
            var chanIndex = m_animCurveEditor.ActiveChannelIndex;
            var selBefore = m_animCurveEditor.GetSelectedPtIndices(chanIndex);
            if (info == null)
            {
                // reset - restore initial points before user selected a preset
                if (m_storedPoints != null && m_animCurveEditor.ActiveChannel != null)
                {
                    actionId = UndoManager.DoUndoableAction("ACL Reset ", m_animCurve.channels, RestoreInitialCurve, ContextModule);
                }
            }
            else
            {
                var chanIx = GetPresetCurveIndex(info, m_easeMode);
                if (chanIx >= 0 && chanIx < m_libraryCurve.channels.Count)
                {
                    var preset = m_libraryCurve.channels[chanIx];
                    actionId = UndoManager.DoUndoableAction("apply preset", m_animCurve.channels, () =>
                    {
                        // Restoring first makes a new preset replace the previous one instead of
                        // being applied on top of it.
                        RestoreInitialCurve();
                        if (ApplyMode == eApplyMode.Overwrite)
                        {
                            ApplyOverWrite(preset);
                        }
                        else
                        {
                            ApplyBetween(preset);
                        }
                    }, ContextModule);
                }
            }
            // update selection
            var selAfter = m_animCurveEditor.GetSelectedPtIndices(chanIndex);
            if (actionId != Guid.Empty)
            {
                var action = UndoManager.GetAction(actionId);
                Action undo = () =>
                {
                    if (m_animCurveEditor != null)
                    {
                        m_animCurveEditor.SelectChannelPoints(selBefore, chanIndex);
                        UpdateSegmentSelection();
                    }
                };
                Action redo = () =>
                {
                    if (m_animCurveEditor != null)
                    {
                        m_animCurveEditor.SelectChannelPoints(selAfter, chanIndex);
                        UpdateSegmentSelection();
                    }
                };
                action.OnUndoActionComplete.DoEveryTime(undo);
                action.OnRedoActionComplete.DoEveryTime(redo);
                // Kept so DiscardUndoDelegates can unhook these handlers when the window is
                // destroyed.
                m_undoDelegates[action] = new Tuple<Action, Action>(undo, redo);
            }
        }

        /// <summary>
        /// Removes every undo and redo handler this window added, then nulls the map so a second
        /// call does nothing.
        /// </summary>
        private void DiscardUndoDelegates()
        {
            if (m_undoDelegates != null)
            {
                foreach (var kvp in m_undoDelegates)
                {
                    var action = kvp.Key;
                    action.OnUndoActionComplete.Remove(kvp.Value.Item1);
                    action.OnRedoActionComplete.Remove(kvp.Value.Item2);
                }
                m_undoDelegates = null;
            }
        }

        /// <summary>
        /// Maps each recorded undo action to the undo and redo handlers hooked onto it.
        /// </summary>
        private Dictionary<UndoAction, Tuple<Action, Action>> m_undoDelegates = new Dictionary<UndoAction, Tuple<Action, Action>>();

        /// <summary>
        /// Maps the preset onto the box from the first selected point to the point after the last
        /// selected segment, and replaces everything in between. For points P0..P4 with segments
        /// {1,2}: start=1, end=3; the result is P0, the scaled preset, P4. The first preset point
        /// takes P1's incoming tangent and the last takes P3's outgoing tangent.
        /// </summary>
        private void ApplyOverWrite(GMAnimCurveChannel _srcChannel)
        {
            var channel = m_animCurveEditor.ActiveChannel;
            if (channel == null || _srcChannel == null || !_srcChannel.points.Any())
            {
                return;
            }
            var segments = m_animCurveEditor.SelectedSegments;
            if (!segments.Any())
            {
                return;
            }
            var curveIx = m_animCurve.channels.IndexOf(channel);
            var start = segments.Min();
            // Clamped because UpdateSegmentSelection can include the last point's index as a
            // segment, which would place end one past the final point.
            var end = Math.Min(segments.Max() + 1, channel.points.Count - 1);
            if(start >= channel.points.Count - 1)
            {
                return; // should not happen since the selected segment should always be between 2 points
            }

            var pt0 = channel.points[start];
            var pt2 = channel.points[end];

            var scale = new point(pt2.x - pt0.x, pt2.y - pt0.y);
            var offset = new point(pt0.x, pt0.y);

            // Preset x and y are scaled so that 0 lands on pt0 and 1 on pt2.
            var points = ScaleOffsetPoints(_srcChannel.points, scale, offset);
            // When the whole channel is covered, the scaled points replace it outright and no
            // outer tangents are carried over.
            if (start == 0 && end == channel.points.Count - 1)
            {
                // no remaining points
                channel.points = points;
            }
            else
            {
                var srcPts = channel.points;
                var pts = new List<CurvePoint>();
                for (int i = 0; i < start; ++i)
                {
                    pts.Add(srcPts[i]);
                }
                for (int i = 0; i < points.Count; ++i)
                {
                    var pt = points[i];
                    if (i == 0)
                    {
                        var _prev = srcPts[start];
                        pt.th0 = _prev.th0;
                        pt.tv0 = _prev.tv0;
                    }
                    pts.Add(pt);
                }

                var last = pts.Last();
                for (int i = end; i < srcPts.Count; ++i)
                {
                    var pt = srcPts[i];
                    if (i == end)
                    {
                        last.th1 = pt.th1;
                        last.tv1 = pt.tv1;
                    }
                    else
                    {
                        pts.Add(pt);
                    }
                }
                channel.points = pts.ToResourceList();
            }
            // select
            var ixs = Enumerable.Range(start, points.Count - 1).ToList();
            m_animCurveEditor.SelectChannelPoints(ixs, curveIx);
            UpdateSegmentSelection();
        }

        /// <summary>
        /// Walks each segment i (point i to i+1) and copies it unchanged or replaces it with a
        /// scaled preset, joining neighbours at shared points. For points A,B,C with segment 0
        /// selected and preset points q0,q1,q2, the result is q0,q1,q2,C: q2 takes B's outgoing
        /// tangent and the selection becomes {0,1}. Segment indices at or beyond the last point are
        /// never visited.
        /// </summary>
        private void ApplyBetween(GMAnimCurveChannel _srcChannel)
        {
            var channel = m_animCurveEditor.ActiveChannel;
            if (channel == null || _srcChannel == null)
            {
                return;
            }
            var curveIx = m_animCurve.channels.IndexOf(channel);
            var segments = m_animCurveEditor.SelectedSegments;
            if (!segments.Any())
            {
                return;
            }

            var oldPts = channel.points;
            var newPts = new List<CurvePoint>();
            CurvePoint prev = null;
            var newSel = new List<int>();
            for (int i = 0; i < oldPts.Count - 1; ++i)
            {
                var segmentActive = m_animCurveEditor.SelectedSegments.Contains(i);
                var pt0 = oldPts[i];
                var pt1 = oldPts[i + 1];
                if (segmentActive)
                {
                    var scale = new point(pt1.x - pt0.x, pt1.y - pt0.y);
                    var offset = new point(pt0.x, pt0.y);
                    var points = ScaleOffsetPoints(_srcChannel.points, scale, offset);
                    for (int j = 0; j < points.Count; ++j)
                    {
                        var pt = points[j];
                        // The previous segment already added this joining point, so it is removed
                        // and the first preset point takes its incoming tangent instead.
                        if (j == 0 && prev != null)
                        {
                            newPts.RemoveAt(newPts.Count - 1);
                            pt.th0 = prev.th0;
                            pt.tv0 = prev.tv0;
                        }
                        newPts.Add(pt);
                        // The last preset point ends the segment, so it is left out of the
                        // selection.
                        if (j < points.Count - 1)
                        {
                            newSel.Add(newPts.Count - 1);
                        }
                    }
                }
                else
                {
                    // prev is the object already in newPts for this joining point, so setting its
                    // outgoing tangent edits the list in place.
                    if (prev != null)
                    {
                        prev.th1 = pt0.th1;
                        prev.tv1 = pt0.tv1;
                    }
                    else
                    {
                        // only want to do this for the very first point
                        // because we set pt1 and we don't want to change pt2s
                        newPts.Add(pt0);
                    }
                    newPts.Add(pt1);
                }
                prev = newPts.Last();
            }
            channel.points = newPts.ToResourceList();
            m_animCurveEditor.SelectChannelPoints(newSel, curveIx);
            UpdateSegmentSelection();
        }

        /// <summary>
        /// Builds new points, so the library channel is never changed. Positions are scaled and
        /// offset, while tangents are only scaled because they are relative to their point. For
        /// example, (0.5, 0.5) with scale (10, 2) and offset (20, 1) becomes (25, 2).
        /// </summary>
        private static ResourceList<CurvePoint> ScaleOffsetPoints(IReadOnlyList<CurvePoint> _srcPts, point _scale, point _offset)
        {
            return _srcPts.Select(srcPt =>
            {
                var pt = new CurvePoint();
                pt.x = srcPt.x * _scale.x + _offset.x;
                pt.y = srcPt.y * _scale.y + _offset.y;
                pt.th0 = srcPt.th0 * _scale.x;
                pt.tv0 = srcPt.tv0 * _scale.y;
                pt.th1 = srcPt.th1 * _scale.x;
                pt.tv1 = srcPt.tv1 * _scale.y;
                return pt;
            }).ToResourceList();
        }

        private void AnimCurve_FunctionChanged(object _sender, string _property)
        {
            UpdateOverlay();
        }

        /// <summary>
        /// For any function other than Bezier2D, covers everything right of the curve type column
        /// with a translucent panel that takes mouse events, so presets cannot be used. The panel
        /// is created once and destroyed when the function becomes Bezier2D.
        /// </summary>
        private void UpdateOverlay()
        {
            if(m_mainGrid == null || m_animCurve == null)
            {
                return;
            }

            if(m_animCurve.function == eAnimCurveType.Bezier2D)
            {
                // destroy overlay panel
                m_overlayPanel?.Destroy();
                m_overlayPanel = null;
            }
            else if(m_overlayPanel == null)
            {
                m_overlayPanel = new ScrollPanel();
                // Starts the overlay at the width of the curve type column so that list stays
                // usable; the width is zero when that column is hidden.
                var width = m_mainGrid.GridColumnLayout[0].ToPixels(this);
                m_overlayPanel.Left = GUIMeasurement.DpiPixels((width * ScreenToDPIPixelConversion));
                m_overlayPanel.Right = GUIMeasurement.NativePixels(0f);
                var c = new Colour(StyleManager.DefaultBGColour);
                c.alpha = 160;
                m_overlayPanel.ContentColour = c;
                m_overlayPanel.HandleMouseEvents = true;
                m_mainGrid.parent.AddChildGadget(m_overlayPanel);
            }
        }

        /// <summary>
        /// Builds a Bezier2D curve with one channel per library entry. Any exception is logged and
        /// leaves the library null, so the presets list stays empty, with no reset row.
        /// </summary>
        private void LoadLibraryCurves()
        {
            if (m_libraryCurve != null)
            {
                return;
            }

            try
            {
                var json = FileIO.ReadTextFile("animcurve_library.json");
                var _libData = JsonConvert.DeserializeObject<CurveLibrary>(json, JSONSerialiseInfo.DefaultSettings);
                if (_libData != null)
                {
                    m_libraryCurve = new GMAnimCurve();
                    m_libraryCurve.function = eAnimCurveType.Bezier2D;
                    foreach(var _chData in _libData.curves)
                    {
                        var channel = new GMAnimCurveChannel();
                        channel.name = _chData.name;
                        m_libraryCurve.AddChannel(channel);
                        channel.points = _chData.points.Select(_pt => new CurvePoint(_pt.x, _pt.y, _pt.th0, _pt.tv0, _pt.th1, _pt.tv1)).ToResourceList();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "LoadLibraryCurves:Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Presses exactly one ease button and stores the mode statically. It does not reapply the
        /// preset; it only changes the preview.
        /// </summary>
        private void SetEaseMode(eEaseMode _mode)
        {
            m_button_ease_in.Pressed = (_mode == eEaseMode.In);
            m_button_ease_out.Pressed = (_mode == eEaseMode.Out);
            m_button_ease_inout.Pressed = (_mode == eEaseMode.InOut);
            m_easeMode = _mode;
            DisplayPresetCurve(m_currentPreset);
        }

        /// <summary>
        /// Only dims the icon colour to alpha 64; the buttons still respond to clicks.
        /// </summary>
        private void EnableEaseButtons(bool _bEnable)
        {
            var c = StyleManager.DefaultFontIconColour;
            Colour _c = _bEnable ? c : new Colour(c.red, c.green, c.blue, 64);
            m_button_ease_in.IconColour = _c;
            m_button_ease_out.IconColour = _c;
            m_button_ease_inout.IconColour = _c;
        }

        /// <summary>
        /// When a snapshot exists, the channel is reset to it, which also recomputes segments for
        /// the new mode; otherwise only the segments are recomputed.
        /// </summary>
        private void SetApplyMode(eApplyMode _mode)
        {
            m_button_overwrite.Pressed = (_mode == eApplyMode.Overwrite);
            m_button_between.Pressed = (_mode == eApplyMode.Between);
            ApplyMode = _mode;
            if (m_storedPoints != null)
            {
                RestoreInitialCurve();
            }
            else
            {
                UpdateSegmentSelection();
            }
        }

        /// <summary>
        /// Turns selected points into segment indices, where segment i runs from point i to i+1.
        /// With no selection, or only the last point selected, every index from 0 to Count-1 is
        /// chosen. Overwrite takes the contiguous run from the lowest to the highest selected
        /// index, so points 1 and 3 give {1,2,3}. Between uses each selected index as its own
        /// segment.
        /// </summary>
        private void UpdateSegmentSelection()
        {
            var activeIx = m_animCurve.channels.IndexOf(m_animCurveEditor.ActiveChannel);
            var selPtIxs = m_animCurveEditor.SelectedPoints.Where(_pi => _pi.channelIndex == activeIx).Select(_pi => _pi.pointIndex).ToList();
            var ixlast = m_animCurveEditor.ActiveChannel.points.Count - 1;
            if(!selPtIxs.Any() || (selPtIxs.Count == 1 && selPtIxs[0] == ixlast))
            {
                m_animCurveEditor.SelectedSegments = new HashSet<int>(Enumerable.Range(0, m_animCurveEditor.ActiveChannel.points.Count));
            }
            else
            {
                switch (ApplyMode)
                {
                    case eApplyMode.Overwrite:
                        var start = selPtIxs.Min();
                        var count = Math.Max(selPtIxs.Max() - start + 1, 1);
                        m_animCurveEditor.SelectedSegments = new HashSet<int>(Enumerable.Range(start, count));
                        break;
                    default:
                        m_animCurveEditor.SelectedSegments = new HashSet<int>(selPtIxs);
                        break;
                }
            }
        }

        /// <summary>
        /// Draws the hovered library channel in a graph whose value range comes from the channel's
        /// adapter, or 0 to 1 when none is shown. hscl is pixels per unit of value, gnd is the y of
        /// value 0 and axisy is the y of value 1. For a range of -0.25 to 1.25 and a graph height
        /// of 150, hscl=100, gnd=bottom-25 and axisy=top+25.
        /// </summary>
        private void GraphPanelRender(TimeSpan _deltatime, rect _contentArea)
        {
            ResourceList<GMAnimCurveChannel> channels = m_libraryCurve?.channels;
            GMAnimCurveChannelAdapter adapter = null;
            var range = new GMAnimCurveChannelAdapter.SRange(0f, 1f);
            if (channels != null && m_channelIndex >= 0 && m_channelIndex < channels.Count)
            {
                adapter = m_libraryCurve.channels[m_channelIndex].adapter<GMAnimCurveChannelAdapter>();
                range = adapter.GetGraphRange(false);
            }

            var dpiVal = DPIPixelToScreenConversion;
            // grey graph panel
            float graphLeft = m_GraphMargin.x * dpiVal;
            float graphBttm = m_GraphMargin.y * dpiVal;
            var graphRect = new rect(graphLeft, graphBttm, _contentArea.right - graphLeft, _contentArea.bottom - graphBttm, false);

            float hscl = graphRect.h / (range.max - range.min);
            float gnd = graphRect.bottom + range.min * hscl;
            float axisy = graphRect.top + (range.max - 1.0f) * hscl;

            // bg
            float bgLeft = m_BGMargin.x * dpiVal;
            float bgBttm = m_BGMargin.y * dpiVal;
            var bgRect = new rect(bgLeft, bgBttm, _contentArea.right - bgLeft, _contentArea.bottom - bgBttm, false);
            Scene.DrawQuad(bgRect.left, bgRect.top, bgRect.w, bgRect.h, BGColour);

            //draw grid lines
            Colour gridColour = m_animCurveEditor.GraphGridLineColour;
            var prim = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 100, "AnimCurveLibraryWindow:GraphPanelRender");
            var spacing = graphRect.w / graphLinesX;
            for (int i = 0; i <= graphLinesX; ++i)
            {
                var x = graphRect.left + i * spacing;
                var ty = bgRect.top;
                var by = bgRect.bottom;
                prim.AddXYC(x, ty, gridColour);
                prim.AddXYC(x, by, gridColour);
            }

            // Horizontal lines are phased so one falls exactly on gnd. With hscl=100 the spacing
            // is about 14.29; bottom-gnd=25 gives an offset of about 10.71, so lines sit at
            // bottom-10.71, bottom-25 (gnd) and so on upwards.
            var ySpacing = hscl / graphLinesY;
            var offset = (bgRect.bottom - gnd) % ySpacing;
            var y = bgRect.bottom - offset;
            var l = bgRect.left;
            var r = bgRect.right;
            while (y > bgRect.top)
            {
                prim.AddXYC(l, y, gridColour);
                prim.AddXYC(r, y, gridColour);
                y -= ySpacing;
            }
            prim.End();

            // Axes, the curve and the marker are drawn only while a library channel is hovered.
            if (channels != null && adapter != null)
            {
                // value axis
                Scene.DrawLine(bgRect.left, axisy, bgRect.right, axisy, 1.0f, AxisColour1);
                // time axis
                Scene.DrawLine(graphRect.right, bgRect.top, graphRect.right, bgRect.bottom, 1.0f, AxisColour1);

                //zero
                Scene.DrawLine(bgRect.left + 2 * dpiVal, gnd, bgRect.right - 2 * dpiVal, gnd, 2.0f, AxisColour1);

                //time zero
                Scene.DrawLine(graphRect.left, bgRect.top + 4 * dpiVal, graphLeft, bgRect.bottom - 2 * dpiVal, 2.0f, AxisColour1);

                // box
                Scene.DrawBox(bgLeft, bgBttm, _contentArea.w - bgLeft * 2, _contentArea.h - bgBttm * 2, BoxColour);

                adapter.RenderCurve(graphRect, range.min, range.max, 
                    (dpiVal),
                    GraphColour,
                    m_animCurveEditor.m_texLine,
                    8);

                // t reaches 1 after ms_animTime and holds there during the delay, so the marker
                // rests at the curve's end before restarting.
                float t = Math.Min(m_animTimer / ms_animTime, 1f);
                float pCurveValue = adapter.GetGraphValue(t);
                // The value is mapped between the y of 0 and the y of 1, so values outside 0 to 1
                // land beyond those lines.
                float pCurveCurveFrameCounter = MathHelper.Lerp(gnd, axisy, pCurveValue);
                float pCurveFrame = MathHelper.Lerp(graphRect.left, graphRect.right, t);

                Scene.DrawLine(bgRect.left, pCurveCurveFrameCounter, bgRect.right, pCurveCurveFrameCounter, 1.0f, AxisColour2);
                Scene.DrawLine(pCurveFrame, bgRect.top, pCurveFrame, bgRect.bottom, 1.0f, AxisColour2);

                // dots
                m_blobIcon.Draw(pCurveFrame, pCurveCurveFrameCounter, true);
                m_blobIcon.Draw(bgRect.right, pCurveCurveFrameCounter, true);
            }
        }
    }
}
