/*
 * Draws an inspector diagram of nested rectangles in which each ring is cut into four trapezoid
 * sections, one per side, for editing margin and padding values on the inspected objects.
 * BindInspectable must run first. It decides between padding-only mode (four padding sections) and
 * full mode (four margin sections then four padding sections), and it builds the sections and the
 * popup value editor. In full mode only one of the two rings is expanded at a time. Clicking the
 * other, collapsed ring expands it. Clicking sections of the expanded ring selects them, opens the
 * popup editor, and writes each edit to the matching properties on every target inside an undo
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using static SolbeTec.IDE;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    public class PaddingGadget : GUIBase
    {
        /// <summary>
        /// Holds the last expansion state across gadget instances: each new gadget starts from it,
        /// and Destroy writes the instance's state back.
        /// </summary>
        private static bool ms_marginsExpanded = false;
        /// <summary>
        /// True makes the margin ring the large, editable one and collapses padding. False does the
        /// opposite. It has no effect in padding-only mode.
        /// </summary>
        public bool mMarginsExpanded = ms_marginsExpanded;

        /// <summary>
        /// Set by BindInspectable. When true there is one ring of four padding sections and nothing
        /// is ever collapsed.
        /// </summary>
        public bool mPaddingOnly = false;

        /// <summary>
        /// Sizes as fractions of the content area. kCentreSize is the width of the central box.
        /// kRimSize is the thickness, across both sides together, of whichever ring is collapsed.
        /// </summary>
        private static float kCentreSize = 0.25f;
        private static float kRimSize = 0.175f;

        /// <summary>
        /// Indices 0 to 3 hold left, right, top and bottom of the outer ring, and 4 to 7 the same
        /// sides of the inner ring. SetPolyPoints, UpdatePropertyLabels and the enum-to-edgeInfo
        /// mapping all depend on this order.
        /// </summary>
        private Section[] mSections;
        /// <summary>
        /// Four value labels bound to the left, right, top and bottom sections of the expanded
        /// ring, in that order.
        /// </summary>
        private FlexValueLabel[] mLabels = new FlexValueLabel[4];
        private InspectorFlexValueCompact mFlexValueEditor;
        private PopupWindow mEditorPanel;
        private Button mLinkButton;
        /// <summary>
        /// Nested rectangles from the outer edge inward to the centre box. The array is null until
        /// the first layout, and RenderFrame draws nothing while it is null.
        /// </summary>
        private rect[] mFrameRects;
        private GUIStyle mBoxFrame;
        private TextureRef m_texLine;
        private const string LineTextureName = "DashedLineSegment.png";
        private InspectorUIMarginPadding mContainer;
        private Section mMouseOverSection;
        /// <summary>
        /// Sections being edited. Clicking a collapsed region expands it and clears this list, so
        /// all entries belong to one region.
        /// </summary>
        private List<Section> mSelectedSections = new List<Section>();
        private IProvideIDE m_moduleOwner;

        /// <summary>
        /// These colours come from the style sheet. A section whose chosen fill is null is not
        /// drawn.
        /// </summary>
        [CSS("base_color", "base colour")]
        public Colour BaseColour { get; set; } = null;
        [CSS("over_color", "section mouse over colour")]
        public Colour OverColour { get; set; } = null;
        [CSS("stroke_color", "line stroke colour")]
        public Colour StrokeColour { get; set; } = null;
        [CSS("edit_color", "section edit colour")]
        public Colour EditColour { get; set; } = null;
        [CSS("collapsed_color", "collapsed section colour")]
        public Colour CollapsedColour { get; set; } = null;
        [CSS("differing_color", "inspector differing state colour")]
        public Colour DifferingColour { get; set; } = null;

        /// <summary>
        /// Pairs a target property name with the tooltip caption shown for that edge.
        /// </summary>
        private record EdgeInfo(string propName, string tooltip);

        /// <summary>
        /// Indexed by the integer value of eMarginPadding in BindInspectable, so the order must
        /// follow that enum. Values below 4 are treated as margins.
        /// </summary>
        private static EdgeInfo[] edgeInfo = new EdgeInfo[]
        {
            new EdgeInfo("marginLeft", "Flex_MarginLeft"),
            new EdgeInfo("marginRight", "Flex_MarginRight"),
            new EdgeInfo("marginTop", "Flex_MarginTop"),
            new EdgeInfo("marginBottom", "Flex_MarginBottom"),
            new EdgeInfo("paddingLeft", "Flex_PaddingLeft"),
            new EdgeInfo("paddingRight", "Flex_PaddingRight"),
            new EdgeInfo("paddingTop", "Flex_PaddingTop"),
            new EdgeInfo("paddingBottom", "Flex_PaddingBottom"),
        };

        /// <summary>
        /// One clickable side of a ring: its four-vertex hit and draw shape, the property it edits,
        /// and whether it is a margin edge.
        /// </summary>
        internal class Section
        {
            public polygon quad;
            public string tooltip;
            public string propertyName;
            public bool isMargin;
            public InspectableAttribute attr;

            public eMarginPadding edge;

            public Section(string _propName, string _tooltip, InspectableAttribute _attr, bool _isMargin, eMarginPadding _edge)
            {
                quad = new polygon(4);
                tooltip = _tooltip;
                propertyName = _propName;
                attr = _attr;
                isMargin = _isMargin;
                edge = _edge;
            }
        }

        /// <summary>
        /// Bitmask with bit (int)edge set for every selected section, plus the hovered section
        /// unless it lies in a collapsed region. For example, selected edges with values 0 and 2
        /// give 0b101 = 5.
        /// </summary>
        internal int EditingEdges
        {
            get
            {
                int edges = 0;
                foreach (Section s in mSelectedSections)
                {
                    edges |= 1 << (int)s.edge;
                }
                if (MouseOverSection != null)
                {
                    if (!IsRegionCollapsed(MouseOverSection.isMargin))
                    {
                        edges |= 1 << (int)MouseOverSection.edge;
                    }
                }
                return edges;
            }
        }

        /// <summary>
        /// Creates the four labels and hooks render, mouse and layout events. Sections and the
        /// value editor do not exist until BindInspectable, which sets the labels' final size.
        /// </summary>
        public PaddingGadget(InspectorUIMarginPadding _parentGadget)
        {
            mContainer = _parentGadget;

            StyleName = "ins_padding_gadget";
            Width = GUIMeasurement.DpiPixels(210);

            OnRender.DoEveryTime(RenderFrame);

            // Label widths set here are replaced by the percentages computed in BindInspectable.
            for (int i = 0; i < mLabels.Length; i++)
            {
                FlexValueLabel label = new FlexValueLabel();
                label.AllowInspectableBinding = true;
                label.StyleName = "ins_label_padding";
                label.Width = GUIMeasurement.Percentage(50f - kCentreSize);
                label.Height = GUIMeasurement.DpiPixels(16);
                AddChildGadget(label);
                mLabels[i] = label;
            }

            HandleMouseEvents = true;

            OnMouseOver.DoEveryTime(MouseOverEvent);
            OnMouseDown.DoEveryTime(MouseDownEvent);
            OnLeave.DoEveryTime(MouseLeaveEvent);
            OnLayoutUpdate.DoEveryTime(LayoutUpdateEvent);

            mBoxFrame = new GUIStyle();
            mBoxFrame.StyleName = "bordered_grid";

            m_texLine = TextureManager.Load(GUIStyle.ResolveGUIPath(LineTextureName));
        }

        /// <summary>
        /// Builds the popup with the value editor on the first grid row and the link toggle on the
        /// second. The popup starts disabled and is enabled by UpdateSelection once something is
        /// selected.
        /// </summary>
        private void CreateValueEditor()
        {
            mFlexValueEditor = new InspectorFlexValueCompact();
            mFlexValueEditor.AllowInspectableBinding = false;
            // The NoAuto setting here is provisional. UpdateSelection resets it to match the kind
            // of sections selected and repopulates the combo when it changes.
            if (mPaddingOnly)
            {
                mFlexValueEditor.NoAuto = true;
            }
            mFlexValueEditor.PopulateCombo();

            mEditorPanel = new PopupWindow();
            mEditorPanel.StyleName = "button_up";
            // The popup stays open when focus leaves it. It is hidden only by emptying the
            // selection.
            mEditorPanel.CloseOnFocusLost = false;
            mEditorPanel.ContentColour = Colour.White;
            mEditorPanel.ClampToView = false;
            mEditorPanel.Left = null;
            mEditorPanel.Top = null;
            mEditorPanel.FocusParent = this;
            mEditorPanel.Owner = m_moduleOwner;
            mEditorPanel.StyleName = "seq_drop_shadow";
            mEditorPanel.DropShadowSpread = GUIMeasurement.DpiPixels(12);
            mEditorPanel.HandleMouseEvents = true;

            mEditorPanel.Width = GUIMeasurement.DpiPixels(90);
            mEditorPanel.Height = GUIMeasurement.DpiPixels(72);

            Grid layout = new Grid();
            layout.GridRowLayout = new GridLayout[]
                {
                    new GridLayout(1, eGridLayoutMode.Percentage),
                    new GridLayout(1, eGridLayoutMode.Percentage)
                };

            mLinkButton = new ToggleButton();
            mLinkButton.StyleName = "ins_link_button";
            mLinkButton.Width = GUIMeasurement.DpiPixels(32);
            mLinkButton.ToolTipLocalisationCaption = "Flex_ApplyToAllSides";
            mLinkButton.OnButtonClick.DoEveryTime(OnLinkButtonClick);

            mFlexValueEditor.Left = GUIMeasurement.DpiPixels(6);
            mFlexValueEditor.Right = GUIMeasurement.DpiPixels(12);
            mFlexValueEditor.Bottom = GUIMeasurement.DpiPixels(0);
            layout.AddChildGadget(mFlexValueEditor, 0, 0);
            layout.AddChildGadget(mLinkButton, 1, 0);
            mEditorPanel.AddChildGadget(layout);

            AddGadget(mEditorPanel);

            mEditorPanel.RequestDisabled = true;

            // Each change in the editor is written straight to the selected properties of every
            // target.
            mFlexValueEditor.OnValueChanged.DoEveryTime(OnEditorValueChanged);
        }

        public override void Destroy()
        {
            base.Destroy();
            m_texLine?.Dispose();
            mBoxFrame?.Destroy();
            // Stores the state so the next gadget opens with the same region expanded.
            ms_marginsExpanded = mMarginsExpanded;
        }

        /// <summary>
        /// Fills mFrameRects and writes every section's quad for this content area. Each adjacent
        /// pair of rectangles forms one ring, and its four quads go to indices 4i to 4i+3.
        /// </summary>
        private void SetPolyPoints(rect _contentArea)
        {
            point centre = _contentArea.Centre();

            rect makeCentreRect(float ratio)
            {
                float w = _contentArea.w * ratio;
                float h = _contentArea.h * ratio;
                // Coordinates are truncated to whole pixels. For a 200-pixel-wide area centred at
                // x 100 with ratio 0.25: w is 50 and x is (int)(100 - 25) = 75.
                return new rect((int)(centre.x - (w * 0.5f)), (int)(centre.y - (h * 0.5f)), (int)w, (int)h, true);
            }

            rect edge = makeCentreRect(1f);
            rect centre25 = makeCentreRect(kCentreSize);

            rect[] rects;
            if (mPaddingOnly)
            {
                rects = new rect[2]
                {
                    edge,
                    centre25,
                };
            }
            else
            {
                // The boundary between margin and padding moves so that the expanded ring is
                // thick. Expanded margins give ratio 0.425: each margin strip is (1 - 0.425) / 2 =
                // 28.75% wide and each padding strip 8.75%. Collapsed margins give ratio 0.825,
                // which reverses those widths. On a 200-pixel area with collapsed margins, the
                // inner rectangle starts at x 17, so the left margin spans x 0 to 17 and the left
                // padding spans x 17 to 75.
                float intersection = mMarginsExpanded ?
                    kCentreSize + kRimSize : 1 - kRimSize;
                rect inner = makeCentreRect(intersection);

                rects = new rect[3]
                {
                    edge,
                    inner,
                    centre25,
                };
            }

            mFrameRects = rects;

            int polyIndex = 0;
            for (int i = 0; i < rects.Length - 1; i++)
            {
                rect outer = rects[i];
                rect inner = rects[i + 1];

                // Left trapezoid: outer top-left, inner top-left, inner bottom-left, outer
                // bottom-left.
                var poly = mSections[polyIndex].quad;
                poly.vertices[0].Set(outer.x, outer.y);
                poly.vertices[1].Set(inner.x, inner.y);
                poly.vertices[2].Set(inner.x, inner.bottom);
                poly.vertices[3].Set(outer.x, outer.bottom);

                // Right trapezoid. The vertices are wound in the opposite direction to the left
                // one.
                poly = mSections[polyIndex + 1].quad;
                poly.vertices[0].Set(outer.right, outer.y);
                poly.vertices[1].Set(outer.right, outer.bottom);
                poly.vertices[2].Set(inner.right, inner.bottom);
                poly.vertices[3].Set(inner.right, inner.y);

                poly = mSections[polyIndex + 2].quad;
                poly.vertices[0].Set(outer.x, outer.y);
                poly.vertices[1].Set(outer.right, outer.y);
                poly.vertices[2].Set(inner.right, inner.y);
                poly.vertices[3].Set(inner.x, inner.y);

                poly = mSections[polyIndex + 3].quad;
                poly.vertices[0].Set(outer.x, outer.bottom);
                poly.vertices[1].Set(inner.x, inner.bottom);
                poly.vertices[2].Set(inner.right, inner.bottom);
                poly.vertices[3].Set(outer.right, outer.bottom);

                // Moves on to the next ring's block of four sections.
                polyIndex += 4;
            }
        }

        /// <summary>
        /// Rebuilds the section shapes whenever the layout changes, so hit testing and drawing
        /// follow the gadget's size.
        /// </summary>
        private void LayoutUpdateEvent(bool _updated, rect _contentArea, rect _clipArea)
        {
            SetPolyPoints(_contentArea);
        }

        /// <summary>
        /// Changing the hovered section triggers a redraw, sets the tooltip, highlights the
        /// matching margin or padding button on the container, and refreshes the container's edge
        /// flags. Setting the same value does nothing.
        /// </summary>
        private Section MouseOverSection
        {
            get
            {
                return mMouseOverSection;
            }
            set
            {
                if (value != mMouseOverSection)
                {
                    mMouseOverSection = value;
                    RequireRender = true;

                    string tip = value == null ? null : value.tooltip;
                    if (value != null)
                    {
                        // A collapsed region shows the general margin or padding caption, because
                        // clicking it expands the region rather than editing one side.
                        if (IsRegionCollapsed(value.isMargin))
                        {
                            tip = value.isMargin ? "Flex_Margin" : "Flex_Padding";
                        }
                    }
                    ToolTipLocalisationCaption = tip;

                    if (!mPaddingOnly)
                    {
                        bool marginBtnOver = mMouseOverSection != null && mMouseOverSection.isMargin == true;
                        bool paddingBtnOver = mMouseOverSection != null && mMouseOverSection.isMargin == false;
                        mContainer.mMarginBtn.DrawHighlighted = marginBtnOver;
                        mContainer.mPaddingBtn.DrawHighlighted = paddingBtnOver;
                    }

                    mContainer.UpdateEdgeDisplayFlags();
                }
            }
        }

        /// <summary>
        /// Picks the first section in array order whose quad contains the point. If none is hit,
        /// the hover is cleared.
        /// </summary>
        private void MouseOverEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            Section newMouseOver = null;
            for (int i = 0; i < mSections.Length; i++)
            {
                Section section = mSections[i];
                if (section.quad.Hits(_mousex, _mousey))
                {
                    newMouseOver = section;
                    break;
                }
            }
            MouseOverSection = newMouseOver;
        }

        private void MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            MouseOverSection = null;
        }

        /// <summary>
        /// Only the left button acts. A click on a collapsed region just expands it. With the meta
        /// modifier, a click toggles the section in the current selection; otherwise the selection
        /// is replaced by this one section.
        /// </summary>
        private void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (mMouseOverSection != null && _buttons.HasFlag(eMouseButtons.Left))
            {
                if (IsRegionCollapsed(mMouseOverSection.isMargin))
                {
                    ExpandRegion(mMouseOverSection.isMargin);
                    return;
                }

                bool bMultiSelect = (_buttons & eMouseButtons.MetaMod) > 0;
                if (!bMultiSelect)
                {
                    ClearSelection();
                }
                // Without the modifier the list was just cleared, so this is false and the section
                // is always selected.
                bool bWasSelected = bMultiSelect && mSelectedSections.Contains(mMouseOverSection);
                SelectSection(mMouseOverSection, !bWasSelected);
            }
        }

        public void CloseValueEditor()
        {
            ClearSelection();
        }

        /// <summary>
        /// The string argument is ignored and the value is read from the editor. The editor's value
        /// is assigned to every selected property on every target. An undo action is opened only
        /// when none is already running, and guid stays empty otherwise so that the outer action is
        /// not ended here.
        /// </summary>
        private void OnEditorValueChanged(string _strVal)
        {
            FlexValue value = mFlexValueEditor.Value;

            List<PropertyInfo> properties = mSelectedSections.Select(_section => _section.attr.AttachedProperty).ToList();
            List<object> targets = InspectableInvocationTargets.ToList();

            string pn = String.Join(", ", properties.Select(_p => _p.Name));
            Guid guid = Guid.Empty;
            if (UndoManager.CurrentAction == null)
            {
                guid = UndoManager.StartUndoableAction(string.Format("Inspector: {0} altered", pn), targets);
            }

            foreach (object target in InspectableInvocationTargets)
            {
                foreach (var prop in properties)
                {
                    prop.SetValue(target, value);
                }
            }

            if (guid != Guid.Empty)
            {
                UndoManager.EndUndoableAction(guid);
            }

            // After the write all targets share the value, so a differing display is reset to
            // identical.
            if (mFlexValueEditor.CurrentState == eInspectorCoalesceState.Differing)
            {
                mFlexValueEditor.ChangeInspectorState(eInspectorCoalesceState.Identical);
            }
        }

        /// <summary>
        /// Empties the selection, hides the popup and releases the link toggle.
        /// </summary>
        private void ClearSelection()
        {
            mSelectedSections.Clear();
            mEditorPanel.RequestDisabled = true;
            mLinkButton.Pressed = false;
            mContainer.UpdateEdgeDisplayFlags();
        }

        /// <summary>
        /// Adds or removes one section. UpdateSelection runs only when the list actually changed,
        /// so repeated selects cost nothing.
        /// </summary>
        private void SelectSection(Section section, bool _select)
        {
            bool updated = false;
            if (_select)
            {
                if (!mSelectedSections.Contains(section))
                {
                    mSelectedSections.Add(section);
                    updated = true;
                }
            }
            else
            {
                updated = mSelectedSections.Remove(section);
            }

            if (!updated) return;

            UpdateSelection();
        }

        /// <summary>
        /// Syncs the popup with the selection. Since the selection never spans two regions, four
        /// entries mean every side of one region, which presses the link toggle.
        /// </summary>
        private void UpdateSelection()
        {
            bool allSelected = mSelectedSections.Count == 4;
            mLinkButton.Pressed = allSelected;
            mLinkButton.ToolTipLocalisationCaption = mLinkButton.Pressed ? "Flex_EditIndividually" : "Flex_ApplyToAllSides";

            bool wasDisabled = mEditorPanel.RequestDisabled;
            bool any = mSelectedSections.Any();
            if (!any)
            {
                mEditorPanel.RequestDisabled = true;
                mContainer.UpdateEdgeDisplayFlags();
                return;
            }

            mEditorPanel.RequestDisabled = false;

            // Auto is hidden whenever any padding side is selected.
            bool noAuto = mSelectedSections.Any(_section => _section.isMargin == false);
            if (mFlexValueEditor.NoAuto != noAuto)
            {
                mFlexValueEditor.NoAuto = noAuto;
                mFlexValueEditor.PopulateCombo();
            }

            // If the popup was just opened, it loads the first section's value from the first
            // target. If it was already open, the shown value is written to the newly selected
            // set, so extending a selection applies the current value to the added sides.
            if (wasDisabled)
            {
                Section firstSection = mSelectedSections.First();
                FlexValue val = firstSection.attr.GetValue(InspectableInvocationTargets.First()) as FlexValue;
                mFlexValueEditor.Value = val;
                mFlexValueEditor.PropertyName = firstSection.attr.AttachedProperty.Name;
            }
            else
            {
                OnEditorValueChanged(null);
            }

            // Labels and sections share the same InspectableAttribute instances, bound in
            // UpdatePropertyLabels, so reference equality finds the labels for the selected sides.
            List<FlexValueLabel> foundLabels = mLabels
                .Where(_label => mSelectedSections.Any(_section => _section.attr == _label.BoundInspectable))
                .ToList();

            var targetState = eInspectorCoalesceState.Identical;
            if (foundLabels.Any(_sectionLabel => _sectionLabel.CurrentState == eInspectorCoalesceState.Differing))
            {
                targetState = eInspectorCoalesceState.Differing;
            }
            if (targetState != mFlexValueEditor.CurrentState)
            {
                mFlexValueEditor.ChangeInspectorState(targetState);
            }

            // Focuses the text box and selects its text, so typing replaces the value at once.
            var tb = mFlexValueEditor.m_textbox;
            if (!tb.Deactivated)
            {
                WindowManager.SetFocus(tb.TextBox, true);
                tb.TextBox.SelectAll();
            }

            mContainer.UpdateEdgeDisplayFlags();
        }

        /// <summary>
        /// When pressed, selects every section of the expanded region: margins in full mode with
        /// margins expanded, otherwise padding. When released, keeps only the first selected
        /// section.
        /// </summary>
        private void OnLinkButtonClick()
        {
            string tt = mLinkButton.Pressed ? "Flex_EditIndividually" : "Flex_ApplyToAllSides";
            mLinkButton.ToolTipLocalisationCaption = tt;

            if (mLinkButton.Pressed)
            {
                List<Section> toSelect;
                if (mMarginsExpanded && !mPaddingOnly)
                {
                    toSelect = mSections.Where(_s => _s.isMargin).ToList();
                }
                else
                {
                    toSelect = mSections.Where(_s => !_s.isMargin).ToList();
                }

                foreach (Section section in toSelect)
                {
                    SelectSection(section, true);
                }
            }
            else
            {
                Section first = mSelectedSections.FirstOrDefault();
                ClearSelection();
                if (first != null)
                {
                    SelectSection(first, true);
                }
            }
        }

        /// <summary>
        /// In full mode, exactly one region is collapsed: margins when mMarginsExpanded is false,
        /// padding when it is true.
        /// </summary>
        private bool IsRegionCollapsed(bool margins)
        {
            if (mPaddingOnly) return false;

            return margins != mMarginsExpanded;
        }

        /// <summary>
        /// Switches which ring is large. The shapes and label bindings are rebuilt right away from
        /// the current content rectangle, and the selection and hover are cleared because their
        /// sections may now be collapsed. The container's margin and padding buttons then show
        /// which region is active.
        /// </summary>
        public void ExpandRegion(bool margins)
        {
            if (mMarginsExpanded == margins) return;

            mMarginsExpanded = margins;

            ClearSelection();

            SetPolyPoints(RelativeContentRect);
            UpdatePropertyLabels();
            MouseOverSection = null;
            mContainer.mPaddingBtn.Pressed = !mMarginsExpanded;
            mContainer.mMarginBtn.Pressed = mMarginsExpanded;
            mContainer.UpdateEdgeDisplayFlags();
        }

        /// <summary>
        /// Binds the four labels to the sides of the visible region. Offset 0 selects sections 0 to
        /// 3 (margins in full mode, padding in padding-only mode). Offset 4 selects the padding
        /// sections when margins are collapsed.
        /// </summary>
        private void UpdatePropertyLabels()
        {
            int offset = mPaddingOnly || mMarginsExpanded ? 0 : 4;
            for (int i = 0; i < mLabels.Length; i++)
            {
                GUIBase gadget = mLabels[i];
                InspectableAttribute inspectable = mSections[offset + i].attr;
                gadget.BindInspectable(inspectable);
                gadget.SetInspectableTargets(InspectableInvocationTargets);
            }

            // With margins collapsed, the labels are pushed inward by the thin margin strip, 0.175
            // × 50 = 8.75% per side, so they sit over the padding ring.
            float spacers = mPaddingOnly || mMarginsExpanded ? 0 : (kRimSize * 50f);
            mLabels[0].Left = GUIMeasurement.Percentage(spacers);
            mLabels[1].Right = GUIMeasurement.Percentage(spacers);
            mLabels[2].Top = GUIMeasurement.Percentage(spacers);
            mLabels[3].Bottom = GUIMeasurement.Percentage(spacers);
        }

        /// <summary>
        /// Draws the background, then each section's fill, then four dashed lines from the outer
        /// rectangle's corners to the centre box's corners, and finally an outline for every nested
        /// rectangle.
        /// </summary>
        public void RenderFrame(TimeSpan _deltatime, rect _contentArea)
        {
            if (mFrameRects == null) return;

            Scene.DrawQuad(_contentArea, BaseColour);

            foreach (Section section in mSections)
            {
                // Priority of fills: selected uses EditColour; hovered uses OverColour; a
                // differing value in the visible region uses DifferingColour; a collapsed section
                // otherwise keeps CollapsedColour; anything else gets no fill.
                Colour fill = null;

                bool bIsMouseOver = section == mMouseOverSection;
                if (!mPaddingOnly)
                {
                    if (IsRegionCollapsed(section.isMargin))
                    {
                        fill = CollapsedColour;
                        // A collapsed region lights up as a whole when any of its sections, or its
                        // button on the container, is under the mouse.
                        if (mMouseOverSection != null && mMouseOverSection.isMargin == section.isMargin)
                        {
                            bIsMouseOver = true;
                        }
                        if ((section.isMargin ? mContainer.mMarginBtn : mContainer.mPaddingBtn).IsMouseOver)
                        {
                            bIsMouseOver = true;
                        }
                    }
                }

                if (mSelectedSections.Contains(section))
                {
                    fill = EditColour;
                }
                else if (bIsMouseOver)
                {
                    fill = OverColour;
                }
                else
                {
                    if (!IsRegionCollapsed(section.isMargin))
                    {
                        FlexValueLabel label = mLabels.FirstOrDefault(_label => _label.BoundInspectable == section.attr);
                        if (label != null && label.CurrentState == eInspectorCoalesceState.Differing)
                        {
                            fill = DifferingColour;
                        }
                    }
                }

                if (fill != null)
                {
                    var q = section.quad;
                    var p = q.vertices;
                    Scene.DrawQuad(p[0], p[1], p[2], p[3], fill);
                }
            }

            Colour lineColour = StrokeColour;
            float lineWidth = 8;
            rect uv = new rect(0, 0, m_texLine.width, m_texLine.height, false);
            var vertices = new Vector2[2];

            var first = mFrameRects[0];
            var last = mFrameRects.Last();
            vertices[0].X = first.x;
            vertices[0].Y = first.y;
            vertices[1].X = last.x;
            vertices[1].Y = last.y;
            Scene.DrawPolyLineTextured(vertices, lineWidth, lineColour, uv, m_texLine);

            vertices[0].X = first.right;
            vertices[0].Y = first.y;
            vertices[1].X = last.right;
            vertices[1].Y = last.y;
            Scene.DrawPolyLineTextured(vertices, lineWidth, lineColour, uv, m_texLine);

            vertices[0].X = first.x;
            vertices[0].Y = first.bottom;
            vertices[1].X = last.x;
            vertices[1].Y = last.bottom;
            Scene.DrawPolyLineTextured(vertices, lineWidth, lineColour, uv, m_texLine);

            vertices[0].X = first.right;
            vertices[0].Y = first.bottom;
            vertices[1].X = last.right;
            vertices[1].Y = last.bottom;
            Scene.DrawPolyLineTextured(vertices, lineWidth, lineColour, uv, m_texLine);

            Colour c = new Colour(0xffb0b0b0);
            float zoom = DPIPixelToScreenConversion;
            for (int i = 0; i < mFrameRects.Length; i++)
            {
                rect r = mFrameRects[i];
                // Each outline starts one pixel further left and up and is one pixel wider and
                // taller.
                mBoxFrame.Frame.RenderFrame(r.left - 1, r.top - 1, r.w + 1, r.h + 1, c, zoom);
            }
        }

        /// <summary>
        /// Creates the editor and the sections for one inspected object, which becomes the only
        /// target. Layer objects get padding only. Flex panels get margin and padding. Any other
        /// type returns after creating the editor, without building sections.
        /// </summary>
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            m_moduleOwner = FindOwnerModule();

            CreateValueEditor();

            InspectableInvocationTargets = new List<object>() { _inspectable.InvocationTarget };

            object o = _inspectable.InvocationTarget;
            Type t = o.GetType();

            eMarginPadding[] sections;
            if (o is GMRUILayer)
            {
                mPaddingOnly = true;
                sections = new eMarginPadding[]
                {
                    eMarginPadding.PaddingLeft,
                    eMarginPadding.PaddingRight,
                    eMarginPadding.PaddingTop,
                    eMarginPadding.PaddingBottom,
                };
            }
            else if (o is GMRFlexPanel)
            {
                mPaddingOnly = false;
                sections = new eMarginPadding[]
                {
                    eMarginPadding.MarginLeft,
                    eMarginPadding.MarginRight,
                    eMarginPadding.MarginTop,
                    eMarginPadding.MarginBottom,
                    eMarginPadding.PaddingLeft,
                    eMarginPadding.PaddingRight,
                    eMarginPadding.PaddingTop,
                    eMarginPadding.PaddingBottom,
                };
            }
            else
            {
                return;
            }

            mSections = new Section[sections.Length];

            for (int i = 0; i < sections.Length; i++)
            {
                eMarginPadding e = sections[i];

                // Each section's attribute points at the target type's property of that name,
                // found by reflection.
                EdgeInfo info = edgeInfo[(int)e];
                string propName = info.propName;
                string tip = info.tooltip;

                var attr = new InspectableAttribute();
                attr.AttachedProperty = t.GetProperty(propName);
                attr.InvocationTarget = _inspectable.InvocationTarget;

                bool isMargin = (int)e < 4;

                mSections[i] = new Section(propName, tip, attr, isMargin, e);
            }

            // Label size equals the thickness of the large ring per side. In padding-only mode
            // that is (1 - 0.25) × 50 = 37.5%. In full mode it is (1 - 0.25 - 0.175) × 50 =
            // 28.75%.
            float recSize = mPaddingOnly ? (1f - kCentreSize) * 50f : (1f - kCentreSize - kRimSize) * 50f;
            foreach (var label in mLabels)
            {
                GUIStyle st = label;
                st.Width = GUIMeasurement.Percentage(recSize);
                st.Height = GUIMeasurement.Percentage(recSize);
            }

            UpdatePropertyLabels();

            mFlexValueEditor.SetTargets(InspectableInvocationTargets);
        }

        /// <summary>
        /// Passes the new targets to the editor and labels, then closes the editor, because the
        /// shown value may not hold for the new set.
        /// </summary>
        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            InspectableInvocationTargets = _objects?.ToList();
            mFlexValueEditor.SetTargets(InspectableInvocationTargets);
            for (int i = 0; i < mLabels.Length; i++)
            {
                mLabels[i].SetInspectableTargets(InspectableInvocationTargets);
            }
            CloseValueEditor();
        }
    }
}
