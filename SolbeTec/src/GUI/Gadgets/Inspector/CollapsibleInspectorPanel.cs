/*
 * Implements an inspector panel with a clickable header row (expand icon, label, optional category
 * icon) and a content row whose children are stacked top to bottom. Clicking the header flips the
 * expanded state and raises OnExpanded. It then either applies the final layout at once, or
 * registers a per-frame animation on WindowManager.OnPostInput that moves an expand factor between
 * 0 and 1 until CompleteExpandCollapse sets the final row layouts. There are three layout modes,
 * all sharing m_contentHeight: sized to its content at top level, resizable with a splitter in a
 * third row (SetResizable), or hosted in a parent grid row (SetParentGrid), where it resizes that
 * row instead of itself. Deactivating the panel forces it closed and remembers whether to reopen
 * it later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using Gadget = SolbeTec.GUI.GUILayout;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class CollapsibleInspectorPanel : Grid, IInspectorRootGadget, ICollapsiblePanel, IInspectorSearchable
    {
        /// <summary>
        /// Height of the header row in DPI pixels; it is also the height a collapsed panel leaves
        /// in its parent grid row. Declared with new, so it hides a same-named base member.
        /// </summary>
        public new const float kHeaderPanelHeightDpiPx = 24;
        /// <summary>
        /// Base speed of the expand factor per second: at 4 it covers the whole 0 to 1 range in
        /// 0.25 s, before any height adjustment.
        /// </summary>
        private static float m_expandRate = 4.0f;
        private static float m_expandSpeed = 400.0f; // Speed of animation in DPI pixels per second
        /// <summary>
        /// When set, top-level panels scale the animation speed by their target height (see
        /// ProcessAnim), so tall and short panels open at a more even pixel speed.
        /// </summary>
        private static bool ms_bHeightAdjustRate = true; // Always enabled at the moment as default behaviour is fairly unpleasant

        private Label m_label = null;
        protected Image m_expandIcon = null;
        protected Grid m_headerStack = null;
        private Image m_categoryIcon = null;
        private bool m_bDeactivated = false;
        /// <summary>
        /// Expanded state saved when the panel is deactivated, so reactivation can restore it.
        /// </summary>
        private bool m_bWasExpanded = false;
        private bool m_bExpanded = true;
        protected StackPanel m_contentStack = null;

        /// <summary>
        /// Grid whose row m_parentRow this panel occupies; null means a top-level panel that
        /// resizes its own content row instead.
        /// </summary>
        private Grid m_parentGrid;
        private int m_parentRow;

        private bool m_bResizable;
        private GridSplitter m_resizeSplitter;

        public Image CategoryIcon => m_categoryIcon;
        public virtual string Identifier => null;

        /// <summary>
        /// Returned by ref so that listeners added through this property go into the field itself
        /// rather than into a copy of the struct.
        /// </summary>
        public ref WeakEventStruct<ExpandedEvent> OnExpanded => ref m_OnExpanded;
        WeakEventStruct<ExpandedEvent> m_OnExpanded = new WeakEventStruct<ExpandedEvent>();
        public Label HeaderLabel => m_label;

        /// <summary>
        /// Hosts the panel in one row of another grid. The content row becomes a remainder share,
        /// and the content stack stops sizing itself to its children, with the first child
        /// stretched to full height. A panel that is already collapsed gets its final collapsed
        /// layout at once, so the parent row shrinks to the header.
        /// </summary>
        public void SetParentGrid(Grid _parentGrid, int _parentRow)
        {
            m_parentGrid = _parentGrid;
            m_parentRow = _parentRow;

            GridLayout[] grd = GridRowLayout;
            grd[1] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
            GridRowLayout = grd;

            m_contentStack.ResizeMode = eStackPanelResizeMode.None;
            var _firstChild = m_contentStack.StackedGadgets.FirstOrDefault();
            if (_firstChild != null)
            {
                _firstChild.Height = GUIMeasurement.Percentage(100f);
            }

            if (!m_bExpanded)
            {
                CompleteExpandCollapse();
            }
        }

        /// <summary>
        /// Creates the icon only once, in the header's last column, and reuses it after that. A
        /// style name wins over a font image path when both are given. If both are empty, nothing
        /// changes, and any existing icon keeps its old look.
        /// </summary>
        public void SetCategoryIcon(string _iconPath, string _iconStylename)
        {
            bool kHasIconPath = !string.IsNullOrEmpty(_iconPath);
            bool kHasIconStylename = !string.IsNullOrEmpty(_iconStylename);
            if (kHasIconPath || kHasIconStylename)
            {
                if (m_categoryIcon == null)
                {
                    m_categoryIcon = new Image();
                    m_categoryIcon.StyleName = "ins_category_icon";

                    m_headerStack.AddChildGadget(m_categoryIcon, 0, m_headerStack.GridColumnLayout.Length - 1);
                }

                if (kHasIconStylename)
                {
                    m_categoryIcon.StyleName = _iconStylename;
                }
                else
                {
                    m_categoryIcon.FontImagePath = _iconPath;
                }
            }
        }

        /// <summary>
        /// Swaps the label style and adds or removes a single trailing asterisk. Checking the
        /// caption first means repeated calls with the same value never stack or strip more than
        /// one.
        /// </summary>
        public void SetModifiedState(bool _modified)
        {
            if (_modified)
            {
                m_label.StyleName = "ins_label_modified";
                if (!m_label.Caption.EndsWith("*"))
                {
                    m_label.Caption = m_label.Caption + "*";
                }
            }
            else
            {
                m_label.StyleName = "ins_label_unmodified";
                if (m_label.Caption.EndsWith("*"))
                {
                    m_label.Caption = m_label.Caption.Substring(0, m_label.Caption.Length - 1);
                }
            }
        }

        public CollapsibleInspectorPanel()
        {
            // Row 0 is the fixed-height header; row 1 is sized from its content, so a panel that
            // has never been animated takes its children's height.
            GridRowLayout = new GridLayout[] { new GridLayout(kHeaderPanelHeightDpiPx, eGridLayoutMode.DpiPixel), new GridLayout(1.0f, eGridLayoutMode.Auto) };
            GridResizeMode = eGridResizeMode.ResizeGridHeight;

            m_headerStack = new Grid();
            StyleManager.Set(m_headerStack, "ins_collapsible_header_grid");
            m_headerStack.HandleMouseEvents = true;
            // Uses the three-argument grid overload, so the header goes straight into cell 0,0 and
            // bypasses the AddChildGadget override below that redirects gadgets into the content
            // stack.
            AddChildGadget(m_headerStack, 0, 0);

            m_expandIcon = new Image();
            m_expandIcon.StyleName = "ins_expanded_icon";

            m_label = new Label();
            m_label.StyleName = "resource_label";
            m_label.Left = GUIMeasurement.NativePixels(0.0f); // Applied per-instance as modifications to this Style are level-restricted

            m_headerStack.AddChildGadget(m_expandIcon, 0, 0);
            m_headerStack.AddChildGadget(m_label, 0, 1);
            // Clicking anywhere on the header toggles the panel; the header grid needs
            // HandleMouseEvents for this to fire.
            m_headerStack.OnMouseDown.DoEveryTime(HeaderMouseDown);

            m_contentStack = new StackPanel()
            {
                StackOrder = eStackOrder.TopToBottom,
                ResizeMode = eStackPanelResizeMode.ResizeHeight,
                StackFlags = eStackFlags.FullSizeInternalPanel,
                Top = GUIMeasurement.NativePixels(0.0f), // Applied per-instance as modifications to this Style are level-restricted
            };
            AddChildGadget(m_contentStack, 1, 0);
        }

        float m_contentHeight;
        /// <summary>
        /// Pixel height the content row animates toward and is restored to when expanded.
        /// </summary>
        protected float ExpandedHeight => m_contentHeight;

        /// <summary>
        /// Turns the panel into a user-resizable one with a fixed pixel content row and a splitter.
        /// The start height comes from the argument if positive, else from the gadget's height plus
        /// 4 DPI pixels for the 2-pixel insets set below, else 160 DPI pixels. Example: gadget
        /// height 100 px at a conversion of 1.5 gives 100 + 6 = 106 px.
        /// </summary>
        protected void SetResizable(GUIBase _contentGadget, float _initialPxHeight)
        {
            m_bResizable = true;

            float initialPxHeight;
            if (_initialPxHeight > 0)
            {
                initialPxHeight = _initialPxHeight;
            }
            else if (_contentGadget.Height != null)
            {
                initialPxHeight = _contentGadget.Height.ToPixels(this)
                                + 4.0f * Gadget.DPIPixelToScreenConversion;
            }
            else
            {
                initialPxHeight = 160.0f * Gadget.DPIPixelToScreenConversion;
            }

            // The third zero-height row is where AddResizeSplitter places the splitter.
            GridRowLayout = new GridLayout[]
            {
                new GridLayout(kHeaderPanelHeightDpiPx, eGridLayoutMode.DpiPixel),
                new GridLayout(initialPxHeight, eGridLayoutMode.Pixel),
                new GridLayout(0, eGridLayoutMode.Pixel),
            };

            _contentGadget.Height = null;
            _contentGadget.Top = GUIMeasurement.DpiPixels(2.0f);
            _contentGadget.Bottom = GUIMeasurement.DpiPixels(2.0f);
            _contentGadget.MarginTop = null;
            _contentGadget.MarginBottom = null;
            // Added directly to grid cell 1 rather than to the content stack, so the pixel row
            // height, not the stack, decides the content size.
            GridCells[1].AddChildGadget(_contentGadget);

            m_contentHeight = GridRowLayout[1].value;
            AddResizeSplitter();
        }

        private void AddResizeSplitter()
        {
            // The splitter sits in row 2 and, with ResizeFirst, drags only the content row above
            // it.
            m_resizeSplitter = AddSplitter(eGUIDirection.Horizontal, 2, 0);
            m_resizeSplitter.SplitterFlags = eGridSplitterFlags.ResizeFirst;
            m_resizeSplitter.OnSplitterCollapsedPanel.DoEveryTime(SplitterCollapsedPanel);
            m_resizeSplitter.OnMouseDown.DoEveryTime(SplitterMouseDown);
            m_resizeSplitter.OnMouseUp.DoEveryTime(SplitterMouseUp);
        }

        private void SplitterMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Left) != 0)
            {
                // Records the current row height at drag start so ExpandedHeight matches what the
                // user sees.
                m_contentHeight = GridRowLayout[1].value;
            }
        }

        private void SplitterMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only a release whose reported buttons lack Left stores the new height, and only
            // while expanded, so a collapsed zero-height row never overwrites the remembered
            // height.
            if ((_buttons & eMouseButtons.Left) != 0)
            {
                return;
            }

            if (m_bExpanded)
            {
                m_contentHeight = GridRowLayout[1].value;
            }
        }

        /// <summary>
        /// Dragging the splitter until the panel collapses is treated as a collapse without
        /// animation.
        /// </summary>
        private void SplitterCollapsedPanel(bool _first)
        {
            if (m_bExpanded)
            {
                ToggleExpandCollapse(false);
            }
        }

        //------------------Clean Up----------------
        public override void Destroy()
        {
            base.Destroy();

            OnExpanded.ClearListeners();

            // A panel destroyed mid-animation must drop its per-frame callback, or ProcessAnim
            // would keep running on a destroyed gadget.
            if (m_bAnimating)
            {
                m_registration_ProcessAnim?.Remove();
            }
        }

        /// <summary>
        /// Every gadget added this way, including those loaded from XML, goes into the content
        /// stack; the index is ignored.
        /// </summary>
        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            m_contentStack.AddChildGadget(_gadget);
        }

        public override void Load(System.Xml.XmlElement _node)
        {
            LayoutManager.LoadStyleAttributes(this, _node, true);
            LayoutManager.AddGadgets(this, _node, OwnerLayout, (x) => { AddChildGadget(x); });
            LayoutCreated();
        }

        // Expansion -----------------------------------------------------------------
        private void HeaderMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                ToggleExpandCollapse(true);
            }
        }

        /// <summary>
        /// Flips the state and raises OnExpanded before any layout change, so listeners see the new
        /// state first. If an animation is already running, no new one is registered; ProcessAnim
        /// reads m_bExpanded each frame, so the running animation simply reverses from its current
        /// factor.
        /// </summary>
        private void ToggleExpandCollapse(bool _animate)
        {
            // Collapsing is still allowed here, which PanelDeactivated relies on when it forces
            // the panel closed.
            if (m_bDeactivated && !m_bExpanded)
            {
                // Force deactivated panels to remain collapsed, and no-op input on the activation
                return;
            }

            m_bExpanded = !m_bExpanded;
            OnExpanded.Throw(this, m_bExpanded);
            m_expandIcon.StyleName = m_bExpanded ? "ins_expanded_icon" : "ins_collapsed_icon";

            // When animations are disabled in preferences, every toggle completes at once, as when
            // called with false.
            bool kAnimate = !PreferencesManager.Get<bool>("cloud.General Settings.Disable Animations", false);

            if (!_animate || !kAnimate)
            {
                CompleteExpandCollapse();
            }
            else if (!m_bAnimating)
            {
                if (!m_bExpanded)
                {
                    // Collapse starts from full size; a hosted panel first reads its current
                    // height, because the parent may have resized since it opened.
                    m_expandFactor = 1.0f;

                    if (m_parentGrid != null)
                    {
                        // Update panel height if parent grid has resized
                        m_contentHeight = this.RelativeContentRect.h;
                    }
                }
                else
                {
                    m_expandFactor = 0.0f;
                    if (m_parentGrid == null)
                    {
                        if (!m_bResizable)
                        {
                            // Content-sized panel: the row returns to Auto and the stack scale
                            // starts at 0, so the content grows in from nothing.
                            GridRowLayout[1] = new GridLayout(1.0f, eGridLayoutMode.Auto);
                            m_contentStack.ResizeScale = 0.0f;
                        }
                        // else do nothing, content height should already have been assigned
                    }
                    else
                    {
                        // Target height for a hosted panel: with one row it takes all of the
                        // parent. Otherwise only rows 0 and 1 are looked at. If the other row's
                        // first gadget is not a collapsible panel or is expanded, the height is
                        // shared evenly; otherwise it takes everything but that row's header.
                        // Example: parent 600 px with 2 rows gives 300 px, or, at a conversion of
                        // 1.5, 600 - 36 = 564 px when the other is collapsed.
                        if (m_parentGrid.NumRows == 1)
                        {
                            m_contentHeight = m_parentGrid.RelativeContentRect.h;
                        }
                        else
                        {
                            int kOtherCell = m_parentRow == 0 ? 1 : 0;
                            GUIBase otherCellTopGadget = m_parentGrid.RetrieveGridCell(kOtherCell, 0).ChildGadgets?.FirstOrDefault();
                            var childCollapsiblePanel = otherCellTopGadget as ICollapsiblePanel;
                            if ((childCollapsiblePanel == null) || childCollapsiblePanel.IsExpanded)
                            {
                                // Two or more panels and the other parent is expanded too
                                m_contentHeight = m_parentGrid.RelativeContentRect.h / m_parentGrid.NumRows;
                            }
                            else
                            {
                                // Two or more panels, other parent is collapsed
                                float parentContentHeight = m_parentGrid.RelativeContentRect.h;
                                m_contentHeight = parentContentHeight - kHeaderPanelHeightDpiPx * DPIPixelToScreenConversion;
                            }
                        }

                        GridRowLayout[1] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                    }
                }

                // Runs ProcessAnim once per frame after input until the factor reaches its end.
                m_registration_ProcessAnim = WindowManager.OnPostInput.DoEveryTime(ProcessAnim);
                m_bAnimating = true;
            }
        }

        SystemWeakEventRegistration<PostInputEvent> m_registration_ProcessAnim;
        private bool m_bAnimating;
        private float m_expandFactor;

        /// <summary>
        /// Advances m_expandFactor by frame time times the rate, then applies it to the layout for
        /// the panel's mode, or finishes when it passes 0 or 1.
        /// </summary>
        private void ProcessAnim()
        {
            double _timeRemaining = IDE.DeltaTime.TotalSeconds;

            bool kExpanding = m_bExpanded;
            float _lerpAmount = ((float)_timeRemaining) * m_expandRate;

            if (ms_bHeightAdjustRate && m_parentGrid == null)
            {
                // Speed scales inversely with the target height in DPI pixels, floored at 0.5.
                // Example: a 200 DPI px target gives 400 / 200 = 2, so the factor moves 8 per
                // second (0.125 s). Any target above 800 is held at 0.5 (0.5 s in total).
                float kTargetHeightDpiPx = !m_bResizable ? m_contentStack.ResizeHeight : m_contentHeight;
                if (kTargetHeightDpiPx > 0)
                {
                    float _expandRate = m_expandSpeed / (kTargetHeightDpiPx * Gadget.ScreenToDPIPixelConversion);
                    _lerpAmount *= Math.Max(_expandRate, 0.5f);
                }
            }

            if (kExpanding)
            {
                m_expandFactor += _lerpAmount;
            }
            else
            {
                m_expandFactor -= _lerpAmount;
            }

            bool kLerpFinished;
            if (kExpanding)
            {
                kLerpFinished = m_expandFactor >= 1;
            }
            else
            {
                kLerpFinished = m_expandFactor <= 0;
            }

            // Removing the registration before completing makes this the last frame;
            // CompleteExpandCollapse then replaces the interpolated sizes with the final layout.
            if (kLerpFinished)
            {
                m_registration_ProcessAnim?.Remove();
                m_bAnimating = false;

                CompleteExpandCollapse();
            }
            else
            {
                if (m_parentGrid == null)
                {
                    if (m_bResizable)
                    {
                        // Resizable panel: the row height is interpolated between 0 and the stored
                        // height.
                        float lerpPx = MathHelper.Lerp(0, m_contentHeight, m_expandFactor);
                        GridRowLayout[1] = new GridLayout(lerpPx, eGridLayoutMode.Pixel);
                        DirtyLayout();
                    }
                    else
                    {
                        m_contentStack.ResizeScale = m_expandFactor;
                    }
                }
                else
                {
                    // Hosted panel: the parent row shrinks to the header height, not to zero, so
                    // the header stays visible.
                    float lerpPx = MathHelper.Lerp(kHeaderPanelHeightDpiPx * DPIPixelToScreenConversion, m_contentHeight, m_expandFactor);
                    m_parentGrid.GridRowLayout[m_parentRow] = new GridLayout(lerpPx, eGridLayoutMode.Pixel);
                    m_parentGrid.DirtyLayout();
                }

                DirtyLayout();
            }

            // Checked every frame while expanding, so the inspector keeps the growing panel in
            // view.
            if (kExpanding && m_parentGrid == null && PreferencesManager.Get<bool>("cloud.Inspector.ScrollOnExpand", false))
            {
                InspectorManager.ScrollToGadget(this);
            }
        }

        /// <summary>
        /// Applies the final layout for the current state, with no animation; both the animation's
        /// end and the instant paths finish here.
        /// </summary>
        private void CompleteExpandCollapse()
        {
            GridLayout[] layout = GridRowLayout;

            if (!m_bExpanded)
            {
                // Total collapse
                layout[1] = new GridLayout(0, eGridLayoutMode.Pixel);
                if (m_parentGrid != null)
                {
                    // This lets the collapsed parent claim as little space as possible
                    m_parentGrid.GridRowLayout[m_parentRow] = new GridLayout(kHeaderPanelHeightDpiPx, eGridLayoutMode.DpiPixel);
                }
                // The splitter is removed and destroyed on collapse and rebuilt by
                // AddResizeSplitter on expand.
                if (m_bResizable && m_resizeSplitter != null)
                {
                    // Can't be resized or focused when collapsed
                    RemoveSplitter(m_resizeSplitter);
                    m_resizeSplitter.Destroy();
                    m_resizeSplitter = null;
                }
            }
            else
            {
                // Total expand
                if (m_parentGrid != null)
                {
                    // Each expanded parent has to consume remaining space to self-balance
                    m_parentGrid.GridRowLayout[m_parentRow] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                    layout[1] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                }
                else if (m_bResizable)
                {
                    AddResizeSplitter();
                    // Restores the height last recorded from the splitter or from SetResizable.
                    layout[1] = new GridLayout(m_contentHeight, eGridLayoutMode.Pixel);
                }
                else
                {
                    // Since our content-based height is top level we don't need to bother updating ourselves for remainder resizes, and we can force content to reshuffle
                    layout[1] = new GridLayout(1.0f, eGridLayoutMode.Auto);
                }

                if (m_bExpanded && PreferencesManager.Get<bool>("cloud.Inspector.ScrollOnExpand", false))
                {
                    InspectorManager.ScrollToGadget(this);
                }
            }

            // Resets the stack scale away from the value the animation left, so later content
            // changes are not stretched by it.
            m_contentStack.ResizeScale = -1;
            DirtyLayout();
        }

        // --------------------------------------------
        public bool IsExpanded
        {
            get => m_bExpanded;
            // Changing the state through the property never animates and does nothing when the
            // value is unchanged.
            set
            {
                if (value != IsExpanded)
                {
                    ToggleExpandCollapse(false);
                }
            }
        }

        /// <summary>
        /// Deactivating turns off header clicks, deactivates each header child, saves the expanded
        /// state and forces a collapse. Reactivating clears the flag before restoring, so the
        /// toggle guard allows re-expansion.
        /// </summary>
        public bool PanelDeactivated
        {
            get { return m_bDeactivated; }
            set
            {
                if (value != m_bDeactivated)
                {
                    m_bDeactivated = value;
                    m_headerStack.HandleMouseEvents = !m_bDeactivated;

                    m_headerStack.TraverseGadgets
                    (
                        (_g) => { _g.Deactivated = m_bDeactivated; return true; },
                        includeSelf: false, bPreorderTraversal: true
                    );

                    if (m_bDeactivated)
                    {
                        m_bWasExpanded = this.IsExpanded;
                        this.IsExpanded = false;
                    }
                    else
                    {
                        this.IsExpanded = m_bWasExpanded;
                    }
                }
            }
        }

        public override bool Deactivated
        {
            get { return base.Deactivated; }
            set
            {
                // Passes the new value to each stacked content gadget, but only when it differs
                // from the current flag.
                if (value != m_deactivated)
                {
                    foreach (var childGadget in m_contentStack.StackedGadgets)
                    {
                        childGadget.Deactivated = value;
                    }
                }
            }
        }

        /// <summary>
        /// An empty or null name clears the caption; otherwise the name is shown in its
        /// pretty-printed form.
        /// </summary>
        public void SetNameAndTooltip(string _name, string _tooltip)
        {
            if (string.IsNullOrEmpty(_name))
            {
                m_label.Caption = string.Empty;
                return;
            }

            m_label.Caption = InspectorHelper.PrettyPrint(_name);
        }

        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {
            // Sets the localisation key and format arguments on the label instead of a literal
            // caption.
            m_label.LocalisationCaption = _name;
            m_label.LocalisationArguments = _args;
        }

        public bool IsNameGadget(GUIBase _gadget) => _gadget == m_label;

        public IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                // The panel offers just one search entry: its header label with the current
                // caption, which may include the modified asterisk.
                return new[] { new InspectorSearchElement(m_label, m_label.Caption) };
            }
        }
    }
}
