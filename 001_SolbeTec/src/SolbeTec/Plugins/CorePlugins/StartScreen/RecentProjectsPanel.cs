/*
 * Builds the start screen's recent-projects panel from the "SS_RecentProjects" layout. It fills
 * the panel with one clickable ProjectItemGadget per entry of RecentProjects.List, shown as a list
 * or as a grid. The chosen view is kept in a static flag and saved in user preferences, and
 * switching it rebuilds the item container from scratch. Filling waits until the recent-project
 * list has loaded and the panel is enabled, because the container only exists after SetGridView
 * has run. Picking an item closes the current project and opens the chosen one, or shows a warning
 * when its file is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

using me = SolbeTec.Core.Utils.Math;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{    
    class RecentProjectsPanel
    {
        public SSTourIcon TourIcon               { get; private set; }

        private IWindowInterface WindowInterface;

        /// <summary>
        /// Colour settings filled from the "ss_recentprojpanel_style" CSS style by
        /// StyleManager.Set; the initial values apply where the style sets none.
        /// </summary>
        private class StyleInfo
        {
            /// <summary>
            /// HiColour1 and HiColour2 are the two ends of the hover highlight gradient drawn
            /// behind an item.
            /// </summary>
            [CSS("hi_colour1", "item highlight gradient colour", eCSSMode.Recursive)]
            public Colour                  HiColour1 = new Colour(0xFF65772B);

            [CSS("hi_colour2", "item highlight gradient colour", eCSSMode.Recursive)]
            public Colour                  HiColour2 = new Colour(0x1A65772B);

            /// <summary>
            /// The top and bottom gradient colours are painted behind the scroll area only while no
            /// project items are shown.
            /// </summary>
            [CSS("bg_gradient_top", "empty bg gradient colour", eCSSMode.Recursive)]
            public Colour                  BGGradientColTop             { get; set; } = new Colour(0x80000000);

            [CSS("bg_gradient_bottom", "empty bg gradient colour", eCSSMode.Recursive)]
            public Colour                  BGGradientColBottom          { get; set; } = Colour.NOALPHA_Black;
        }

        /// <summary>
        /// One recent-project entry. The list form adds a path label, and the grid form adds a
        /// frame whose style follows the hover state.
        /// </summary>
        private class ProjectItemGadget : Grid
        {
            private Label   NameLabel;
            private Label   DateLabel;
            private Label   PathLabel;
            private Image   Icon;
            private GUIBase m_frame;

            private StyleInfo m_style;

            public event Action<ProjectFileInfo> OnSelected;

            private ProjectFileInfo m_projInfo;
            private bool m_bListItem;
            
            private bool m_bMouseOver = false;

            /// <summary>
            /// Height of the grid item's highlight band in unscaled pixels; it is scaled by the DPI
            /// conversion factor when drawn.
            /// </summary>
            private static float hiHeight = 77;

            public ProjectItemGadget(ProjectFileInfo _info, bool _listItem, StyleInfo _style)
            {
                 m_projInfo = _info;
                m_bListItem = _listItem;
                    m_style = _style;

                var im = StartScreenModule.Ide.WindowManager;
                if (_listItem)
                {
                    StyleName = "ss_rproj_list_item";

                    im.AddLayout(this, LayoutManager.RetrieveLayoutID("SS_ProjectListItem"));

                    PathLabel = FindGadget<Label>("path_label");
                }
                else
                {
                    StyleName = "ss_rproj_grid_item";

                    im.AddLayout(this, LayoutManager.RetrieveLayoutID("SS_ProjectGridItem"));

                    m_frame = FindGadget("button_frame");
                }

                NameLabel = FindGadget<Label>("name_label");
                DateLabel = FindGadget<Label>("date_label");

                Icon = FindGadget<Image>("image");
                // The image ignores the mouse, leaving enter, leave and click handling to the item
                // itself.
                Icon.HandleMouseEvents = false;

                NameLabel.Caption = _info.Name;
                // DateTime.MinValue marks an unknown time, so the date label keeps its layout
                // default. List items use the full "f" format with a " - " prefix, and grid items
                // use the shorter general "g" format. Both use the start screen's UI culture.
                if (_info.TimeStamp != DateTime.MinValue)
                {
                    var dateFormat = _listItem ? "f" : "g";
                    var dateStr = _info.TimeStamp.ToString(dateFormat, StartScreenModule.UICulture);
                    if (m_bListItem)
                    {
                        dateStr = " - " + dateStr;
                    }

                    DateLabel.Caption = dateStr;
                }

                if (PathLabel != null)
                {
                    PathLabel.Caption = _info.Path;
                }

                HandleMouseEvents=true;
                OnEnter    += (float a, float b, eMouseButtons c) => {Highlighted = true;};
                OnLeave    += (float a, float b, eMouseButtons c) => {Highlighted = false;};
                OnMouseUp  += MouseClick;

                if (_listItem)
                {
                    OnClientRender += ClientRenderListItem;
                }
                else
                {
                    OnClientRender += ClientRenderGridItem;
                }

                // Looks for template_icon.png under options/main next to the project file; the
                // default image stays if that file is absent.
                var folder = RalvoVel.GetDirectoryName(m_projInfo.Path);
                var iconPath = RalvoVel.Combine(folder, "options", "main", "template_icon.png");
                FileAPI.FileSystem.FileExists(
                    iconPath,
                    (object _res, object _ud) =>
                    {
                        // The existence check is asynchronous, so the image may already be
                        // destroyed when the answer arrives.
                        if ((FileAPI.FileError)_res == FileAPI.FileError.Success && !Icon.Destroyed)
                        {
                            Icon.StyleName = "ss_recent_proj_icon";
                            Icon.ImagePath = iconPath;

                            RequireRender = true;
                        }

                    }
                );
            }

            /// <summary>
            /// Clears subscribers so a destroyed item no longer holds the panel's handler.
            /// </summary>
            public override void Destroy()
            {
                OnSelected = null;
                base.Destroy();
            }

            /// <summary>
            /// Clicks are ignored unless the item consumes the mouse. Selection fires only while
            /// the pointer is over the item, as tracked by Highlighted.
            /// </summary>
            private void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
            {
                if ((SysFlags & eSysFlags.ConsumesMouse) == 0)
                    return;

                if (m_bMouseOver)
                {
                    OnSelected?.Invoke(m_projInfo);
                }
            }

            /// <summary>
            /// The setter acts only on a change. It requests a redraw and, for grid items, swaps
            /// the frame between its selected and default styles.
            /// </summary>
            private bool Highlighted
            {
                get => m_bMouseOver;
                set
                {
                    if (value != m_bMouseOver)
                    {
                        m_bMouseOver = value;
                        RequireRender = true;
                        
                        if(m_frame != null)
                        {
                            m_frame.StyleName = m_bMouseOver ? "template_frame_selected" : "template_frame_default";
                        }
                    }
                }
            }

            /// <summary>
            /// Draws the highlight over the item minus an 8-pixel bottom margin scaled by DPI. At a
            /// conversion factor of 1.5, the bottom 12 pixels stay unhighlighted.
            /// </summary>
            private void ClientRenderListItem(TimeSpan _deltatime, rect _r)
            {
                if (Highlighted)
                {
                    var col1 = m_style.HiColour1;
                    var col2 = m_style.HiColour2;
                    var margin = 8.0f * GUILayout.DPIPixelToScreenConversion;
                    SolbeTec.Graphics.Scene.DrawQuad(_r.left, _r.top, _r.w, _r.h - margin, new[] { col1, col2, col2, col1 }, null);
                }
            }

            /// <summary>
            /// Draws the highlight as a band along the item's bottom edge. At a conversion factor
            /// of 2, the band is 154 pixels tall and starts 154 pixels above the bottom.
            /// </summary>
            private void ClientRenderGridItem(TimeSpan _deltatime, rect _r)
            {
                if (Highlighted)
                {
                    var col1 = m_style.HiColour1;
                    var col2 = m_style.HiColour2;
                    var scale = GUILayout.DPIPixelToScreenConversion;
                    SolbeTec.Graphics.Scene.DrawQuad(_r.x, _r.bottom - hiHeight * scale, _r.w, hiHeight * scale, new[] { col1, col1, col2, col2 }, null);
                }
            }
        }

        private StyleInfo m_styleInfo = new StyleInfo();

        /// <summary>
        /// True while the empty-state gradient should be painted; PopulateProjectsList clears it
        /// once items are added.
        /// </summary>
        private bool           m_bRenderGradient = true;

        /// <summary>
        /// Static, so every panel shares the current view mode; each constructor reloads it from
        /// preferences.
        /// </summary>
        private static bool    m_bGridView;
        private Image          m_listViewButton;
        private Image          m_gridViewButton;
        private ScrollPanel    m_scrollPanel;
        private GUIBase        m_emptyPanel;
        private StackPanel     m_viewStack;

        /// <summary>
        /// Null until RecentProjects has loaded; PopulateProjectsList adds nothing while it is
        /// null.
        /// </summary>
        private IList<ProjectFileInfo> m_recentProjects;

        /// <summary>
        /// While false, SetGridView returns early, so no container exists and PopulateProjectsList
        /// must not run.
        /// </summary>
        private bool           m_bEnabled;

        public RecentProjectsPanel(IWindowInterface _wi, bool _enabled=true)
        {
            m_bGridView = Preferences.PreferencesManager.Get<eListStyle>("cloud.Start Page.RecentProjListStyle", false)==eListStyle.Grid;
            WindowInterface = _wi;
            m_bEnabled = _enabled;

            // CreateLayout must run first, because the view setup and the disabled branch below
            // use the gadgets it looks up.
            CreateLayout();

            StyleManager.Set(m_styleInfo, "ss_recentprojpanel_style");

            if (_enabled)
            {
                SetGridView(m_bGridView);
            }
            else
            {
                // A disabled panel shows both view buttons as inactive, and they and the scroll
                // area ignore the mouse until SetEnabled.
                m_listViewButton.StyleName = "ss_icon_inactive";
                m_listViewButton.HandleMouseEvents = false;
                m_gridViewButton.StyleName = "ss_icon_inactive";
                m_gridViewButton.HandleMouseEvents = false;
                m_scrollPanel.HandleMouseEvents = false;
            }


            if (!RecentProjects.HasLoaded)
            {
                // The handler detaches itself after the first load. It fills the panel only if
                // Destroy has not cleared RootPanel and the panel is enabled.
                RecentProjects.OnLoadRecentProjects += (IList<string> _pathList) =>
                {
                    RecentProjects.OnLoadRecentProjects.RemoveThis();

                    m_recentProjects = RecentProjects.List;

                    if (RootPanel != null && m_bEnabled)
                    {
                        PopulateProjectsList();
                    }
                };
            }
            else
            {
                // The earlier SetGridView call found this list still null and added nothing, so
                // this call fills the container it created.
                m_recentProjects = RecentProjects.List;
                if (m_bEnabled)
                {
                    PopulateProjectsList();
                }
            }

            m_scrollPanel.OnClientRender += PanelClientRender;
        }

        /// <summary>
        /// Recreates the container and every item gadget for the current view; does nothing while
        /// the panel is disabled.
        /// </summary>
        public void Refresh()
        {
            SetGridView(m_bGridView);
        }

        /// <summary>
        /// The flag must be set before SetGridView, which returns early while disabled; SetGridView
        /// also re-enables the view buttons.
        /// </summary>
        public void SetEnabled()
        {
            m_bEnabled = true;
            SetGridView(m_bGridView);
            m_scrollPanel.HandleMouseEvents = true;
        }

        public void Destroy()
        {
            // RootPanel is set to null so a recent-projects load that arrives afterwards skips
            // populating.
            RootPanel.Destroy();
            RootPanel = null;
        }

        /// <summary>
        /// Paints the empty-state gradient across the scroll area, narrower by the 40-pixel
        /// margin's value.
        /// </summary>
        private void PanelClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            if (!m_bRenderGradient) return;

            Colour c1 = m_styleInfo.BGGradientColTop;
            Colour c2 = m_styleInfo.BGGradientColBottom;
            var margin = new GUIAlignmentInput(40, eGUIAlignmentMode.Pixels, true);
            SolbeTec.Graphics.Scene.DrawQuad(0, 0, _contentArea.w - margin.value, _contentArea.h, new[] { c1, c1, c2, c2 }, null);
        }

        public GUIBase RootPanel { get; private set; }
        public GUIBase SurroundPanel { get; private set; }

        private void CreateLayout()
        {
            // Takes the first gadget the layout returns as the root. Later methods assume each
            // named lookup below found its gadget.
            RootPanel = WindowInterface.CreateLayout("SS_RecentProjects")[0] as GUIBase;

            m_listViewButton = RootPanel.FindGadget<Image>("listview_button");
            m_gridViewButton = RootPanel.FindGadget<Image>("gridview_button");

            m_scrollPanel = RootPanel.FindGadget<ScrollPanel>("content_panel");

            m_emptyPanel = RootPanel.FindGadget("empty_panel");

            SurroundPanel = RootPanel.FindGadget("surround_panel");

            TourIcon = RootPanel.FindGadget<SSTourIcon>("tour_icon");
            TourIcon.RequestDisabled = true;

            m_listViewButton.OnMouseDown +=
                (float _mousex, float _mousey, eMouseButtons _buttons) => {

                    // Only a press that includes the left button switches the view.
                    if (_buttons.HasFlag(eMouseButtons.Left)) {
                        SetGridView(false);
                    }
                };

            m_gridViewButton.OnMouseDown +=
                (float _mousex, float _mousey, eMouseButtons _buttons) => {

                    if (_buttons.HasFlag(eMouseButtons.Left))
                    {
                        SetGridView(true);
                    }
                };
        }
        
        /// <summary>
        /// Saves the view only when it changes, but always destroys and rebuilds the item
        /// container, so a call with the current mode is a full refresh. Grid mode uses a wrapping
        /// style with a 10-pixel right margin. List mode stacks items vertically at full width,
        /// with a 40-pixel right margin, and hides items outside the visible area.
        /// </summary>
        private void SetGridView(bool _bGridView)
        {
            if (!m_bEnabled)
                return;

            if (m_bGridView != _bGridView)
            {
                m_bGridView = _bGridView;

                Preferences.PreferencesManager.UpdateBegin();
                Preferences.PreferencesManager.Set("cloud.Start Page.RecentProjListStyle", _bGridView ? eListStyle.Grid : eListStyle.List);
                Preferences.PreferencesManager.UpdateEnd();
                Preferences.PreferencesManager.Save("${user_directory}", true);
            }

            if (m_viewStack != null)
            {
                m_viewStack.Destroy();
            }

            var viewStack = new StackPanel();
            if (_bGridView)
            {
                viewStack.StyleName = "list_view_wrap_panel";
                viewStack.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixels, false);
                viewStack.Right = new GUIAlignmentInput(10.0f, eGUIAlignmentMode.Pixels, true);
            }
            else
            {
                viewStack.StackOrder = eStackOrder.Vertical;

                viewStack.ResizeMode = eStackPanelResizeMode.FillParentWidth;

                viewStack.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixels, false);
                viewStack.StackFlags = eStackFlags.HideOutOfBounds;

                viewStack.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixels, false);
                viewStack.Right = new GUIAlignmentInput(40, eGUIAlignmentMode.Pixels, true);
            }

            m_scrollPanel.AddChildGadget(viewStack);

            m_viewStack = viewStack;

            // Turns both buttons back on; the disabled path in the constructor switched them off.
            m_listViewButton.HandleMouseEvents = true;
            m_gridViewButton.HandleMouseEvents = true;

            // The button for the active view gets the active style and the other gets the inactive
            // one.
            m_listViewButton.StyleName = _bGridView ? "ss_icon_inactive" : "ss_icon_active";
            m_gridViewButton.StyleName = !_bGridView ? "ss_icon_inactive" : "ss_icon_active";

            PopulateProjectsList();
        }

        /// <summary>
        /// Adds one item gadget per recent project to the current container; the second argument is
        /// true for list items. A null or empty list changes nothing, so the empty panel and its
        /// gradient remain. Once removed, the empty panel is never added back.
        /// </summary>
        private void PopulateProjectsList()
        {
            if (m_recentProjects != null && m_recentProjects.Any())
            {
                m_emptyPanel.RemoveFromParent();
                m_bRenderGradient = false;

                foreach (var rp in m_recentProjects)
                {
                    var itemGridG = new ProjectItemGadget(rp, !m_bGridView, m_styleInfo);
                    m_viewStack.AddChildGadget(itemGridG);

                    itemGridG.OnSelected += Item_OnSelected;
                }
            }
        }

        /// <summary>
        /// Opens the project from CloseProject's callback, so opening waits until the current
        /// project has closed. A path that no longer exists shows a warning dialog instead.
        /// </summary>
        private void Item_OnSelected(ProjectFileInfo _projInfo)
        {
            var path = _projInfo.Path;
            if (FileIO.CheckFileExists(path))
            {
                IDE.CloseProject(() =>
                {
                    IDE.OpenProject(path, true, false);
                }, true);
            }
            else
            {
                StartScreenModule.ShowDialog(() => GUI.Gadgets.MessageDialog.ShowWarning("StartPage_ProjectNotExistsTitle", "StartPage_ProjectNotExists", null, true));
            }
        }
    }
}
