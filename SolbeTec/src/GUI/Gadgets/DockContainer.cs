/*
 * Runs a dockable tab control that sits either in one of three slots of a parent grid (left
 * column, right column or bottom row) or inside a floating window, and holds DockTabPanel pages of
 * docked windows. Drops arrive two ways: as tab items and dock-item title bars through the
 * TabControl drag events, or as windows dragged by their title bar, which ProcessEvent detects
 * each pre-process tick through the window manager's locked gadget. ProcessEvent and the drag
 * handlers set short-lived flags that PostRenderEvent turns into edge and insertion highlights,
 * whose animations UpdateDockItemHighlights advances. Expand, Collapse and Hide move a grid-docked
 * container between three states by rewriting its grid slot size, keeping the expanded size in
 * RestoreSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Core.CoreOS.Input;
using SolbeTec.User;
using SolbeTec.Core.Utils;

using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets
{
    public class DockContainer : TabControl, IDockContainer
    {
        #region Styles

        /// <summary>
        /// Shared by every container and by each item animation; both the edge highlight and the
        /// insertion highlights copy this colour and then override only its alpha.
        /// </summary>
        [CSS("hilight_colour", "dock highlight animation colour", eCSSMode.Style)]
        public static Colour HilightColour
        {
            get { return m_hilightColour; }
            set { m_hilightColour = value; }
        }

        /// <summary>
        /// Alpha multiplier for the narrow front band (r1) of both highlight kinds, further scaled
        /// by the fading alpha of the animation.
        /// </summary>
        [CSS("hilight_alpha1", "highlight alpha 1", eCSSMode.Style)]
        public static float HilightAlpha1 { get; set; }

        /// <summary>
        /// Alpha multiplier for the wide back band (r2), drawn beneath the front band.
        /// </summary>
        [CSS("hilight_alpha2", "highlight alpha 2", eCSSMode.Style)]
        public static float HilightAlpha2 { get; set; }

        /// <summary>
        /// Full depth in pixels of the front band of the edge highlight; RenderDockHighlight scales
        /// it by the square root of the animation timer.
        /// </summary>
        [CSS("dock_hilightsize1", "dock highlight size 1", eCSSMode.Style)]
        public float HilightSize1
        {
            get;
            set;
        }

        /// <summary>
        /// Full depth in pixels of the back band of the edge highlight, scaled the same way as
        /// HilightSize1.
        /// </summary>
        [CSS("dock_hilightsize2", "dock highlight size 2", eCSSMode.Style)]
        public float HilightSize2
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as a rate (1 / duration) so updates can multiply elapsed seconds directly;
        /// setting 0.5 gives a rate of 2, so the timer reaches 1 after half a second of hovering. A
        /// zero value is ignored, which keeps the rate finite.
        /// </summary>
        [CSS("dock_hilight_duration", "duration of dock highlight animation", eCSSMode.Style)]
        public static float HilightAnimDuration
        {
            get
            {
                return 1f / m_hiAnimRate;
            }
            set
            {
                if (value != 0f)
                {
                    m_hiAnimRate = 1f / value;
                }
            }
        }

        /// <summary>
        /// Pixel amount by which a neighbouring docked item's content is pushed away from the
        /// insertion point at full animation, applied through SetItemOffset.
        /// </summary>
        [CSS("item_hilightsize", "dock item highlight size", eCSSMode.Style)]
        public static float ItemHighlightSize { get; set; }

        /// <summary>
        /// Same rate-based storage as HilightAnimDuration but for the per-item insertion
        /// highlights; zero is ignored.
        /// </summary>
        [CSS("item_hilight_duration", "duration of item highlight animation", eCSSMode.Style)]
        public static float ItemHilightAnimDuration
        {
            get
            {
                return 1f / m_itemHiAnimRate;
            }
            set
            {
                if (value != 0f)
                {
                    m_itemHiAnimRate = 1f / value;
                }
            }
        }

        private static Colour m_hilightColour = new Colour(0xff00ff00);
        /// <summary>
        /// With the default rate 1/0.3, the edge highlight grows to full in 0.3 s and, because
        /// decay runs at double rate, fades out in 0.15 s.
        /// </summary>
        private static float m_hiAnimRate = 1.0f / 0.3f;
        private static float m_itemHiAnimRate = 1.0f / 0.3f;
        /// <summary>
        /// Progress of the edge highlight in [0, 1]; a value above zero is what makes
        /// RenderAnimations draw it.
        /// </summary>
        private float m_animTimer = 0f;
        /// <summary>
        /// Fade alpha of the edge highlight, reset to 1 when a highlight starts from zero.
        /// </summary>
        private float m_animAlpha = 1f;
        /// <summary>
        /// Set by UpdateDropHighlight and cleared on each update, so the edge highlight keeps
        /// growing only while something re-requests it every tick.
        /// </summary>
        private bool m_bHighlightActive = false;
        /// <summary>
        /// Live insertion-point highlights; entries are added or reactivated by
        /// SetActiveDockItemHighlight and removed once their fade-out finishes.
        /// </summary>
        private List<DockItemHilightAnim> m_activeDockAnims = new List<DockItemHilightAnim>();
        /// <summary>
        /// One animated insertion marker at a gap between docked items, drawn as two bands growing
        /// from the edge of that gap and nudging the adjacent item's content away from it.
        /// </summary>
        private class DockItemHilightAnim
        {
            /// <summary>
            /// Clones the rectangle so later layout changes to the source do not move the marker;
            /// starts active at timer 0.
            /// </summary>
            public DockItemHilightAnim(rect _r, GUILayout _itemLayout, eGUIEdge _direction)
            {
                Rect = _r.Clone();
                AnimTimer = 0f;
                Active = true;
                ItemLayout = _itemLayout;
                AnimDir = _direction;
            }

            /// <summary>
            /// Draws two bands grown inward from AnimDir: r2 spans the whole eased depth and r1 its
            /// front quarter. For a Bottom marker with Rect.h 40 and AnimVal 0.5, totalSize is 20
            /// and frontSize 5, so r2 covers the bottom 20 pixels and r1 the bottom 5. An edge
            /// outside the four cases leaves both rectangles null.
            /// </summary>
            public void Render()
            {
                float anim = AnimVal;

                rect r1 = null;
                rect r2 = null;

                switch (AnimDir)
                {
                    case eGUIEdge.Top:
                    {
                        // Top is built from origin and size, while the other edges pass explicit
                        // far edges with the flag set to false.
                        r1 = new rect(Rect.x, Rect.y, Rect.w, Rect.h * anim * 0.25f, true);
                        r2 = new rect(Rect.x, Rect.y, Rect.w, Rect.h * anim, true);
                    }
                    break;
                    case eGUIEdge.Bottom:
                    {
                        float totalSize = Rect.h * anim;
                        float frontSize = totalSize * 0.25f;
                        r1 = new rect(Rect.x, Rect.bottom - frontSize, Rect.right, Rect.bottom, false);
                        r2 = new rect(Rect.x, Rect.bottom - totalSize, Rect.right, Rect.bottom, false);
                    }
                    break;
                    case eGUIEdge.Left:
                    {
                        float totalSize = Rect.w * anim;
                        float frontSize = totalSize * 0.25f;
                        r1 = new rect(Rect.x, Rect.top, Rect.x + frontSize, Rect.bottom, false);
                        r2 = new rect(Rect.x, Rect.top, Rect.x + totalSize, Rect.bottom, false);
                    }
                    break;
                    case eGUIEdge.Right:
                    {
                        float totalSize = Rect.w * anim;
                        float frontSize = totalSize * 0.25f;
                        r1 = new rect(Rect.right - frontSize, Rect.top, Rect.right, Rect.bottom, false);
                        r2 = new rect(Rect.right - totalSize, Rect.top, Rect.right, Rect.bottom, false);
                    }
                    break;
                }
                Colour r1Colour = new Colour(HilightColour);
                r1Colour.alphaf = DockContainer.HilightAlpha1 * Alpha;
                Colour r2Colour = new Colour(m_hilightColour);
                r2Colour.alphaf = DockContainer.HilightAlpha2 * Alpha;
                // The back band is drawn first so the more opaque front band stays visible on top
                // of it.
                TextRenderer.DrawRect(r2, r2Colour);
                TextRenderer.DrawRect(r1, r1Colour);
            }

            /// <summary>
            /// Advances one marker and returns false once it has faded out completely, telling the
            /// caller to drop it. Active markers grow at the item rate; inactive ones shrink at
            /// double rate, and AnimTimer is not clamped at zero on the way down.
            /// </summary>
            public bool Update(TimeSpan _dt)
            {
                bool bOK = true;

                // Uses the item-level rate, which is shared by all markers through the static
                // field.
                float animdelta = (float)_dt.TotalSeconds * DockContainer.m_itemHiAnimRate;

                if (Active)
                {
                    AnimTimer = System.Math.Min(AnimTimer + animdelta, 1f);
                    Alpha = System.Math.Min(Alpha + animdelta * 2f, 1f);
                }
                else
                {
                    AnimTimer -= animdelta * 2f;
                    Alpha = System.Math.Max(Alpha - animdelta * 2f, 0f);
                    if (AnimTimer <= 0)
                    {
                        bOK = false;
                    }
                }

                // Ease-out cubic: AnimTimer 0.5 gives T 0.5 and AnimVal 1 - 0.125 = 0.875, so the
                // marker moves fast at first and settles slowly.
                float T = 1f - AnimTimer;
                float val = 1f - (T * T * T);
                AnimVal = val;

                // The offset is zero once the timer has run out, otherwise the eased size plus
                // half a pixel; with ItemHighlightSize 10 and AnimVal 0.875 the item is pushed by
                // 9.25 pixels.
                float itemHilightSize = AnimTimer <= 0f ? 0f : AnimVal * ItemHighlightSize + 0.5f;

                SetItemOffset(itemHilightSize);

                return bOK;
            }

            /// <summary>
            /// Anchors the neighbouring item's content on the side given by AnimDir, casting the
            /// edge enum to the anchor index; a marker at the end of a list has no neighbour and
            /// does nothing.
            /// </summary>
            public void SetItemOffset(float top)
            {
                if (ItemLayout != null)
                {
                    ItemLayout.SetContentAnchor((int)AnimDir, new GUIMeasurement(top, eGUIMeasurementMode.Pixel));
                }
            }

            /// <summary>
            /// Snapshot of the insertion rectangle; its truncated x and y also serve as the
            /// identity used to match a marker to the current insertion point.
            /// </summary>
            public rect Rect;
            public float AnimTimer;
            public float AnimVal;
            public float Alpha = 1f;
            /// <summary>
            /// Cleared by UpdateDockItemHighlights after every update and set again by
            /// SetActiveDockItemHighlight while the pointer still points at this gap, so a marker
            /// fades once the pointer moves on.
            /// </summary>
            public bool Active;
            public GUILayout ItemLayout;
            public eGUIEdge AnimDir;
        }
        /// <summary>
        /// Ends all highlights at once after a dock completes; offsets are reset to zero first so
        /// no item is left shifted when its marker is discarded without fading.
        /// </summary>
        private void KillAnimations()
        {
            m_animTimer = 0f;
            foreach (var item in m_activeDockAnims)
            {
                item.SetItemOffset(0f);
            }
            m_activeDockAnims.Clear();
        }

        /// <summary>
        /// Called from PostRenderEvent; the edge highlight is eased with a square root, so timer
        /// 0.25 draws at half depth and the band appears quickly.
        /// </summary>
        private void RenderAnimations(TimeSpan _dt)
        {
            if (m_animTimer > 0f)
            {
                float val = m_animTimer;
                val = (float)System.Math.Sqrt(val);
                RenderDockHighlight(val, m_animAlpha);
            }
            RenderDockItemHighlights(_dt);
        }

        /// <summary>
        /// Builds both bands from the drop target strip's rectangle, trimmed to the depth for this
        /// dock side. A floating dock has no case here and keeps the full strip rectangle.
        /// </summary>
        private void RenderDockHighlight(float _t, float alpha)
        {
            rect r1 = m_dockTarget.AbsoluteContentRect.Clone();
            rect r2 = r1.Clone();

            float r1val = HilightSize1 * _t;
            float r2val = HilightSize2 * _t;

            switch (DockType)
            {
                case eDockContainerType.eLeft:
                {
                    r1.w = r1val;
                    r2.w = r2val;
                }
                break;
                case eDockContainerType.eRight:
                {
                    r1.left = r1.right - r1val;
                    r2.left = r2.right - r2val;
                }
                break;
                // The bottom bands grow upward from the strip's bottom edge and are widened to the
                // whole parent grid, so they also span the area under the side docks.
                case eDockContainerType.eBottom:
                {
                    float a = r1.bottom;
                    r1.h = r1val;
                    r2.h = r2val;
                    r1.y = a - r1val;
                    r2.y = a - r2val;
                    r1.left = r2.left = 0;
                    r1.w = r2.w = ParentGrid.AbsoluteContentRect.w;
                }
                break;
            }

            Colour c1 = new Colour(HilightColour);
            c1.alphaf = HilightAlpha1 * alpha;
            Colour c2 = new Colour(HilightColour);
            c2.alphaf = HilightAlpha2 * alpha;
            TextRenderer.DrawRect(r2, c2);
            TextRenderer.DrawRect(r1, c1);
        }

        /// <summary>
        /// Maps the pointer to an insertion slot of the active panel and shows a marker there. If a
        /// marker already exists for the same truncated position and neighbour layout it is kept
        /// alive instead of restarted, which stops sub-pixel pointer movement from stacking
        /// duplicate markers.
        /// </summary>
        private void SetActiveDockItemHighlight(DockTabPanel _dockTabPanel, float _mousex, float _mousey)
        {
            int index = _dockTabPanel.FindInsertIndex((int)_mousex, (int)_mousey);
            GUIBase before;
            eGUIEdge dir;
            rect insertHighlight = _dockTabPanel.GetInsertHighlight(index, out before, out dir);
            // A null neighbour means no adjacent item content is offset by this marker.
            GUILayout layout = before != null ? before.Layout : null;

            int rx = (int)insertHighlight.x;
            int ry = (int)insertHighlight.y;
            foreach (DockItemHilightAnim anim in m_activeDockAnims)
            {
                if ((int)anim.Rect.x == rx && (int)anim.Rect.y == ry && anim.ItemLayout == layout)
                {
                    anim.Active = true;
                    return;
                }
            }
            m_activeDockAnims.Add(new DockItemHilightAnim(insertHighlight, layout, dir));
        }

        /// <summary>
        /// Runs once per pre-process tick from ProcessEvent and advances both the edge highlight
        /// and all insertion markers.
        /// </summary>
        private void UpdateDockItemHighlights(TimeSpan _deltaTime)
        {
            // Keeps frames coming while any animation is still running, including pure fade-outs.
            if (m_activeDockAnims.Count > 0 || m_animTimer > 0f)
            {
                RequireRender = true;
            }

            float animdelta = (float)_deltaTime.TotalSeconds * m_hiAnimRate;

            // The request flag is consumed here, so the edge highlight grows only on ticks after
            // UpdateDropHighlight has set it again.
            if (m_bHighlightActive)
            {
                // Starting from zero resets the alpha, so a new highlight does not inherit the
                // faded alpha of an earlier one.
                if (m_animTimer == 0f)
                {
                    m_animAlpha = 1f;
                }

                m_animTimer = System.Math.Min(m_animTimer + animdelta, 1f);
                m_animAlpha = System.Math.Min(m_animAlpha + animdelta * 2f, 1f);
                m_bHighlightActive = false;
            }
            else if (m_animTimer > 0f)
            {
                // Fades at double rate, clamped at zero; once the timer is zero RenderAnimations
                // stops drawing the edge highlight.
                m_animTimer = System.Math.Max(m_animTimer - animdelta * 2f, 0f);
                m_animAlpha = System.Math.Max(m_animAlpha - animdelta * 2f, 0f);
            }

            // Finished markers are collected and removed afterwards, because removing from the
            // list while enumerating it would throw.
            List<DockItemHilightAnim> removeList = new List<DockItemHilightAnim>();
            foreach (var item in m_activeDockAnims)
            {
                if (!item.Update(_deltaTime))
                {
                    removeList.Add(item);
                }
                // Every marker is marked inactive after its update; only markers refreshed by
                // SetActiveDockItemHighlight before the next update keep growing.
                item.Active = false;
            }

            foreach (var remove in removeList)
            {
                m_activeDockAnims.Remove(remove);
            }
        }

        private void RenderDockItemHighlights(TimeSpan _deltatime)
        {
            foreach (var item in m_activeDockAnims)
            {
                item.Render();
            }
        }

        #endregion Styles

        /// <summary>
        /// Thin public forwarder to the TabControl reordering.
        /// </summary>
        public void MoveTab(int _index, int _newIndex)
        {
            MoveTabIndex(_index, _newIndex);
        }

        /// <summary>
        /// Identifies a floating container; grid-docked containers keep the Guid.Empty set by
        /// CommonInit.
        /// </summary>
        public Guid ID
        {
            get;
            private set;
        }

        /// <summary>
        /// True for the tick in which a window dragged by its title bar hovers this dock;
        /// ProcessEvent clears it at the start of each tick and sets it again only while the hover
        /// continues.
        /// </summary>
        bool LockedGadgetOver { get; set; } = false;
        /// <summary>
        /// Set during a tick by the drag handlers or ProcessEvent and copied into
        /// m_bAddNewTabOnDrop on the next ProcessEvent, so it lags by one tick and must be re-set
        /// continuously.
        /// </summary>
        bool AddTabActive { get; set; } = false;

        private eDockContainerType m_type;
        private eDockOrientation m_orientation;
        private eDockState m_dockState;
        /// <summary>
        /// Invisible strip along the dock's edge that serves as the drop and hover zone while the
        /// dock is collapsed or hidden; only the grid constructor creates it, so it is null for
        /// floating containers.
        /// </summary>
        private GUIBase m_dockTarget;
        private DockManager m_dockManager;
        private GridSplitter m_parentSplitter;
        private Button m_expandButton;
        private SystemWeakEventRegistration<PreProcessEvent> m_registration_OnPreProcess;

        /// <summary>
        /// Maps the dock side to its slot in the parent grid: column 0 for left, column 2 for
        /// right, row 1 for bottom. For any other type the getter returns null and the setter
        /// changes nothing.
        /// </summary>
        GridLayout ParentGridLayout
        {
            get
            {
                switch (m_type)
                {
                    case eDockContainerType.eLeft:
                        return ParentGrid.GridColumnLayout[0];
                    case eDockContainerType.eRight:
                        return ParentGrid.GridColumnLayout[2];
                    case eDockContainerType.eBottom:
                        return ParentGrid.GridRowLayout[1];
                }
                return null;
            }
            set
            {
                switch (m_type)
                {
                    case eDockContainerType.eLeft:
                        ParentGrid.GridColumnLayout[0] = value;
                        break;
                    case eDockContainerType.eRight:
                        ParentGrid.GridColumnLayout[2] = value;
                        break;
                    case eDockContainerType.eBottom:
                        ParentGrid.GridRowLayout[1] = value;
                        break;
                }
            }
        }

        public Grid ParentGrid { get; private set; }

        public FloatingDock ParentWindow { get; private set; }

        public eDockState DockState
        {
            get
            {
                return m_dockState;
            }
        }

        public eDockContainerType DockType
        {
            get
            {
                return m_type;
            }
        }

        public eDockOrientation DockOrientation
        {
            get
            {
                return m_orientation;
            }
        }

        /// <summary>
        /// While expanded the live grid slot size is the restore size; in other states the value
        /// saved by Collapse, SetRestoreSize or RestoreState is returned.
        /// </summary>
        public GridLayout RestoreSize
        {
            get
            {
                if (DockState == eDockState.Expanded)
                {
                    return ParentGridLayout;
                }
                return m_restoreSize;
            }
            private set
            {
                m_restoreSize = value;
            }
        }

        /// <summary>
        /// Falls back to 0 when no tab is active, so callers never see a negative index.
        /// </summary>
        public int ActiveTabIndex
        {
            get
            {
                int index = TabIndex(ActiveTab);
                if (index < 0)
                {
                    index = 0;
                }
                return index;
            }
        }

        /// <summary>
        /// Icon names are picked by indexing the three-entry icon tables with the dock type value,
        /// so this is only meaningful for the grid-docked types.
        /// </summary>
        string ExpandButtonIcon
        {
            get
            {
                return RalvoVel.Combine("Dock", kButtonExpandIcons[(int)m_type]);
            }
        }

        string CollapseButtonIcon
        {
            get
            {
                return RalvoVel.Combine("Dock", kButtonCollapseIcons[(int)m_type]);
            }
        }

        /// <summary>
        /// Returns a new list on each call, so a caller can move or close tabs while iterating it
        /// without disturbing the loop; tabs whose first child is not a DockTabPanel are skipped.
        /// </summary>
        internal List<DockTabPanel> DockPanels
        {
            get
            {
                List<DockTabPanel> panels = new List<DockTabPanel>(10);
                foreach (var kvp in m_tabs)
                {
                    var tabPanel = GetTabPanel(kvp);
                    if (tabPanel != null)
                    {
                        panels.Add(tabPanel);
                    }
                }
                return panels;
            }
        }

        /// <summary>
        /// A dock tab's panel is the first child of its tab page; returns null for a page with no
        /// children or a different first child.
        /// </summary>
        DockTabPanel GetTabPanel(TabItem _tab)
        {

            List<GUIBase> children = _tab.TabPanel.ChildGadgets;
            if (children == null || children.Count == 0)
            {
                return null;
            }
            return children[0] as DockTabPanel;
        }

        /// <summary>
        /// Prefers the active tab and otherwise uses the first tab, so a dock with tabs always
        /// yields a panel to drop into; null only when there are no tabs or the chosen page has no
        /// DockTabPanel.
        /// </summary>
        DockTabPanel ActiveTabPanel
        {
            get
            {
                DockTabPanel active = null;

                var activeTab = ActiveTab;
                if (activeTab == null && m_tabs.Count > 0)
                {
                    activeTab = m_tabs[0];
                }

                if (activeTab != null)
                {
                    active = GetTabPanel(activeTab);
                }
                return active;
            }
        }

        /// <summary>
        /// Builds the container that lives inside a floating window. CommonInit must run first
        /// because it resets ID to Guid.Empty before the given ID is stored.
        /// </summary>
        public DockContainer(eDockOrientation _orientation, FloatingDock _parentWindow, Guid _dockId) : base("tab_control", "tab_control", true)
        {
            CommonInit();
            ID = _dockId;
            ParentWindow = _parentWindow;

            m_orientation = _orientation;
            m_type = eDockContainerType.eFloating;
            m_dockState = eDockState.Expanded;
            // Highlights for a floating container are driven from its window's post-render event
            // rather than from a parent grid.
            _parentWindow.OnPostRender.DoEveryTime(PostRenderEvent);
        }

        /// <summary>
        /// Setup shared by both constructors: styling plus the subscriptions that feed drag, drop,
        /// locking, pre-process, resize and tab lifecycle events into this container.
        /// </summary>
        void CommonInit()
        {
            ID = Guid.Empty;
            StyleName = "dock_tab_control";
            StyleManager.Set(this, "dock_settings");

            TabItemStyle = "code_tab_item";
            TabContainer.StyleName = "code_tab_container";
            FocusStroke.StyleName = "code_tab_stroke_frame";

            OnDragEnter.DoEveryTime(Dock_OnDragEnter);
            OnDragLeave.DoEveryTime(Dock_OnDragLeave);
            OnDragOver.DoEveryTime(Dock_OnDragOver);
            OnGadgetDropped.DoEveryTime(Dock_OnGadgetDropped);
            OnWillAcceptDragGadget.DoEveryTime(Dock_WillAcceptDragGadget);
            OnPreviewDropTarget.DoEveryTime(Dock_OnPreviewDropTarget);

            WindowManager.OnGadgetLocked.DoEveryTime(OnGadgetLockedEvent);
            // The pre-process registration is kept so Destroy can remove it.
            m_registration_OnPreProcess = WindowManager.OnPreProcess.DoEveryTime(ProcessEvent);
            DesktopManager.OnWindowResized.DoEveryTime(OnWindowResize);
            OnTabRemove.DoEveryTime(TabRemovedEvent);
            // Tabs created through the tab control's own add button get the same dock panel and
            // default naming as tabs created in code.
            OnUserTabAdded.DoEveryTime((control, tabItem) =>
            {
                InitDockTab(tabItem, null);
            });
        }

        /// <summary>
        /// Builds a container in one slot of the parent grid, wiring its splitter and expand button
        /// and creating the invisible drop target strip along that edge.
        /// </summary>
        public DockContainer(DockManager _dockMan, Grid _parentGrid, eDockContainerType _type, GridSplitter _splitter, Button _expandButton) : base("tab_control", "tab_control", true)
        {
            CommonInit();

            ParentGrid = _parentGrid;
            m_parentSplitter = _splitter;
            m_dockManager = _dockMan;
            m_type = _type;
            // The bottom dock lays items out side by side, the side docks stack them.
            m_orientation = _type == eDockContainerType.eBottom ? eDockOrientation.Horizontal : eDockOrientation.Vertical;
            _dockMan?.AddDock(this);
            ParentGrid.OnPostRender.DoEveryTime(PostRenderEvent);
            ParentGrid.OnLayoutUpdate.DoEveryTime(OnLayoutUpdateEvent);

            m_expandButton = _expandButton;
            m_expandButton.OnButtonClick.DoEveryTime(OnExpandButtonClick);
            _splitter.OnMouseDown.DoEveryTime(Splitter_OnMouseDown);
            _splitter.OnMouseUp.DoEveryTime(Splitter_OnMouseUp);

            // The strip is an 80 DPI-pixel band hugging the dock's outer edge; it never renders
            // and ignores mouse input, acting only as a drop target hit area.
            GUIBase g = new GUIBase();
            switch (m_type)
            {
                case eDockContainerType.eLeft:
                    g.Left = GUIMeasurement.NativePixels(0f);
                    g.Width = GUIMeasurement.DpiPixels(kDockActivationSizeDpiPx);
                    g.Top = GUIMeasurement.NativePixels(0f);
                    g.Bottom = GUIMeasurement.NativePixels(0f);
                    break;
                case eDockContainerType.eRight:
                    g.Right = GUIMeasurement.NativePixels(0f);
                    g.Width = GUIMeasurement.DpiPixels(kDockActivationSizeDpiPx);
                    g.Top = GUIMeasurement.NativePixels(0f);
                    g.Bottom = GUIMeasurement.NativePixels(0f);
                    break;
                case eDockContainerType.eBottom:
                    // Updated in the OnLayoutUpdateEvent... left and right depends on status of dock zones left and right
                    g.Left = GUIMeasurement.DpiPixels(kDockActivationSizeDpiPx);
                    g.Right = GUIMeasurement.DpiPixels(kDockActivationSizeDpiPx);
                    g.Bottom = GUIMeasurement.NativePixels(0f);
                    g.Height = GUIMeasurement.DpiPixels(kDockActivationSizeDpiPx);
                    break;
            }
            m_dockTarget = g;
            g.AllowRender = false;
            g.HandleMouseEvents = false;
            g.OnPreviewDropTarget.DoEveryTime(Dock_OnPreviewDropTarget);
            ParentGrid.AddGadget(g);

            // The state is set to Expanded so that Hide passes through Collapse and runs its full
            // setup even on a fresh container.
            m_dockState = eDockState.Expanded;
            Hide();

            // Deferred until after the first layout because Hide above stored the initial, not yet
            // laid out, slot size as the restore size; this replaces it with 305 DPI pixels for
            // the side docks or 200 for the bottom.
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                // Initialize restore sizes to the default

                GridLayout colSize = DockType == eDockContainerType.eBottom ? DefaultExpandSizeBottom : DefaultExpandSize;
                RestoreSize = colSize;
            });
        }

        /// <summary>
        /// Uses the dock manager's desktop when there is one, otherwise looks the desktop up from
        /// this gadget (the floating case).
        /// </summary>
        public int ContainingDesktop()
        {
            return m_dockManager?.DesktopId ?? SolbeTec.IDE.WindowManager.FindContainingDesktop(this);
        }

        #region Dock Externals

        /// <summary>
        /// Creates a fully initialised dock tab and returns its tab index.
        /// </summary>
        public int CreateTab(string _locTitle, string _tab_layoutid = null)
        {
            return AddDockTab(_locTitle, _tab_layoutid).TabIndex;
        }

        public int CreateTab(string _title, string _locTitle, string[] _localisationargs, LayoutID _tab_layoutid)
        {
            return AddDockTab(_title, _locTitle, _localisationargs, _tab_layoutid).TabIndex;
        }

        public int GetActiveTab()
        {
            return ActiveTabIndex;
        }

        /// <summary>
        /// Returns the layout name of the active tab, or an empty string when there is no tab or it
        /// has no layout ID.
        /// </summary>
        public string GetActiveTabID()
        {
            TabItem tabItem = GetTab(ActiveTabIndex);
            if (tabItem != null && tabItem.LayoutID != null)
            {
                return tabItem.LayoutID.Name;
            }
            return string.Empty;
        }

        public void ActivateTab(int _tabIndex)
        {
            ActivateTab(GetTab(_tabIndex));
        }

        public int GetTabCount()
        {
            return TabCount;
        }

        /// <summary>
        /// Maps the dock side to the name of the matching arrow key; the floating type maps to
        /// null.
        /// </summary>
        private string DirectionToKey(eDockContainerType _direction)
        {
            switch (_direction)
            {
                case eDockContainerType.eLeft:
                    return Key.Left.ToString();
                case eDockContainerType.eRight:
                    return Key.Right.ToString();
                case eDockContainerType.eBottom:
                    return Key.Down.ToString();
                default:
                    return null;
            }
        }
        #endregion Dock Externals

        internal void Reset()
        {
            TabItem[] items = new TabItem[0];
            CloseAllTabs(items);
        }

        /// <summary>
        /// When the control is down to at most one tab, a grid dock hides itself, while a floating
        /// dock closes its whole window.
        /// </summary>
        private void TabRemovedEvent(TabControl control, TabItem tabItem)
        {
            if (control.TabCount <= 1)
            {
                if (DockType != eDockContainerType.eFloating)
                {
                    Hide();
                }
                else
                {
                    ParentWindow.Close(eWindowCloseReason.Cancel);
                }
            }
        }

        /// <summary>
        /// Returns -1 when no tab carries this layout ID.
        /// </summary>
        public int FindDockTab(LayoutID _tab_layoutid)
        {
            return m_tabs.FindIndex(x => { return x.LayoutID == _tab_layoutid; });
        }

        /// <summary>
        /// Compares by name and skips tabs without a layout ID, returning -1 when none matches.
        /// </summary>
        public int FindDockTab(string _tab_layoutid)
        {
            return m_tabs.FindIndex(x => { return (x.LayoutID != null && x.LayoutID.Name == _tab_layoutid); });
        }

        /// <summary>
        /// The index must be within the tab list, which is indexed directly.
        /// </summary>
        public void RenameDockTab(int _index, string _locTitle)
        {
            m_tabs[_index].LocalisedLabel = _locTitle;
        }

        /// <summary>
        /// An empty or null layout name leaves the ID unset, so InitDockTab assigns a generated
        /// "dock_tab_N" ID.
        /// </summary>
        internal DockTabPanel AddDockTab(string _locTitle = null, string _tab_layoutid = null)
        {
            TabItem tab = AddTab();
            if (!String.IsNullOrEmpty(_tab_layoutid))
            {
                tab.LayoutID = new LayoutID(_tab_layoutid);
            }
            return InitDockTab(tab, "", _locTitle, null);
        }

        /// <summary>
        /// A null layout ID is likewise replaced by a generated one in InitDockTab.
        /// </summary>
        internal DockTabPanel AddDockTab(string _title, string _locTitle, string[] _localisationargs, LayoutID _tab_layoutid)
        {
            TabItem tab = AddTab();
            tab.LayoutID = _tab_layoutid;
            return InitDockTab(tab, _title, _locTitle, _localisationargs);
        }

        /// <summary>
        /// Names the tab and attaches a new DockTabPanel to it. Label precedence: a localised title
        /// (with its arguments), then a plain title, then the dock manager's default name, and
        /// finally a localised "Dock_TabTitle" numbered from a counter shared by all containers.
        /// </summary>
        DockTabPanel InitDockTab(TabItem _tab, string _title = null, string _localisedTitle = null, string[] _localisationargs = null)
        {
            if (!string.IsNullOrEmpty(_localisedTitle))
            {
                _tab.LocalisedLabel = _localisedTitle;
                _tab.LocalisationArguments = _localisationargs;
            }
            else if (!string.IsNullOrEmpty(_title))
            {
                _tab.LocalisedLabel = null;
                _tab.Label = _title;
            }
            else if (m_dockManager != null)
            {
                m_dockManager.SetDefaultTabName(_tab);
            }
            else
            {
                _tab.LocalisedLabel = "Dock_TabTitle";
                _tab.LocalisationArguments = new[] { (ms_tempTabIndex++).ToString() };
            }
            // Dock tabs can be dragged out and can receive drag events, which is what lets them be
            // torn off or moved between docks.
            _tab.AllowDrag = _tab.DragReceiveEvents = true;

            DockTabPanel tabPanel = new DockTabPanel(this, _tab);
            _tab.AddChildGadget(tabPanel);
            // The Tag is how drag and drop code recognises a tab as a dock tab and finds its
            // panel.
            _tab.Tag = tabPanel;
            _tab.AllowEditTitle = true;
            AssignLayoutID(_tab);
            _tab.TabPanel.StyleName = "dock_tab_control_client_panel";

            return tabPanel;
        }

        /// <summary>
        /// Generates the first free "dock_tab_N" name, counting up from the current tab count. With
        /// three tabs where "dock_tab_3" is taken, the new tab becomes "dock_tab_4". The new tab
        /// itself has no ID yet, so its own entry is skipped by the name search.
        /// </summary>
        private void AssignLayoutID(TabItem _tab)
        {
            if (_tab.LayoutID == null)
            {
                int tabNumber = TabCount;
                while (FindDockTab("dock_tab_" + tabNumber) >= 0)
                {
                    ++tabNumber;
                }
                _tab.LayoutID = new LayoutID("dock_tab_" + tabNumber);
            }
        }

        /// <summary>
        /// Rebuilds one tab from saved layout data. Only a single tab is added when the index is
        /// past the end, so indexes have to be restored in order from 0.
        /// </summary>
        internal void AddTabFromLayout(int tabIndex, UserPrefs.DockTabInfo tabInfo)
        {
            if (tabIndex >= TabCount)
            {
                AddDockTab();
            }
            TabItem tab = m_tabs[tabIndex];
            tab.LocalisedLabel = tabInfo.localise_title;
            tab.LocalisationArguments = tabInfo.localise_arguments;
            // A plain title is used only when no localised title was saved; otherwise the
            // localised label set above wins.
            if (!string.IsNullOrEmpty(tabInfo.title) && string.IsNullOrEmpty(tabInfo.localise_title))
            {
                tab.Label = tabInfo.title;
            }
            if (tabInfo.tab_layoutid != null)
            {
                tab.LayoutID = tabInfo.tab_layoutid;
            }
            tab.TabControlGadget.ActivateTab(tab);
        }

        /// <summary>
        /// Marks the container as being destroyed first so that OnDockItemDestroyed ignores the
        /// items torn down with it, then unsubscribes from the global events and restores any
        /// window it was tinting.
        /// </summary>
        public override void Destroy()
        {
            m_bDestroying = true;
            WindowManager.OnGadgetLocked.Remove(OnGadgetLockedEvent);
            m_registration_OnPreProcess?.Remove();

            if (m_fadedWindow != null)
            {
                m_fadedWindow.RenderTargetColour = Colour.White;
            }

            base.Destroy();
        }

        /// <summary>
        /// Fits the drop target strip to the current grid layout so it lines up with the visible
        /// area of the collapsed or hidden dock.
        /// </summary>
        void UpdateTargetArea()
        {
            GUIBase g;
            switch (m_type)
            {
                case eDockContainerType.eLeft:
                    // The side strips stop at the bottom of the top-row cell, leaving the bottom
                    // dock's area below them free.
                    g = ParentGrid[0, 0];
                    float width = g.RelativeContentRect.h;
                    float bottom = ParentGrid.AbsoluteContentRect.bottom - g.AbsoluteContentRect.bottom;
                    m_dockTarget.Bottom = (GUIMeasurement.NativePixels(bottom));
                    break;

                case eDockContainerType.eRight:
                    g = ParentGrid[2, 0];
                    float top = ParentGrid.AbsoluteContentRect.bottom - g.AbsoluteContentRect.bottom;
                    m_dockTarget.Bottom = (GUIMeasurement.NativePixels(top));
                    break;

                // The bottom strip is inset from the centre cell's sides by 2 pixels; when a side
                // dock is not expanded the inset is the side strip width plus 2 instead, so the
                // bottom strip does not overlap the side strips.
                case eDockContainerType.eBottom:
                    rect rr = ParentGrid[1, 1].RelativeContentRect;
                    float left = rr.left + 2;
                    float right = ParentGrid.RelativeContentRect.right - rr.right + 2;

                    DockContainer leftDock = m_dockManager.GetDock(eDockContainerType.eLeft);
                    DockContainer rightDock = m_dockManager.GetDock(eDockContainerType.eRight);

                    if (leftDock != null && leftDock.DockState != eDockState.Expanded)
                    {
                        m_dockTarget.Left = (GUIMeasurement.NativePixels(kDockActivationSizeDpiPx + 2));
                    }
                    else
                    {
                        m_dockTarget.Left = (GUIMeasurement.NativePixels(left));
                    }

                    if (rightDock != null && rightDock.DockState != eDockState.Expanded)
                    {
                        m_dockTarget.Right = (GUIMeasurement.NativePixels((kDockActivationSizeDpiPx + 2)));
                    }
                    else
                    {
                        m_dockTarget.Right = (GUIMeasurement.NativePixels(right));
                    }
                    break;
            }
        }

        /// <summary>
        /// Reacts only to resizes of the desktop holding this dock and only while its splitter is
        /// enabled, nudging the splitter once the grid has laid out at the new size.
        /// </summary>
        public void OnWindowResize(int _window, int _width, int _height)
        {
            if (_window == ContainingDesktop() && m_parentSplitter != null && !m_parentSplitter.RequestDisabled)
            {
                ParentGrid.OnPostLayoutUpdate.DoOnce((_nowUpdated, _updatedContentRect, _updatedClipRect) =>
                {
                    m_parentSplitter.Nudge();
                });
            }
        }

        /// <summary>
        /// Passes the old and new content rectangles to every panel so each can adapt its cells.
        /// </summary>
        void HandleResize(rect _oldSizeRect, rect _newSizeRect)
        {
            foreach (DockTabPanel dockTabPanel in DockPanels)
            {
                dockTabPanel.HandleResize(_oldSizeRect, _newSizeRect);
            }
        }

        /// <summary>
        /// Content rectangle from the previous layout update; null until the first one, which
        /// therefore only records a size.
        /// </summary>
        rect m_contentSize;
        /// <summary>
        /// On a real layout change, refits the drop target strip unless expanded and, unless
        /// hidden, reports the size change to the panels before storing the new size.
        /// </summary>
        void OnLayoutUpdateEvent(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (_updated)
            {
                if (m_dockState != eDockState.Expanded)
                {
                    UpdateTargetArea();
                }

                if (m_dockState != eDockState.Hidden)
                {
                    if (m_contentSize != null)
                    {
                        HandleResize(m_contentSize, _contentArea);
                    }

                    m_contentSize = _contentArea.Clone();
                }
            }
        }

        /// <summary>
        /// Toggles between expanded and collapsed; a hidden dock ignores the button.
        /// </summary>
        private void OnExpandButtonClick()
        {
            if (m_dockState == eDockState.Expanded)
            {
                Collapse();
            }
            else if (m_dockState == eDockState.Collapsed)
            {
                Expand();
            }
        }

        /// <summary>
        /// Ignored while the parent grid has zero width, that is before it has been laid out.
        /// </summary>
        public void SetRestoreSize(GUIMeasurement _size)
        {
            if (ParentGrid != null && ParentGrid.RelativeContentRect.w != 0f)
            {
                RestoreSize = new GridLayout(_size);
            }
        }

        public static readonly GridLayout DefaultExpandSize = new GridLayout(305f, eGridLayoutMode.DpiPixel);
        public static readonly GridLayout DefaultExpandSizeBottom = new GridLayout(200f, eGridLayoutMode.DpiPixel);
        /// <summary>
        /// Splitter drags ending at or below this size collapse the dock; also the initial restore
        /// size before the defaults are applied.
        /// </summary>
        const float kMinExpandSizeDpiPx = 50.0f;
        const float kCollapsePixelSize = 50f;
        /// <summary>
        /// Width or height of the drop target strip in DPI pixels.
        /// </summary>
        internal const int kDockActivationSizeDpiPx = 80;

        GridLayout m_restoreSize = new GridLayout(kMinExpandSizeDpiPx, eGridLayoutMode.DpiPixel);

        /// <summary>
        /// Both icon tables hold one entry per grid-docked type and are indexed by the dock type
        /// value.
        /// </summary>
        private static readonly string[] kButtonExpandIcons = new string[] { "dock_right.png", "dock_left.png", "dock_up.png" };
        private static readonly string[] kButtonCollapseIcons = new string[] { "dock_left.png", "dock_right.png", "dock_down.png" };
        /// <summary>
        /// Shared across all containers, so default tab numbers keep increasing across docks.
        /// </summary>
        private static int ms_tempTabIndex = 1;

        /// <summary>
        /// Opens the dock at its restore size, or makes an already open dock at least
        /// _minDPIPixelSize wide. The minimum is converted to screen pixels, so 100 DPI pixels at a
        /// 1.5 conversion need 150; an expanded dock only 120 wide is set to 100 DPI pixels.
        /// </summary>
        public void Expand(float _minDPIPixelSize = 0f)
        {
            // Already open and no minimum requested: nothing to do, not even the splitter nudge.
            if (m_dockState == eDockState.Expanded && _minDPIPixelSize <= 0f)
            {
                return;
            }

            float minSize = _minDPIPixelSize * DPIPixelToScreenConversion;

            if (m_dockState == eDockState.Expanded)
            {
                if (RelativeContentRect.w < minSize)
                {
                    ParentGridLayout = GridLayout.DpiPixels(_minDPIPixelSize);
                    ParentGrid.DirtyLayout();
                }
                return;
            }
            else
            {
                // A hidden dock is first brought to the collapsed layout and re-enabled before
                // opening.
                Unhide();

                // Raises a too small restore size to the requested minimum so the dock opens at
                // least that large.
                if (minSize > 0f && m_restoreSize.ToPixels(this) < minSize)
                {
                    m_restoreSize = GridLayout.DpiPixels(_minDPIPixelSize);
                }

                ParentGridLayout = m_restoreSize;
                m_parentSplitter.RequestDisabled = false;
                ParentGrid.DirtyLayout();
                m_dockState = eDockState.Expanded;
                foreach (DockTabPanel dockTabPanel in DockPanels)
                {
                    dockTabPanel.RequestDisabled = false;
                }
                // While expanded the dock itself is the drop target, so the edge strip is switched
                // off.
                m_dockTarget.RequestDisabled = true;

                m_expandButton.Icon = CollapseButtonIcon;
            }

            // Deferred to after the next layout; the splitter is checked because the dock could be
            // torn down before then.
            WindowManager.OnPostLayout.DoOnce(() =>
                {
                    // nudge the splitter
                    if (m_parentSplitter != null && !m_parentSplitter.Destroyed)
                    {
                        m_parentSplitter.Nudge();
                    }
                });
        }

        /// <summary>
        /// Shrinks the dock to its splitter's minimum size, or to 0 without one, and disables the
        /// splitter and panels while enabling the edge drop strip. The size is stored for a later
        /// Expand only when the dock was expanded and _bStoreSize is set.
        /// </summary>
        public void Collapse(bool _bStoreSize = true)
        {
            if (m_dockState == eDockState.Collapsed)
            {
                return;
            }

            bool bWasExpanded = m_dockState == eDockState.Expanded;
            // Coming from Hidden, this re-enables the expand button before the collapsed layout is
            // applied.
            Unhide();

            m_dockState = eDockState.Collapsed;
            if (_bStoreSize && bWasExpanded)
            {
                RestoreSize = ParentGridLayout;
            }
            ParentGridLayout = m_parentSplitter.MinSplitterSize != null ? new GridLayout(m_parentSplitter.MinSplitterSize) : GridLayout.NativePixels(0f);
            m_parentSplitter.RequestDisabled = true;
            ParentGrid.DirtyLayout();

            foreach (DockTabPanel dockTabPanel in DockPanels)
            {
                dockTabPanel.RequestDisabled = true;
            }
            m_dockTarget.RequestDisabled = false;
            m_expandButton.Icon = ExpandButtonIcon;
        }

        /// <summary>
        /// Only acts on a hidden dock: re-enables the expand button, restores the splitter's
        /// minimum slot size and turns rendering back on. Callers set the new state themselves.
        /// </summary>
        void Unhide()
        {
            if (m_dockState == eDockState.Hidden)
            {
                m_expandButton.RequestDisabled = false;
                GUIMeasurement minSplitterSize = m_parentSplitter.MinSplitterSize;
                ParentGridLayout = minSplitterSize != null ? new GridLayout(minSplitterSize) : GridLayout.NativePixels(0f);
                AllowRender = true;
            }
        }

        /// <summary>
        /// Removes a grid dock entirely, collapsing it first if expanded so its size is remembered.
        /// Floating docks never hide; their window closes instead.
        /// </summary>
        public void Hide()
        {
            if (DockType == eDockContainerType.eFloating)
            {
                return;
            }

            if (m_dockState != eDockState.Hidden)
            {
                if (m_dockState == eDockState.Expanded)
                {
                    Collapse();
                }
                m_expandButton.RequestDisabled = true;
                m_parentSplitter.RequestDisabled = true;
                // Keeps the slot's layout mode but sets its size to zero.
                ParentGridLayout = ParentGridLayout.WithValue(0f);
                m_dockState = eDockState.Hidden;
                AllowRender = false;
                // Keeps post-render processing running while rendering is off, which is where a
                // hidden dock's drop highlight is driven.
                ForcePostRenderEvent = true;
            }
        }

        /// <summary>
        /// Records the slot size as the restore size when a splitter drag starts, so a drag that
        /// ends in a collapse can still reopen at the size it had before the drag.
        /// </summary>
        void Splitter_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Right) != eMouseButtons.Left)
            {
                RestoreSize = ParentGridLayout;
            }
        }

        /// <summary>
        /// After a splitter drag, an expanded dock left at 50 pixels or less along its main axis
        /// (height for the bottom dock, width otherwise) collapses without overwriting the size
        /// saved when the drag began.
        /// </summary>
        protected void Splitter_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Right) == eMouseButtons.Left)
            {
                rect abs = AbsoluteContentRect;
                float sizePx = m_type == eDockContainerType.eBottom ? abs.h : abs.w;
                if (m_dockState == eDockState.Expanded && sizePx <= kMinExpandSizeDpiPx)
                {
                    Collapse(false);
                }
            }
        }

        /// <summary>
        /// The gadget the window manager currently has locked, such as a title bar being dragged;
        /// needed because the unlock notification passes null.
        /// </summary>
        GUIBase m_lockedGadget = null;

        /// <summary>
        /// A lock released (null) while a dragged window was hovering this dock is treated as a
        /// drop of the previously locked gadget at the current mouse position.
        /// </summary>
        void OnGadgetLockedEvent(GUIBase _lockGadget)
        {
            if (_lockGadget == null && LockedGadgetOver)
            {
                List<GUIBase> l = new List<GUIBase>() { m_lockedGadget };
                Dock_OnGadgetDropped(l, WindowManager.MouseX, WindowManager.MouseY);
            }
            m_lockedGadget = _lockGadget;
            LockedGadgetOver = false;
        }

        /// <summary>
        /// True when the pointer is above the active panel's content and at or right of the add-tab
        /// button's left edge, i.e. in the tab strip area meant for "drop as new tab".
        /// </summary>
        bool MouseOverAddTabArea(float _mousex, float _mousey)
        {
            DockTabPanel active = ActiveTabPanel;
            if (active != null)
            {
                rect contentrect = active.AbsoluteMouseInputRect;
                rect buttonrect = m_addTab.AbsoluteMouseInputRect;
                if (_mousey < contentrect.y && _mousex >= buttonrect.x)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tab hovered on the previous call and how long, in milliseconds, it has been hovered
        /// continuously.
        /// </summary>
        TabItem m_lastOverTab;
        double m_tabOverTime;
        const int kTabOverActivateTimeMS = 250;
        /// <summary>
        /// Activates an inactive tab after the pointer has rested on it for over 250 ms. At 16 ms
        /// per tick this takes 16 consecutive ticks (256 ms); any tick over a different tab or no
        /// tab restarts the count.
        /// </summary>
        void MouseOverActivateTab(float _mousex, float _mousey)
        {
            TabItem over = null;
            foreach (var kvp in m_tabs)
            {
                // The active tab is skipped, so after activation the next call finds no tab and
                // the timer resets.
                if (!ReferenceEquals(kvp, ActiveTab) && WindowManager.MouseIsOverGadget(kvp, _mousex, _mousey))
                {
                    over = kvp;
                    break;
                }
            }

            // Timer to avoid accidentally activating a tab when bringing the gadget down
            if (over != null && ReferenceEquals(over, m_lastOverTab))
            {
                m_tabOverTime += SolbeTec.IDE.DeltaTime.TotalMilliseconds;
                if (m_tabOverTime > kTabOverActivateTimeMS)
                {
                    ActivateTab(over);
                }
            }
            else
            {
                m_tabOverTime = 0f;
            }

            m_lastOverTab = over;
        }

        /// <summary>
        /// Snapshot of AddTabActive from the previous tick, read by Dock_OnGadgetDropped to decide
        /// whether a drop starts a new tab.
        /// </summary>
        private bool m_bAddNewTabOnDrop;
        /// <summary>
        /// Position of the hovering window when it first reached this dock, used to tell a real
        /// drag from a title bar that was only pressed.
        /// </summary>
        private float m_windowX;
        private float m_windowY;
        private Window m_hoverWindow;
        /// <summary>
        /// Window currently tinted while hovering this dock; restored to white when the hover ends
        /// or the container is destroyed.
        /// </summary>
        private Window m_fadedWindow;

        /// <summary>
        /// Runs on every window manager pre-process tick. It restores an old tint, publishes last
        /// tick's add-tab flag, advances animations and then checks whether a window dragged by its
        /// title bar is over this dock, claiming it as the dock target if so.
        /// </summary>
        private void ProcessEvent(TimeSpan _deltatime)
        {
            if (m_fadedWindow != null && LockedGadgetOver == false)
            {
                m_fadedWindow.RenderTargetColour = Colour.White;
                m_fadedWindow = null;
            }

            // With the layout disabled nothing below runs, including the animation update.
            if (m_layout.Disabled)
            {
                return;
            }

            LockedGadgetOver = false;

            if (m_addTab != null)
            {
                m_addTab.DrawHighlighted = AddTabActive;
            }
            // Hands the flag to the drop handler and clears it; the drag handlers or the hover
            // code below must set it again this tick for it to persist.
            m_bAddNewTabOnDrop = AddTabActive;
            AddTabActive = false;

            UpdateDockItemHighlights(_deltatime);

            // Another dock has already claimed the dragged window, so this one stays out of it.
            if (DockManager.DockTargetGadget != null)
            {
                m_hoverWindow = null;
                return;
            }

            TitleBar lockedTitleBar = m_lockedGadget as TitleBar;
            if (lockedTitleBar == null)
            {
                m_hoverWindow = null;
                return;
            }

            Window dragged = lockedTitleBar.DragGadget as Window;
            if (dragged == null)
            {
                m_hoverWindow = null;
                return;
            }
            // A floating dock's own window cannot dock into itself.
            if (dragged == ParentWindow)
            {
                m_hoverWindow = null;
                return;
            }

            // Dock items arrive through the regular drag and drop events, not this window path.
            if (dragged is DockItem)
            {
                m_hoverWindow = null;
                return;
            }

            if ((dragged.WindowFlags & eWindowFlags.DockingDisabled) != eWindowFlags.None)
            {
                m_hoverWindow = null;
                return;
            }

            rect rect = dragged.AbsoluteContentRect;
            // A newly seen window records its start position; until it moves away from it, no
            // highlight is shown.
            if (m_hoverWindow != dragged)
            {
                m_windowX = rect.x;
                m_windowY = rect.y;
                m_hoverWindow = dragged;
            }
            if (m_windowX == rect.x && m_windowY == rect.y)
            {
                SetHighlighted(false);
                return;
            }

            // Only counts when the pointer is on this dock's desktop and, in desktop client
            // coordinates, over the dock itself or over its edge strip when not expanded.
            int desktop = SolbeTec.IDE.WindowManager.FindContainingDesktop(this);
            bool isOverDesktop = (desktop >= 0 && desktop == WindowManager.MouseOverDesktopID);

            ipoint pt = new ipoint();

            if (isOverDesktop)
            {
                pt = WindowManager.GetDesktop(desktop).PointToClient(DesktopManager.ScreenMouse);
                GUIBase thisOne = this;
                if (m_dockState != eDockState.Expanded)
                {
                    thisOne = m_dockTarget;
                }
                isOverDesktop = WindowManager.MouseIsOverGadget(thisOne, pt.x, pt.y);
            }

            if (isOverDesktop)
            {
                // ignore windows that sit inside another window
                GUIBase parent = dragged.parent;
                // Windows nested in another window are ignored.
                while (parent != null)
                {
                    if (parent is Window)
                    {
                        return;
                    }
                    parent = parent.parent;
                }
                LockedGadgetOver = true;
                // Claims the dragged window for this dock so other docks skip it in the same tick.
                DockManager.DockTargetGadget = this;
                SetHighlighted(true);
                // A dragged floating dock always arrives as new tabs, so the add-tab highlight is
                // forced on.
                if (dragged is FloatingDock)
                {
                    AddTabActive = true;
                }
                else
                {
                    AddTabActive = MouseOverAddTabArea(pt.x, pt.y);
                }

                // fade the window
                m_fadedWindow = dragged;
                // Tints the dragged window while it is over a dock; ProcessEvent restores it once
                // LockedGadgetOver is no longer set.
                m_fadedWindow.RenderTargetColour = m_fadedWindowColour;
                MouseOverActivateTab(pt.x, pt.y);
            }
            else
            {
                SetHighlighted(false);
            }
        }

        /// <summary>
        /// Tint applied to a window being dragged over a dock.
        /// </summary>
        private static Colour m_fadedWindowColour = new Colour(0xa0a0a0a0);

        /// <summary>
        /// Stores the highlight flag; a hidden dock ignores the change.
        /// </summary>
        private void SetHighlighted(bool _bHighlight)
        {
            if (m_dockState == eDockState.Hidden || _bHighlight == m_bHighlighted)
            {
                return;
            }
            m_bHighlighted = _bHighlight;
        }

        /// <summary>
        /// A hidden or collapsed dock only requests the edge highlight; an expanded dock shows an
        /// insertion marker in its active panel, unless there is no panel or the drop would create
        /// a new tab.
        /// </summary>
        public void UpdateDropHighlight(float _mousex, float _mousey)
        {
            if (m_dockState == eDockState.Hidden || m_dockState == eDockState.Collapsed)
            {
                m_bHighlightActive = true;
                return;
            }

            DockTabPanel active = ActiveTabPanel;
            if (active == null || AddTabActive)
            {
                return;
            }
            SetActiveDockItemHighlight(active, _mousex, _mousey);
        }

        private bool m_bDestroying = false;
        private bool m_bHighlighted = false;

        /// <summary>
        /// After rendering, refreshes the drop highlight when a dragged window or a dock tab is
        /// hovering, asks for another frame so the animation keeps running, and then draws the
        /// animations.
        /// </summary>
        void PostRenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            if (LockedGadgetOver || m_bDockTabGadgetOver)
            {
                UpdateDropHighlight(WindowManager.MouseX, WindowManager.MouseY);
                RequireRender = true;
                // The dock tab hover flag is one-shot and must be set again by Dock_OnDragOver for
                // the next frame.
                m_bDockTabGadgetOver = false;
            }
            RenderAnimations(_deltatime);
        }

        /// <summary>
        /// Drag entering or leaving this control only toggles the stored highlight flag.
        /// </summary>
        void Dock_OnDragEnter(List<GUIBase> _dndGadgets, float _mousex, float _mousey)
        {
            SetHighlighted(true);
        }

        void Dock_OnDragLeave(List<GUIBase> _dndGadgets, float _mousex, float _mousey)
        {
            SetHighlighted(false);
        }

        /// <summary>
        /// Set by Dock_OnDragOver when a dock tab hovers the edge strip of a collapsed or hidden
        /// dock, consumed by PostRenderEvent.
        /// </summary>
        bool m_bDockTabGadgetOver = false;

        /// <summary>
        /// Only the first dragged gadget is considered. Tab auto-activation and the strip test use
        /// the window manager's mouse position, while the add-tab area test uses the coordinates
        /// passed in.
        /// </summary>
        void Dock_OnDragOver(List<GUIBase> _dndGadgets, float _mousex, float _mousey)
        {
            GUIBase dnd = _dndGadgets[0];
            int mx = WindowManager.MouseX;
            int my = WindowManager.MouseY;
            MouseOverActivateTab(mx, my);
            // On a dock that is not open, only dock tabs over the edge strip produce feedback;
            // other gadgets get none.
            if (m_dockState != eDockState.Expanded)
            {
                TabItem tabItem = dnd as TabItem;
                if (tabItem != null && tabItem.Tag is DockTabPanel)
                {
                    if (WindowManager.MouseIsOverGadget(m_dockTarget, mx, my))
                    {
                        m_bDockTabGadgetOver = true;
                    }
                    return;
                }
            }
            else
            {
                // docking OR converting floating or tabs to new dock, i.e. add new tab
                TabItem tabItem = dnd as TabItem;
                // An open dock always takes a dragged dock tab as a whole new tab.
                if (tabItem != null && tabItem.Tag is DockTabPanel)
                {
                    AddTabActive = true;
                    return;
                }

                AddTabActive = MouseOverAddTabArea(_mousex, _mousey);
            }
        }

        /// <summary>
        /// Moves a dock tab from its container into this one and opens this dock. When the
        /// orientations differ and the panel holds more than one item, the panel is rebuilt so each
        /// source row becomes a column or vice versa, keeping each cell's size.
        /// </summary>
        void DockTabDropped(DockTabPanel _dockTabPanel, float _mousex, float _mousey)
        {
            DockContainer srcContainer = _dockTabPanel.ParentDock;
            TabItem tabItem = _dockTabPanel.TabItem;
            bool srchoriz = srcContainer.DockOrientation == eDockOrientation.Horizontal;

            // A single item needs no rebuild because its panel has only one cell.
            if (srchoriz != (DockOrientation == eDockOrientation.Horizontal) && _dockTabPanel.DockedGadgets.Count > 1)
            {
                DockTabPanel src = _dockTabPanel;
                // convert the tab panel to this dock orientation
                List<GUIBase> gadgets = src.DockedGadgets;
                DockTabPanel newPanel = new DockTabPanel(src.ParentDock, src.TabItem, src.NumRows, src.NumColumns);
                if (DockOrientation == eDockOrientation.Horizontal)
                {
                    // For a three-item vertical panel dropped on the bottom dock, items 0 to 2 go
                    // to columns 0 to 2 with the sizes of source rows 0 to 2, and splitters are
                    // added at columns 1 and 2.
                    for (int i = 0; i < newPanel.GridColumnLayout.Length; ++i)
                    {
                        newPanel.GridColumnLayout[i] = src.GridRowLayout[i];
                        DockItem item = gadgets[i] as DockItem;
                        newPanel.AddChildGadget(item, 0, i, 1, 1);
                        item.Container = newPanel;
                        if (i > 0)
                        {
                            GridSplitter splitter = newPanel.AddSplitter(eGUIDirection.Vertical, 0, i, 1, 1);
                            splitter.SplitterFlags = eGridSplitterFlags.ResizeBoth;
                            splitter.MinSplitterSize = GUIMeasurement.DpiPixels(DockTabPanel.MinCellSizeDpiPx);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < newPanel.GridRowLayout.Length; ++i)
                    {
                        newPanel.GridRowLayout[i] = src.GridColumnLayout[i];
                        DockItem item = gadgets[i] as DockItem;
                        newPanel.AddChildGadget(item, i, 0, 1, 1);
                        item.Container = newPanel;
                        if (i > 0)
                        {
                            GridSplitter splitter = newPanel.AddSplitter(eGUIDirection.Horizontal, i, 0, 1, 1);
                            splitter.SplitterFlags = eGridSplitterFlags.ResizeBoth;
                            splitter.MinSplitterSize = GUIMeasurement.DpiPixels(DockTabPanel.MinCellSizeDpiPx);
                        }
                    }
                }
                // The rebuilt panel replaces the old one as the tab's page child and Tag, so later
                // lookups find the new layout.
                tabItem.TabPanel.RemoveGadget(src);
                tabItem.AddChildGadget(newPanel);
                tabItem.Tag = newPanel;
                _dockTabPanel = newPanel;
            }

            // The tab is transferred first; the panel is then pointed at this container and
            // re-enabled, as the source may have been collapsed with disabled panels.
            srcContainer.TransferTab(tabItem, this);
            tabItem.AnimateOffset(WindowManager.MouseX, WindowManager.MouseY);
            _dockTabPanel.ParentDock = this;
            _dockTabPanel.RequestDisabled = false;
            Expand();
        }

        /// <summary>
        /// Handles a finished drop of three kinds: a dock tab moves over as a tab; a floating
        /// dock's title bar moves all its tabs; any other window is docked into the active panel,
        /// or a new tab, at the pointer's insertion index.
        /// </summary>
        void Dock_OnGadgetDropped(List<GUIBase> _dndGadgets, float _mousex, float _mousey)
        {
            SetHighlighted(false);
            GUIBase dnd = _dndGadgets[0];

            DockTabPanel dockTabPanel = null;

            TabItem tabItem = dnd as TabItem;
            if (tabItem != null)
            {
                dockTabPanel = tabItem.Tag as DockTabPanel;
                if (dockTabPanel != null)
                {
                    DockTabDropped(dockTabPanel, _mousex, _mousey);
                    return;
                }
            }

            TitleBar titleBar = dnd as TitleBar;
            Window dragGadget = null;
            if (titleBar != null)
            {
                dragGadget = titleBar.DragGadget as Window;
            }

            if (dragGadget is FloatingDock)
            {
                // DockPanels returns a separate list, so tabs leaving the floating dock during the
                // loop do not disturb the iteration.
                foreach (DockTabPanel src in (dragGadget as FloatingDock).DockContainer.DockPanels)
                {
                    DockTabDropped(src, _mousex, _mousey);
                }
                return;
            }

            if (dragGadget != null)
            {
                DockContainer srcDock = null;
                bool bSameOne = false;
                DockItem dockItem = dragGadget as DockItem;
                // Add tab if not existing
                DockTabPanel dockPanel = ActiveTabPanel;
                // A new tab is created when the dock has no panel or the add-tab area was
                // highlighted on the last tick.
                if (dockPanel == null || m_bAddNewTabOnDrop)
                {
                    dockPanel = AddDockTab();
                }

                if (dockItem != null)
                {
                    DockTabPanel srcDockPanel = dockItem.Container;
                    srcDock = srcDockPanel.ParentDock;
                    // Dropping an item back into its own panel only reorders it; detaching it
                    // first would close the tab or hide the dock if it were the last item.
                    bSameOne = (srcDock == this && srcDockPanel == dockPanel);
                    if (!bSameOne)
                    {
                        srcDock.DetachItem(dockItem, false, 0, 0);
                    }
                }

                // The insertion index is found after any detach, so it refers to the panel as it
                // is now.
                int insertindex = dockPanel.FindInsertIndex(WindowManager.MouseX, WindowManager.MouseY);
                if (bSameOne)
                {
                    dockPanel.MoveDockItem(dockItem, insertindex);
                }
                else
                {
                    DockGadget(dragGadget, dockPanel, insertindex, true, true);
                }
            }
        }

        /// <summary>
        /// Brings the parent window and the panel up to date before docking so the insertion uses
        /// current geometry, then docks the gadget, subscribes to the new item's destruction and
        /// updates the dock state.
        /// </summary>
        void DockGadget(GUIBase _gadget, DockTabPanel _dockPanel, int _insertPos, bool _bAutoExpandFromHidden, bool _autofocus)
        {
            if (_dockPanel == null)
            {
                return;
            }

            Action act = () =>
            {
                DockItem doneIt = _dockPanel.DockGadget(_gadget, _insertPos, _bAutoExpandFromHidden, _autofocus);
                doneIt.OnDestroyed.DoEveryTime(OnDockItemDestroyed);
                if (_bAutoExpandFromHidden)
                {
                    // With auto-expand the dock opens fully; otherwise a hidden dock is only
                    // brought up collapsed, and an already collapsed one stays as it is.
                    if (m_dockState != eDockState.Expanded)
                    {
                        Expand();
                    }
                }
                else
                {
                    if (m_dockState == eDockState.Hidden)
                    {
                        Collapse();
                    }
                }
                // Any hover markers are dropped because the layout they pointed at has just
                // changed.
                KillAnimations();
            };
            if (ParentWindow != null && ParentWindow.NeedsUpdate())
            {
                ParentWindow.UpdateLayout(false, false, null, null, null, 1f);
            }

            if (_dockPanel.NeedsUpdate())
            {
                EarlyUpdateGadget(this[ClientPanelGridCell.x, ClientPanelGridCell.y]);
            }
            act();
        }

        /// <summary>
        /// Docks a gadget into a tab by index, creating a first tab if the dock has none. A
        /// negative index means the active tab; if there is none, or the index was not negative,
        /// the index is clamped to the valid range, so 7 with three tabs docks into tab 2.
        /// </summary>
        public void DockGadget(GUIBase _gadget, int _tabIndex, bool _autoExpandFromHidden, int _insertindex = -1, bool _autofocus = true)
        {
            TabItem tab = null;
            if (TabCount == 0)
            {
                AddDockTab();
            }

            if (_tabIndex < 0)
            {
                tab = ActiveTab;
            }

            if (tab == null)
            {
                _tabIndex = MathHelper.Clamp(_tabIndex, 0, TabCount - 1);
                tab = GetTab(_tabIndex);
            }

            if (tab != null)
            {
                var panel = GetTabPanel(tab);
                DockGadget(_gadget, panel, _insertindex, _autoExpandFromHidden, _autofocus);
            }
        }

        /// <summary>
        /// Only the first dragged gadget decides acceptance.
        /// </summary>
        bool Dock_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            return AcceptDragGadget(_dragGadgets[0]);
        }

        /// <summary>
        /// Accepts title bars of dock items and dock tabs from other containers; tabs already in
        /// this container are accepted only when _bAcceptChildTab is set, as the drop target
        /// preview does.
        /// </summary>
        bool AcceptDragGadget(GUIBase _gadget, bool _bAcceptChildTab = false)
        {
            TitleBar titleBar = _gadget as TitleBar;
            if (titleBar != null)
            {
                if (titleBar.DragGadget is DockItem)
                {
                    return true;
                }
            }
            else
            {
                TabItem tabItem = _gadget as TabItem;
                if (tabItem != null)
                {
                    DockTabPanel dockPanel = tabItem.Tag as DockTabPanel;
                    if (dockPanel != null)
                    {
                        bool isOtherDock = !ReferenceEquals(dockPanel.ParentDock, this);
                        if (_bAcceptChildTab || isOtherDock)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Claims this container as the drop target for anything AcceptDragGadget allows, including
        /// its own tabs.
        /// </summary>
        GUIBase Dock_OnPreviewDropTarget(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            if (AcceptDragGadget(_gadgets[0], true))
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// Handles a gadget dragged out of any dock to empty space: a dock item's title bar returns
        /// its window to the desktop at the given point, and a dock tab becomes a new floating dock
        /// there.
        /// </summary>
        internal static void DetachItem(GUIBase _gadget, float _mx, float _my)
        {
            TitleBar titlebar = _gadget as TitleBar;
            if (titlebar != null)
            {
                DockItem dockItem = titlebar.DragGadget as DockItem;
                if (dockItem != null)
                {
                    DockContainer cont = dockItem.Container.ParentDock;
                    if (cont != null)
                    {
                        cont.DetachItem(dockItem, true, _mx, _my);
                    }
                }
            }
            else if (_gadget is TabItem)
            {
                TabItem tab = _gadget as TabItem;
                if (tab.Tag is DockTabPanel)
                {
                    FloatingDock.CreateNew(tab, _mx, _my, WindowManager.MouseOverDesktopID);
                }
            }
        }

        /// <summary>
        /// True when no panel holds any docked gadget, including when there are no panels.
        /// </summary>
        private bool AllTabsEmpty()
        {
            foreach (DockTabPanel panel in DockPanels)
            {
                if (panel.DockedGadgets.Count > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shared static handler for docked item destruction: removes the item from its panel and
        /// lets the owning container close the tab or hide, skipping this while the container is
        /// being destroyed.
        /// </summary>
        private static void OnDockItemDestroyed(GUIBase _destroyed)
        {
            DockItem item = _destroyed as DockItem;
            DockTabPanel panel = item.Container;
            if (panel != null)
            {
                DockContainer cont = panel.ParentDock;
                // ignore this event if the container itself is being destroyed
                if (!cont.m_bDestroying)
                {
                    panel.RemoveItem(item);
                    if (cont != null)
                    {
                        cont.OnItemRemoved(panel);
                    }
                }
            }
        }

        /// <summary>
        /// Removes an item from its panel, which can close the tab or hide the dock, and
        /// unsubscribes the destroy handler so the later Destroy does not remove it twice. With
        /// _bReturnToDesktop the original window is put back on the desktop under the pointer and
        /// the dock item wrapper is destroyed.
        /// </summary>
        void DetachItem(DockItem _item, bool _bReturnToDesktop, float _mx, float _my)
        {
            DockTabPanel oldPanel = _item.Container;
            oldPanel.RemoveItem(_item);
            OnItemRemoved(oldPanel);
            _item.Container = null;
            _item.OnDestroyed.Remove(OnDockItemDestroyed);
            if (_bReturnToDesktop)
            {
                Window sourcewindow = _item.SourceWindow;
                SolbeTec.IDE.WindowManager.PreWindowDesktopTransfer(_item, WindowManager.MouseOverDesktopID);
                SolbeTec.IDE.WindowManager.AddWindow(sourcewindow, false, false, WindowManager.MouseOverDesktopID);
                // Bottom and Right anchors are replaced with an explicit height and width from the
                // current size, so the window keeps its size when repositioned by Left and Top.
                if (sourcewindow.Bottom != null)
                {
                    sourcewindow.Bottom = null;
                    if (sourcewindow.Height == null)
                    {
                        sourcewindow.Height = new GUIMeasurement(sourcewindow.RelativeContentRect.h, eGUIMeasurementMode.Pixel);
                    }
                }
                if (sourcewindow.Right != null)
                {
                    sourcewindow.Right = null;
                    if (sourcewindow.Width == null)
                    {
                        sourcewindow.Width = new GUIMeasurement(sourcewindow.RelativeContentRect.w, eGUIMeasurementMode.Pixel);
                    }
                }
                sourcewindow.Left = new GUIMeasurement(_mx, eGUIMeasurementMode.Pixel);
                sourcewindow.Top = new GUIMeasurement(_my, eGUIMeasurementMode.Pixel);

                _item.RestoreWindow(sourcewindow);
                SolbeTec.IDE.WindowManager.SetFocus(sourcewindow, false);
                _item.Destroy();
            }
        }

        /// <summary>
        /// A panel left empty has its tab closed, and a container with no docked gadgets at all
        /// hides itself.
        /// </summary>
        void OnItemRemoved(DockTabPanel _panel)
        {
            if (_panel.DockedGadgets.Count == 0)
            {
                CloseTab(_panel.TabIndex);
            }

            if (AllTabsEmpty())
            {
                Hide();
            }
        }

        /// <summary>
        /// Reports only whether the dock is hidden, not whether it has tabs or items.
        /// </summary>
        internal bool IsEmpty()
        {
            if (m_dockState == eDockState.Hidden)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches every panel for an item wrapping the given window or being that item.
        /// _listindex counts only DockItem children of the panel; both out values stay -1 when
        /// nothing is found.
        /// </summary>
        internal DockItem FindDockedGadget(GUIBase _gadget, out int _tabIndex, out int _listindex)
        {
            _tabIndex = -1;
            _listindex = -1;
            var panels = DockPanels;
            for (int p = 0, panelCount = panels.Count; p < panelCount; ++p)
            {
                DockTabPanel panel = panels[p];
                var dockItems = panel.DockedGadgets.OfType<DockItem>().ToList();
                for (int i = 0, itemCount = dockItems.Count; i < itemCount; ++i)
                {
                    var item = dockItems[i];
                    if ((ReferenceEquals(item.SourceWindow, _gadget)) || ReferenceEquals(item, _gadget))
                    {
                        _tabIndex = panel.TabIndex;
                        _listindex = i;
                        return item;
                    }
                }
            }
            return null;
        }

        public bool ContainsGadget(GUIBase _gadget, out int _tabIndex, out int _listindex)
        {
            _tabIndex = -1;
            _listindex = -1;
            DockItem dockItem = FindDockedGadget(_gadget, out _tabIndex, out _listindex);
            return dockItem != null;
        }

        /// <summary>
        /// A non-negative index gives that tab's item count, or 0 when it is out of range; a
        /// negative index sums the counts of every tab.
        /// </summary>
        public int GetDockedCount(int _tabindex)
        {
            if (_tabindex >= 0)
            {
                if (_tabindex < TabCount)
                {
                    return GetTabPanel(m_tabs[_tabindex]).DockedGadgets.Count;
                }
                return 0;
            }

            int totalCount = 0;
            foreach (DockTabPanel tabPanel in DockPanels)
            {
                totalCount += tabPanel.DockedGadgets.Count;
            }
            return totalCount;
        }

        /// <summary>
        /// Re-applies a saved size and state to a grid dock; a saved Hidden state leaves the dock
        /// as it is. Floating docks restore only the active tab.
        /// </summary>
        internal void RestoreState(UserPrefs.DockContainerInfo dockInfo)
        {
            if (dockInfo.type != eDockContainerType.eFloating)
            {
                RestoreSize = dockInfo.restoreSize;

                switch (dockInfo.state)
                {
                    case eDockState.Hidden:
                        break;
                    case eDockState.Collapsed:
                        Collapse();
                        break;
                    case eDockState.Expanded:
                        Expand();
                        break;
                }
            }
            // An active tab index with no matching tab is ignored.
            var tab = GetTab(dockInfo.active_tab);
            if (tab != null)
            {
                ActivateTab(tab);
            }
        }

        internal void RestoreCellSizes(int _tabIndex, UserPrefs.DockTabInfo _tabInfo)
        {
            var tab = GetTab(_tabIndex);
            if (tab != null)
            {
                var dockTabpanel = GetTabPanel(tab);
                dockTabpanel.RestoreCellSizes(_tabInfo);
            }
        }

        /// <summary>
        /// Opens the dock and switches to the tab holding the window; returns null and changes
        /// nothing when the window is not docked here.
        /// </summary>
        internal DockItem ActivateDockedWindow(Window win)
        {
            int tabindex, listindex;
            DockItem dockItem = FindDockedGadget(win, out tabindex, out listindex);
            if (dockItem != null)
            {
                Expand();
                ActivateTab(m_tabs[tabindex]);
            }
            return dockItem;
        }

        /// <summary>
        /// Returns 0 for a tab index out of range or a tab without a dock panel.
        /// </summary>
        public float GetCellProportion(int _tab_index, int _list_index)
        {
            if (_tab_index >= 0 && _tab_index < m_tabs.Count)
            {
                var dockpanel = GetTabPanel(m_tabs[_tab_index]);
                if (dockpanel != null)
                {
                    return dockpanel.GetCellProportion(_list_index);
                }
            }
            return 0f;
        }

        /// <summary>
        /// Out-of-range tab indexes and tabs without a dock panel are ignored.
        /// </summary>
        public void SetCellProportions(int _tab_index, Dictionary<int, float> _proportions)
        {
            if (_tab_index >= 0 && _tab_index < m_tabs.Count)
            {
                var dockpanel = GetTabPanel(m_tabs[_tab_index]);
                if (dockpanel != null)
                {
                    dockpanel.SetCellProportions(_proportions);
                }
            }
        }
    }
}
