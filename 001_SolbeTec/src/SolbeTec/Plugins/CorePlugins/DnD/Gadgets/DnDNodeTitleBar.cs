/*
 * Draws the title strip of a DnD node window and turns input on it into collapse, apply-to,
 * remove, selection, reorder and drag actions. Left mouse down records a click point and starts a
 * one-shot timer. Once the timer elapses, m_canDrag lets mouse-over events move the node window's
 * Left and Top. Movement before that raises OnNodeBeginReorder instead, and mouse up clears the
 * press state. The bar listens to the node window's PropertyChanged for selection and collapse
 * changes, and to DnDModule.OnPreferencesChanged for the timer duration, which Destroy
 * unsubscribes.
 */
using System;
using System.Collections.Generic;

using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.CorePlugins.DnD.Plugins;
using SolbeTec.Timers;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.DnD.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

using Core.CoreOS.Input;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets
{
    public class DnDNodeTitleBar : GUIBase
    {
        #region Data Members

        /// <summary>
        /// Drawn over the bar's own content in RenderTitleBar, tinted with the node's styling
        /// colour; its style name flips between selected and unselected in
        /// NodeWindow_PropertyChanged.
        /// </summary>
        readonly GUIBase m_overlay = new GUIBase() { StyleName = "dnd_node_titlebar_color" };
        /// <summary>
        /// One-shot timer whose elapse sets m_canDrag; its Duration comes from the DragTime
        /// preference, both on every press and whenever preferences change.
        /// </summary>
        readonly DranoTor m_reorderTimer = new DranoTor();

        readonly Image m_collapseIcon = new Image() { StyleName = "dnd_node_collapse" };
        readonly Image m_removeIcon = new Image() { StyleName = "dnd_node_remove" };
        /// <summary>
        /// Stays null unless the bar is writable and the node has the Resource action property, so
        /// mouse down checks it before hit-testing.
        /// </summary>
        readonly Image m_applyToIcon;
        /// <summary>
        /// Holds the node window's MinHeight from the moment of collapsing, so expanding can
        /// restore it after collapse set it to zero.
        /// </summary>
        float m_nodeMinHeight;
        DnDNodeWindow m_nodeWindow;
        bool m_selectedThisFrame;
        bool m_canDrag;
        /// <summary>
        /// Null when no press is in progress; set on left mouse down, moved per axis while
        /// dragging, and cleared on mouse up.
        /// </summary>
        point m_clickPoint;
        /// <summary>
        /// Last delta applied on each axis, added into the next delta in TitleBar_OnMouseOver;
        /// reset to zero only when a drag ends on mouse up.
        /// </summary>
        float m_previousDeltaX, m_previousDeltaY;

        #endregion

        #region Properties

        [CSS("show_numbering", "whether to show numbering for the title bar")]
        public bool ShowNumbering { get; set; }

        [CSS("number_format", "the numbering format for the title bar")]
        public string NumberingFormat { get; set;}

        [CSS("applyto_highlight", "the color used to highlight the current apply to selection")]
        public Colour ApplyToHighlight { get; set; }

        [CSS("title_left_margin", "the left margin of the title")]
        public GUIAlignmentInput TitleLeftMargin { get; set; }

        [CSS("title_left_margin_no_collapse", "the left margin of the title when the node cannot collapse")]
        public GUIAlignmentInput TitleLeftMargin_NoCollapse { get; set; }

        [CSS("font", "the title font")]
        public SolbeTec.Graphics.FontTTF TitleFont { get; set; }

        [CSS("icon_color", "the icon color")]
        public Colour IconColor { get; set; }

        #endregion

        /// <summary>
        /// Reads through NodeWindow, so it needs m_nodeWindow set first, which is why the
        /// constructor assigns NodeWindow before anything uses ReadOnly.
        /// </summary>
        bool ReadOnly => NodeWindow.ReadOnly;

        DnDNodeWindow NodeWindow
        {
            get { return m_nodeWindow; }
            // Moves the PropertyChanged subscription from the old window to the new one; assigning
            // null destroys the title bar instead of subscribing.
            set
            {
                if (m_nodeWindow != null)
                {
                    m_nodeWindow.PropertyChanged -= this.NodeWindow_PropertyChanged;
                }

                m_nodeWindow = value;

                if (value == null)
                {
                    Destroy();
                    return;
                }

                value.PropertyChanged += this.NodeWindow_PropertyChanged;
            }
        }

        /// <summary>
        /// Child icons depend on the node: collapse only with a chain or layout, apply-to and
        /// remove only when writable, apply-to only for Resource nodes.
        /// </summary>
        public DnDNodeTitleBar(DnDNodeWindow _nodeWindow)
            : base("dnd_node_titlebar")
        {
            NodeWindow = _nodeWindow;

            StyleName = "dnd_node_titlebar";

            OnRender += RenderTitleBar;

            DnDModule.OnPreferencesChanged += PrefsChanged;

            // Non-repeating, so each press can enable dragging at most once.
            m_reorderTimer.Repeats = false;
            m_reorderTimer.OnElapse += ReorderTimerElapsed;

            OnMouseDown += TitleBar_OnMouseDown;
            OnMouseOver += TitleBar_OnMouseOver;
            OnMouseUp += TitleBar_OnMouseUp;

            OnKeyPressed += TitleBar_OnKeyPressed;

            if (_nodeWindow.HasChain || _nodeWindow.Node.HasLayout)
            {
                AddChildGadget(m_collapseIcon);
                m_collapseIcon.OnMouseUp += OnCollapseClicked;
                m_collapseIcon.OnKeyDown += KeyDown_AcceptFlowInput_CollapseIcon;
            }
            else
            {
                // Without a collapse icon the title starts at the no-collapse margin, copied into
                // a new GUIAlignmentInput.
                TitleLeftMargin = new GUIAlignmentInput(TitleLeftMargin_NoCollapse);
            }

            if (!ReadOnly)
            {
                if (m_nodeWindow.Node.ActionProperties.HasFlag(eActionProperties.Resource))
                {
                    m_applyToIcon = new Image()
                    {
                        StyleName = "dnd_node_applyto",
                    };
                    AddChildGadget(m_applyToIcon);
                    m_applyToIcon.OnMouseUp += (a, b, c) => { ShowApplyTo(); };
                    m_applyToIcon.OnKeyDown += KeyDown_AcceptFlowInput_ApplyToIcon;
                }

                AddChildGadget(m_removeIcon);
                m_removeIcon.OnMouseUp += OnRemoveClicked;
                m_removeIcon.OnKeyDown += KeyDown_AcceptFlowInput_RemoveIcon;
            }
        }

        /// <summary>
        /// Returns true, marking the key handled, only when the FlowAccept combo is pressed; any
        /// other key returns false and is left to other handlers.
        /// </summary>
        private bool KeyDown_AcceptFlowInput_RemoveIcon(Key _key, uint _scancode, KeyModifiers _modifiers, bool _repeat)
        {
            if (!KeyboardShortcutManager.IsComboPressed(KeyboardShortcutManager.GetShortcut("FlowAccept"), true, KeyboardShortcutManager.eLaptopModeKey.Fn)) return false;
            RemoveNode();
            return true;
        }

        /// <summary>
        /// Same FlowAccept gate as the remove icon, but opens the apply-to explorer.
        /// </summary>
        private bool KeyDown_AcceptFlowInput_ApplyToIcon(Key _key, uint _scancode, KeyModifiers _modifiers, bool _repeat)
        {
            if (!KeyboardShortcutManager.IsComboPressed(KeyboardShortcutManager.GetShortcut("FlowAccept"), true, KeyboardShortcutManager.eLaptopModeKey.Fn)) return false;
            ShowApplyTo();

            return true;
        }

        /// <summary>
        /// Same FlowAccept gate, toggling the collapsed state of the node window.
        /// </summary>
        private bool KeyDown_AcceptFlowInput_CollapseIcon(Key _key, uint _scancode, KeyModifiers _modifiers, bool _repeat)
        {
            if (!KeyboardShortcutManager.IsComboPressed(KeyboardShortcutManager.GetShortcut("FlowAccept"), true, KeyboardShortcutManager.eLaptopModeKey.Fn)) return false;
            SetCollapsed(!NodeWindow.IsCollapsed);
            return true;
        }

        /// <summary>
        /// Draws in three layers: the bar's own content, the colour overlay, then the title via
        /// DnDTitleBarRenderer.
        /// </summary>
        void RenderTitleBar(TimeSpan _deltatime, rect _contentarea)
        {
            RenderContent(_deltatime, _contentarea);

            if (!m_overlay.Destroyed)
            {
                // The overlay is inset by 1 on every side; a 100 by 20 area at x 0, y 0 becomes 98
                // by 18 at x 1, y 1.
                rect collision = new rect(_contentarea);
                collision.x += 1f;
                collision.w -= 2f;

                collision.y += 1f;
                collision.h -= 2f;

                m_overlay.ContentColour = NodeWindow.Node.Styling.Color;
                m_overlay.RenderContent(_deltatime, collision);
            }

            // The title's x is set to the left margin, or 0 when no margin is styled, for the
            // render call only.
            float offset = TitleLeftMargin != null ? TitleLeftMargin.value : 0f;
            _contentarea.x = offset;
            DnDTitleBarRenderer.Render(NodeWindow.Node, TitleFont, IconColor, _contentarea);
            _contentarea.x -= offset;
        }

        /// <summary>
        /// Creates the context menu for the node.
        /// </summary>
        public ContextMenu CreateContextMenu()
        {
            // Starts from the module's shared menu, then adds a pan-to entry that sends its
            // command to the owner, and a help entry bound to ShowHelp.
            ContextMenu menu = DnDModule.CreateContextMenu(m_nodeWindow.Module);
            menu.AddSeparator();
            Button btnPanNode = (Button)menu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_PanToThis", null, "${dnd_editor_panto}");
            btnPanNode.ThrowCommandToOwner = true;
            btnPanNode.ClickCommand = "dnd_editor_panto";
            menu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Help", ShowHelp);
            return menu;
        }

        void ShowHelp() => Command.execute("show_ide_help", m_nodeWindow.HelpTag);

        /// <summary>
        /// Measures the displayed name (OverriddenName, else the localised Name) and adds 8
        /// DPI-scaled pixels, the left margin and two header heights. With width 100, conversion 1,
        /// margin 20 and header 24 this gives 176, raised to NodeMinWidth if that is larger.
        /// </summary>
        public float GetMinimumWidth()
        {
            TitleFont.MeasureString(NodeWindow.Node.OverriddenName ?? Language.GetString(NodeWindow.Node.Name), out float width, out float _);
            width += 8 * GUILayout.DPIPixelToScreenConversion;

            if (TitleLeftMargin != null)
            {
                width += TitleLeftMargin.value;
            }

            if (NodeWindow.HeaderHeight != null)
            {
                width += (NodeWindow.HeaderHeight.value * 2);
            }

            return Math.Max(width, m_nodeWindow.Module.Workspace.NodeMinWidth.value);
        }

        /// <summary>
        /// Drag stays disabled for read-only windows even after the timer elapses.
        /// </summary>
        void ReorderTimerElapsed() => m_canDrag = !ReadOnly;

        void PrefsChanged(DnDModule.DnDPreferences _prefs)
        {
            if (m_reorderTimer != null)
            {
                m_reorderTimer.Duration = (float)_prefs.DragTime;
            }
        }

        /// <summary>
        /// Keys go on to the workspace unless the MoveFlowNext or MoveFlowPrevious combo is
        /// pressed.
        /// </summary>
        void TitleBar_OnKeyPressed(char _key)
        {
            string moveFlowNext = KeyboardShortcutManager.GetShortcut("MoveFlowNext");
            string moveFlowPrevious = KeyboardShortcutManager.GetShortcut("MoveFlowPrevious");
            if (!KeyboardShortcutManager.IsComboPressed(moveFlowNext, true, KeyboardShortcutManager.eLaptopModeKey.Fn)
                && !KeyboardShortcutManager.IsComboPressed(moveFlowPrevious, true, KeyboardShortcutManager.eLaptopModeKey.Fn))
            {
                m_nodeWindow.Module.Workspace.Workspace_OnKeyPressed(_key);
            }
        }

        /// <summary>
        /// Ignored while the window is resizing or reordering. A left click in an icon zone acts
        /// immediately and returns before the workspace hears of it.
        /// </summary>
        void TitleBar_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_nodeWindow.IsResizing || m_nodeWindow.IsReordering)
            {
                return;
            }

            bool leftButton = _buttons.HasFlag(eMouseButtons.Left);

            if (!m_nodeWindow.IsResizing && leftButton)
            {
                // The collapse zone is everything left of the icon's left edge doubled plus its
                // width; left 4 and width 16 give x below 24.
                if (_mousex < m_collapseIcon.MarginRenderRect.left * 2 + m_collapseIcon.MarginRenderRect.w)
                {
                    SetCollapsed(!m_nodeWindow.IsCollapsed);
                    return;
                }

                if (!ReadOnly)
                {
                    // these are static positions and their styles don't change, thus we may optimize a bit =D
                    if (m_applyToIcon != null && _mousex > m_applyToIcon.MarginRenderRect.left - m_applyToIcon.MarginRenderRect.w && _mousex < m_removeIcon.MarginRenderRect.left - m_removeIcon.MarginRenderRect.w)
                    {
                        ShowApplyTo();
                        return;
                    }

                    if (_mousex > m_removeIcon.MarginRenderRect.left - m_removeIcon.MarginRenderRect.w)
                    {
                        RemoveNode();
                        return;
                    }
                }
            }

            // Every mouse down not consumed by an icon zone reaches the workspace, whatever the
            // button.
            m_nodeWindow.Module.Workspace.NodeMouseDown(m_nodeWindow, _buttons);

            if (leftButton)
            {
                m_clickPoint = new point(_mousex, _mousey);

                if (!ReadOnly)
                {
                    // Duration is re-read on each press, so a changed DragTime applies from the
                    // next press on.
                    m_reorderTimer.Duration = (float)DnDModule.Preferences.DragTime;
                    m_reorderTimer.Start();
                }
            }
        }

        /// <summary>
        /// With the IsDisplay system flag set and Right absent from _buttons, the node is selected
        /// and a fresh context menu replaces any existing one; the normal release handling is then
        /// skipped.
        /// </summary>
        void TitleBar_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((SysFlags & SystemFlags.IsDisplay) == SystemFlags.IsDisplay && (_buttons & eMouseButtons.Right) == 0)
            {
                m_nodeWindow.IsSelected = true;
                ContextMenu?.Destroy();
                ContextMenu = CreateContextMenu();
                ContextMenu.ActivateMenuAtDesktopPos(WindowManager.MouseX, WindowManager.MouseY, this, false);
                return;
            }

            // Lock needs a selected node, a recorded press and a move of at least 1 on either axis
            // from the click point; 10,10 to 10.5,10 gives false, to 11,10 gives true.
            bool gotLock = m_nodeWindow.IsSelected && m_clickPoint != null
                && (Math.Abs(m_clickPoint.x - _mousex) >= 1 || Math.Abs(m_clickPoint.y - _mousey) >= 1);
            m_nodeWindow.Module.Workspace.NodeMouseUp(m_nodeWindow, _buttons, gotLock);
            m_selectedThisFrame = false;

            // Stopping the timer here means a release before it elapses never enables dragging.
            if (!ReadOnly && m_reorderTimer.IsTicking)
            {
                m_reorderTimer.Stop();
            }

            m_clickPoint = null;

            // Previous deltas are only reset when a drag was active.
            if (!m_canDrag)
            {
                return;
            }

            m_canDrag = false;
            m_previousDeltaX = m_previousDeltaY = 0f;
        }

        /// <summary>
        /// Does nothing for read-only windows, without a press, during reorder, or when the node is
        /// not selected.
        /// </summary>
        void TitleBar_OnMouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (ReadOnly)
            {
                return;
            }

            if (m_clickPoint == null || m_nodeWindow.IsReordering || !m_nodeWindow.IsSelected)
            {
                return;
            }

            // For example a click at y 10 and a report of 15 give 5; Top grows by 5, click y
            // becomes 15 and the previous delta 5; a following report of 13 gives 13 - 15 + 5 = 3.
            float deltaY = _mousey - m_clickPoint.y + m_previousDeltaY;
            float deltaX = _mousex - m_clickPoint.x + m_previousDeltaX;

            if (m_canDrag)
            {
                if (deltaY != 0f)
                {
                    m_nodeWindow.Top = new GUIAlignmentInput(m_nodeWindow.Top.value + deltaY, eGUIAlignmentMode.Pixel);
                    m_clickPoint = new point(m_clickPoint.x, _mousey);
                    m_previousDeltaY = deltaY;

                    // Moving also stops a still-running timer.
                    if (m_reorderTimer.IsTicking)
                    {
                        m_reorderTimer.Stop();
                    }
                }

                if (deltaX != 0f)
                {
                    m_nodeWindow.Left = new GUIAlignmentInput(m_nodeWindow.Left.value + deltaX, eGUIAlignmentMode.Pixel);
                    m_clickPoint = new point(_mousex, m_clickPoint.y);
                    m_previousDeltaX = deltaX;

                    if (m_reorderTimer.IsTicking)
                    {
                        m_reorderTimer.Stop();
                    }
                }

                if (deltaX != 0f || deltaY != 0f)
                {
                    // Fired once per event with both deltas, even when only one axis moved.
                    m_nodeWindow.OnNodeMoved?.Throw(m_nodeWindow, deltaX, deltaY);
                }
            }

            // Before the timer has enabled dragging, any movement starts a reorder instead.
            if (!m_canDrag)
            {
                if (deltaX != 0f || deltaY != 0)
                {
                    if (m_nodeWindow != null && !m_nodeWindow.Destroyed)
                    {
                        m_nodeWindow.OnNodeBeginReorder?.Throw(m_nodeWindow);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores releases during resize and those outside the remove icon's relative content
        /// rect.
        /// </summary>
        void OnRemoveClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_nodeWindow.IsResizing || !m_removeIcon.RelativeContentRect.Contains(new point(_mousex, _mousey)))
            {
                return;
            }

            RemoveNode();
        }

        /// <summary>
        /// Removal runs in the delete dialog's callback, which re-checks the window and this bar
        /// because either may be gone by the time it runs. Order matters: detach from the parent
        /// chain, move focus to the workspace, destroy the window, then the bar.
        /// </summary>
        void RemoveNode()
        {
            if (ReadOnly)
            {
                return;
            }

            if (m_nodeWindow != null)
            {
                m_nodeWindow.Module.Workspace.ShowDeleteDialog(() =>
                {
                    if (m_nodeWindow == null || Destroyed)
                    {
                        return;
                    }

                    if (m_nodeWindow.ParentChain != null)
                    {
                        m_nodeWindow.ParentChain.RemoveNode(m_nodeWindow);
                    }

                    m_nodeWindow.Module.Package.WindowManager.SetFocus(m_nodeWindow.Module.Workspace);
                    m_nodeWindow.Destroy();
                    Destroy();
                });
            }
        }

        /// <summary>
        /// Lists self, other and all, followed by object resources, highlighting the current target
        /// before opening the explorer.
        /// </summary>
        void ShowApplyTo()
        {
            if (ReadOnly)
            {
                return;
            }

            IList<ListViewItem> items = new List<ListViewItem>();
            var itemSelf = new ListViewItem("DnD/icon_self.png", "GMLVisualModule_ApplyTo_Self");
            var itemOther = new ListViewItem("DnD/icon_other.png", "GMLVisualModule_ApplyTo_Other");
            var itemAll = new ListViewItem("DnD/icon_all.png", "GMLVisualModule_ApplyTo_All");
            items.Add(itemSelf);
            items.Add(itemOther);
            items.Add(itemAll);

            bool foundResource = NodeWindow.Node.ApplyTo.ApplyToResource;
            bool highlightFoundResource = false;

            foreach (var item in ResourcesHelper.BuildResourceListView(new ResourceListViewParams(NodeWindow.Module, new Type[] { typeof(GMObject) })))
            {
                items.Add(item);

                // Only the first resource item whose Tag matches the node's resource is
                // highlighted.
                if (foundResource && !highlightFoundResource && item.Tag == NodeWindow.Node.ApplyTo.Resource)
                {
                    item.HighlightColor = ApplyToHighlight;
                    highlightFoundResource = true;
                }
            }

            // With no resource target, the highlight comes from the expression; an expression
            // other than the three keywords highlights nothing.
            if (!foundResource)
            {
                switch (NodeWindow.Node.ApplyTo.Expression)
                {
                    case "self": itemSelf.HighlightColor = ApplyToHighlight; break;
                    case "other": itemOther.HighlightColor = ApplyToHighlight; break;
                    case "all": itemAll.HighlightColor = ApplyToHighlight; break;
                }
            }

            // One-shot handler: it writes the chosen target back to the node, then removes itself
            // with RemoveThis so a later selection does not reach this node.
            DnDModule.ApplyToExplorer.OnApplyTo += (type, data) =>
            {
                switch (type)
                {
                    case eApplyToInput.Item:
                        {
                            var item = (ListViewItem)data;

                            // Items are matched by reference, so only the three fixed entries set
                            // a keyword expression.
                            if (item == itemSelf) NodeWindow.Node.ApplyTo.Expression = "self";
                            else if (item == itemOther) NodeWindow.Node.ApplyTo.Expression = "other";
                            else if (item == itemAll) NodeWindow.Node.ApplyTo.Expression = "all";
                            else
                            {
                                // A Tag that is not a ResourceBase sets the resource to null.
                                NodeWindow.Node.ApplyTo.Resource = item.Tag as ResourceBase;
                            }

                            break;
                        }

                    case eApplyToInput.Custom:
                        {
                            NodeWindow.Node.ApplyTo.Expression = (string)data;
                            break;
                        }
                }

                DnDModule.ApplyToExplorer.OnApplyTo.RemoveThis();
            };
            DnDModule.ApplyToExplorer.Activate(NodeWindow.Node.ApplyTo, items, new string[] { Language.GetString(NodeWindow.Node.Name) });
        }

        void OnCollapseClicked(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_nodeWindow.IsResizing)
            {
                return;
            }

            SetCollapsed(!m_nodeWindow.IsCollapsed);
        }

        /// <summary>
        /// Returns early when already in the requested state, which also stops re-entry when
        /// setting IsCollapsed triggers NodeWindow_PropertyChanged.
        /// </summary>
        public void SetCollapsed(bool _collapsed)
        {
            if (m_nodeWindow.IsCollapsed == _collapsed)
            {
                return;
            }

            float prevHeight = m_nodeWindow.Height.value;

            if (m_nodeWindow.Node.HasLayout)
            {
                if (_collapsed)
                {
                    m_nodeMinHeight = m_nodeWindow.MinHeight.value;
                    m_nodeWindow.MinHeight = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
                    // Collapsed height is the header plus the drop shadow, e.g. 24 + 4 = 28
                    // pixels.
                    m_nodeWindow.Height = new GUIAlignmentInput(m_nodeWindow.HeaderHeight.value + m_nodeWindow.DropshadowOffset, eGUIAlignmentMode.Pixel);
                    m_collapseIcon.StyleName = "dnd_node_expand";
                }
                else
                {
                    m_nodeWindow.MinHeight = new GUIAlignmentInput(m_nodeMinHeight, eGUIAlignmentMode.Pixel);
                    m_nodeWindow.Height = new GUIAlignmentInput(m_nodeWindow.ActualHeight, eGUIAlignmentMode.Pixel);
                    m_collapseIcon.StyleName = "dnd_node_collapse";
                }
            }
            else
            {
                // Nodes without a layout only swap the icon style; their height is left unchanged.
                m_collapseIcon.StyleName = _collapsed ? "dnd_node_expand" : "dnd_node_collapse";
            }

            m_nodeWindow.IsCollapsed = _collapsed;

            if (m_nodeWindow.OnNodeCollapseChanged != null && !m_nodeWindow.RestoringLayout)
            {
                // Passes the height change, e.g. 200 to 28 gives -172; suppressed while the window
                // is restoring its layout.
                m_nodeWindow.OnNodeCollapseChanged.Throw(m_nodeWindow, m_nodeWindow.Height.value - prevHeight);
            }
        }

        void NodeWindow_PropertyChanged(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
        {
            switch (_e.PropertyName)
            {
                case "IsSelected":
                    m_overlay.StyleName = m_nodeWindow.IsSelected ? "dnd_node_titlebar_color_selected" : "dnd_node_titlebar_color";
                    RequireRender = true;
                    break;

                case "IsCollapsed":
                    SetCollapsed(m_nodeWindow.IsCollapsed);
                    break;

                case "Number":
                    break;

                case "Node":
                    SetCollapsed(m_nodeWindow.IsCollapsed);
                    break;
            }
        }

        /// <summary>
        /// Unsubscribes from the static preferences event so the module no longer calls
        /// PrefsChanged on a destroyed bar.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            DnDModule.OnPreferencesChanged -= PrefsChanged;
        }
    }
}
