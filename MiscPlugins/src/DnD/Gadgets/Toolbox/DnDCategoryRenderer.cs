/*
 * Draws a collapsible toolbox category as a grid of action buttons, each a tinted background with
 * an icon on top, and turns mouse input into hover, press, drag, double-click and context-menu
 * behaviour. UpdateHeight works out how many actions fit per row from the container width and
 * caches that count in m_actionsPerRow. MouseOverCategory and RenderCategory both return early
 * while that count is zero, so a height update has to run before hit-testing or drawing does
 * anything. m_states holds one state per visible action, and m_mouseFocusIndex holds the hovered
 * index; the mouse handlers read and update both. Dragged actions travel as qualified names in the
 * shared DnDWorkspace.DragActions array, which this class fills on a press and empties after a
 * drop, double-click or release.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox
{
    // ReSharper disable once InconsistentNaming
    internal class DnDCategoryRenderer : ExpandableCategory
    {
        /// <summary>
        /// Marks that no action is under the mouse. Handlers also reject any index that falls
        /// outside the current lists.
        /// </summary>
        private const int INVALID = -1;

        /// <summary>
        /// Shared by every category and every button. State and colour are set just before each
        /// draw, and the style margins of m_bg also set the grid spacing for all instances.
        /// </summary>
        private static readonly DnDActionIcon m_bg = new DnDActionIcon(false);
        private static readonly DnDActionIcon m_bgOutline = new DnDActionIcon(true);

        /// <summary>
        /// One entry per visible action, indexed row by row just like the grid. It is reallocated
        /// whenever a non-null VisibleActions is assigned, which drops any earlier hover or active
        /// marks.
        /// </summary>
        private eActionState[] m_states;

        private int m_mouseFocusIndex;
        /// <summary>
        /// Set by a left press on an action and cleared on mouse up. While it is true, hover
        /// tracking and leave-resets are suppressed and the drag preview is drawn.
        /// </summary>
        private bool m_dragging;

        private IList<DnDAction> m_visibleActions;

        public IList<DnDAction> VisibleActions
        {
            get
            {
                return m_visibleActions;
            }
            // Assigning a list requests a redraw and allows expanding only when the list has
            // items. A null list returns before m_states is resized, so the old states stay in
            // place.
            set
            {
                RequireRender = true;

                AllowExpand = value != null && value.Any();
                m_visibleActions = value;
                if (value == null)
                {
                    return;
                }

                m_states = new eActionState[m_visibleActions.Count];

                foreach (DnDAction action in value)
                {
                    // An icon that is still loading registers a one-time callback that asks for a
                    // redraw, so the button does not stay blank once the image arrives.
                    if (!action.IconTexture.IsLoaded)
                    {
                        action.IconTexture.GetActualTexture().ImageRef.OnLoad.DoOnce(_image => RequireRender = true);
                    }
                }
            }
        }

        public bool AllowEmpty { get; set; }
        /// <summary>
        /// The full list this category owns. Drops add to it and FindActions searches it, while
        /// drawing and hit-testing use VisibleActions, which the constructor fills as a separate
        /// copy.
        /// </summary>
        public IList<DnDAction> AllActions { get; private set; }

        private readonly ToolTip m_toolTip;

        private readonly DnDToolbox m_toolbox;
        private readonly bool m_allowAddByDrop;

        [CSS("icon_margin", "the margin from the action icon to the edges of the button", eCSSMode.Style)]
        public int IconMargin { get; set; }

        private int m_actionsPerRow;

        public readonly string Name;

        /// <summary>
        /// The width used for the last layout. UpdateHeight skips the recomputation while this is
        /// unchanged, unless it is forced.
        /// </summary>
        private float m_lastContainerWidth;

        public DnDCategoryRenderer(DnDToolbox _toolbox, string _name, IList<DnDAction> _actions, bool _allowAddByDrop)
        {
            m_mouseFocusIndex = INVALID;

            StyleName = "dnd_category";
            OnRender.DoEveryTime(RenderCategory);
            OnMouseOver.DoEveryTime(MouseOverCategory);
            OnMouseDown.DoEveryTime(MouseDownCategory);
            // A press on the header selects this category directly, without the loading and
            // read-only checks that MouseDownCategory applies.
            OnHeaderMouseDown.DoEveryTime((a, b, c) => m_toolbox.SelectedSection = this);
            OnMouseUp.DoEveryTime(MouseUpCategory);
            OnLeave.DoEveryTime(MouseLeaveCategory);
            OnDragRender.DoEveryTime(DragRenderCategory);
            OnBeginDrag.DoEveryTime(DragBegin);
            OnMouseLeftDoubleClick.DoEveryTime(MouseDoubleClick);
            // Slow and fast double-clicks run the same handler.
            OnMouseSlowLeftDoubleClick.DoEveryTime(MouseDoubleClick);

            AllowDrag = true;
            DragReceiveEvents = true;

            ToggleCollapseCategory(false);

            m_toolTip = new ToolTip();
            m_toolTip.StyleName = "dnd_toolbox_action_tooltip";

            Name = LocalisationCaption = _name;
            AllActions = _actions;
            m_toolbox = _toolbox;
            // Keeps the selected-style highlight in step with the toolbox's selected section.
            m_toolbox.OnSelectedSectionChange.DoEveryTime(SelectedSection_Change);
            m_allowAddByDrop = _allowAddByDrop;
            // A copy, so later changes to AllActions do not show in the grid until VisibleActions
            // is assigned again.
            VisibleActions = new List<DnDAction>(_actions);

            // The drop handlers are attached only when adding by drop is allowed.
            // Category_AcceptDragAction checks the same flag as well.
            if (m_allowAddByDrop)
            {
                OnWillAcceptDragGadget.DoEveryTime(Category_AcceptDragAction);
                OnPreviewDropTarget.DoEveryTime(Category_EnsureDropTarget);
                OnGadgetDropped.DoEveryTime(Category_ActionDropped);
            }

            // The shared background frame may still be loading. Each instance asks for its own
            // redraw when the frame arrives.
            if (!m_bg.Frame.FrameTexture.IsLoaded)
            {
                m_bg.Frame.FrameTexture.GetActualTexture().ImageRef.OnLoad.DoOnce(_image => RequireRender = true);
            }
        }

        private void SelectedSection_Change(DnDCategoryRenderer _section)
        {
            StyleName = this == _section ? "dnd_category_selected" : "dnd_category";
        }

        /// <summary>
        /// Looks up each dragged qualified name in the toolbox's action list for the current mode
        /// and appends the match if this category does not hold it yet. For example, dragging A and
        /// B when B is already present adds only A. Names with no match are skipped. Emptying the
        /// shared array afterwards stops any other target from placing the same actions.
        /// </summary>
        private void Category_ActionDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            foreach (var actionName in DnDWorkspace.DragActions)
            {
                DnDAction newAction =
                    DnDToolbox.AllActions[m_toolbox.Mode].FirstOrDefault(_a => _a.QualifiedName == actionName);

                if (newAction != null && !AllActions.Contains(newAction))
                {
                    AllActions.Add(newAction);
                }
            }

            DnDWorkspace.DragActions = new string[] { };
        }

        /// <summary>
        /// Returning this claims the category as the drop target; returning null declines it.
        /// </summary>
        private GUIBase Category_EnsureDropTarget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            if (!Category_AcceptDragAction(_draggadgets, _mousex, _mousey))
            {
                return null;
            }

            return this;
        }

        /// <summary>
        /// Acceptance ignores which gadgets are dragged and where the mouse is. It needs only that
        /// drops are allowed and that at least one action name is pending.
        /// </summary>
        private bool Category_AcceptDragAction(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            if (!m_allowAddByDrop)
            {
                return false;
            }

            string[] draggedActions = DnDWorkspace.DragActions;
            return draggedActions != null && draggedActions.Length > 0;
        }

        /// <summary>
        /// Draws the focused action at the drag content area while one of this category's buttons
        /// is being dragged. It also scrolls the toolbox when the mouse is near an edge.
        /// </summary>
        private void DragRenderCategory(TimeSpan _deltatime, rect _contentarea, GUIBase _dropTargetGadget)
        {
            if (!m_dragging)
            {
                return;
            }

            if (m_mouseFocusIndex == INVALID ||
                VisibleActions.Count <= m_mouseFocusIndex ||
                m_mouseFocusIndex < 0)
            {
                return;
            }

            // The preview is suppressed only when a hovered workspace sits on the desktop under
            // the mouse and the toolbox is floating or the tab holding this category is pressed.
            // In every other case the code falls through to drawing.
            foreach (var module in DnDModule.Modules)
            {
                DnDWorkspace window = module.Workspace;

                if (WindowManager.MouseIsOverGadget(window, SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY))
                {
                    int desktopid = m_toolbox.Module.Package.WindowManager.FindContainingDesktop(window);
                    TabItem item = m_toolbox.Module.Package.WindowManager.FindContainingWorkspace(this);

                    if (desktopid >= 0 &&
                        desktopid == WindowManager.MouseOverDesktopID &&
                        (m_toolbox.IsFloating || (item != null && item.Pressed)))
                    {
                        // dragging action over the window using it as a window to drag from.
                        // do NOT indicate that it could be placed because it can't.
                        return;
                    }
                }
            }

            DnDAction dndaction = VisibleActions[m_mouseFocusIndex];
            // The preview is sized from MaxActionSize, not from the ActualActionSize the grid
            // uses.
            float actualActionSize = DnDModule.Preferences.MaxActionSize;

            rect _actionrect = new rect(_contentarea.x, _contentarea.y, actualActionSize, actualActionSize);
            // The preview always uses the Normal state, whatever the button's state in the grid
            // is.
            RenderActionBackground(_deltatime, _actionrect, eActionState.Normal, dndaction.Styling.Color);

            rect _iconrect = new rect(_contentarea.x + IconMargin, _contentarea.y + IconMargin, actualActionSize - IconMargin * 2, actualActionSize - IconMargin * 2);
            Scene.DrawTexturedQuadRegion(dndaction.IconTexture, _iconrect, new rect(0, 0, dndaction.IconTexture.width, dndaction.IconTexture.height));

            // ScrollDown is tried only when ScrollUp returns false.
            if (!m_toolbox.ScrollUp(new point(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY)))
            {
                m_toolbox.ScrollDown(new point(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY));
            }
        }

        /// <summary>
        /// Ends any drag. A release outside every action can still open an empty context menu on
        /// right-click.
        /// </summary>
        private void MouseUpCategory(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_dragging = false;

            if (m_mouseFocusIndex == INVALID || m_states.Length <= m_mouseFocusIndex || m_mouseFocusIndex < 0)
            {
                // The right button is read from the system flags, and a release that includes the
                // middle button is ignored.
                if (SysFlags.HasFlag(eSystemFlags.Mouse_Right) && !_buttons.HasFlag(eMouseButtons.Middle))
                {
                    m_toolbox.ShowContextMenu(null);
                }
                return;
            }

            RequireRender = true;
            m_states[m_mouseFocusIndex] = eActionState.Normal;

            // The clear is deferred to after input rather than done here, so handlers that run
            // later in this input pass still see the names.
            WindowManager.OnPostInput.DoOnce(() =>
            {
                // the mouse could potentially be hovering over the workspace where you want to put it.
                // in that case, we need to dump the memory of the drag operation as or it will place the action
                DnDWorkspace.DragActions = new string[] { };
            });

            if (SysFlags.HasFlag(eSystemFlags.Mouse_Right) && !_buttons.HasFlag(eMouseButtons.Middle))
            {
                // Opens the context menu for the action under the mouse.
                m_toolbox.ShowContextMenu(VisibleActions[m_mouseFocusIndex]);
            }
        }

        /// <summary>
        /// Only resets the pressed button to Normal. The dragged name was already published by
        /// MouseDownCategory, and a read-only workspace or a missing focus leaves everything as it
        /// is.
        /// </summary>
        private void DragBegin(List<GUIBase> _draggadgets)
        {
            if (m_toolbox.Module.Workspace.ReadOnly)
            {
                return;
            }

            if (m_mouseFocusIndex == INVALID ||
                VisibleActions.Count <= m_mouseFocusIndex ||
                m_mouseFocusIndex < 0)
            {
                return;
            }

            m_states[m_mouseFocusIndex] = eActionState.Normal;
            RequireRender = true;
        }

        /// <summary>
        /// Any button press selects the category, unless the module is loading or read-only. Only a
        /// left press on an action goes further: it marks the button Active, hides the tooltip and
        /// publishes that action's single qualified name as the drag payload.
        /// </summary>
        private void MouseDownCategory(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_toolbox.Module.IsLoading || m_toolbox.Module.Workspace.ReadOnly)
            {
                return;
            }

            m_toolbox.SelectedSection = this;

            if (!_buttons.HasFlag(eMouseButtons.Left))
            {
                return;
            }

            if (m_mouseFocusIndex == INVALID ||
                VisibleActions.Count <= m_mouseFocusIndex ||
                m_mouseFocusIndex < 0)
            {
                return;
            }

            m_dragging = true;
            RequireRender = true;
            m_toolTip.DeactivateToolTip(true);
            m_states[m_mouseFocusIndex] = eActionState.Active;
            DnDWorkspace.DragActions = new [] { VisibleActions[m_mouseFocusIndex].QualifiedName };
        }

        /// <summary>
        /// Appends the focused action at the selection in the associated workspace instead of
        /// dragging it. Clearing DragActions afterwards discards the name that the preceding press
        /// had published.
        /// </summary>
        private void MouseDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_toolbox.Module.IsLoading || m_toolbox.Module.Workspace.ReadOnly)
            {
                return;
            }

            if (m_mouseFocusIndex == INVALID ||
                VisibleActions.Count <= m_mouseFocusIndex ||
                m_mouseFocusIndex < 0)
            {
                return;
            }

            if (m_toolbox.AssociatedWorkspace is null)
            {
                return;
            }

            RequireRender = true;

            m_states[m_mouseFocusIndex] = eActionState.Active;

            m_toolbox.AssociatedWorkspace.AppendActionAtSelected(new[] { VisibleActions[m_mouseFocusIndex].QualifiedName });
            DnDWorkspace.DragActions = new string[] { };
        }

        /// <summary>
        /// Returns whether the height changed. The usable width leaves out the shared icon's right
        /// margin. When that width is unchanged the method returns false, so a change in collapse
        /// state alone is picked up only when _force is true.
        /// </summary>
        public override bool UpdateHeight(bool _force = false)
        {
            float renderRectW = RelativeClipRect.w;
            if (m_bg.MarginRight is not null)
            {
                renderRectW -= m_bg.MarginRight.value;
            }

            if (m_lastContainerWidth == renderRectW && !_force)
            {
                return false;
            }

            m_lastContainerWidth = renderRectW;

            float prevHeight = Height.value;
            bool hasActions = VisibleActions is not null && VisibleActions.Any();
            // With no actions and AllowEmpty off, the category shrinks to zero height and is
            // disabled. Otherwise its height is the header plus the action grid.
            if (!AllowEmpty && !hasActions)
            {
                RequestDisabled = true;

                if (Height is null || Height.value != 0)
                {
                    Height = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
                }
            }
            else
            {
                float newHeight = HeaderHeight.value + GetActionListHeight(m_lastContainerWidth);

                if (Height is null || Height.value != newHeight)
                {
                    Height = new GUIAlignmentInput(newHeight, eGUIAlignmentMode.Pixel, false);
                }

                RequestDisabled = false;
            }

            return prevHeight != Height.value;
        }

        /// <summary>
        /// Height is rows times (action size plus the background's top and bottom margins), plus
        /// the category's own top and bottom margins. For example, 10 actions at 4 per row need
        /// ceil(2.5) = 3 rows; with size 32 and margins of 2 each, that is 3 × 36 = 108. A
        /// collapsed or empty category returns 0 before m_actionsPerRow is updated.
        /// </summary>
        private float GetActionListHeight(float _containerWidth)
        {
            if (IsCollapsed)
            {
                return 0;
            }

            if (VisibleActions.Count == 0)
            {
                return 0;
            }

            m_actionsPerRow = GetActionsPerRow(_containerWidth);
            if (m_actionsPerRow == 0)
            {
                return 0;
            }

            float actualActionsize = DnDModule.DnDPreferences.ActualActionSize;

            if (m_bg.MarginTop is not null)
            {
                actualActionsize += m_bg.MarginTop.value;
            }

            if (m_bg.MarginBottom is not null)
            {
                actualActionsize += m_bg.MarginBottom.value;
            }

            // When the per-row count equals the action count, the special case gives 1 row, which
            // the ceiling would also give.
            float height = (m_actionsPerRow == VisibleActions.Count
                                ? 1
                                : (int)Math.Ceiling(
                                    (float)VisibleActions.Count / m_actionsPerRow))
                                * actualActionsize;

            if (MarginTop is not null)
            {
                height += MarginTop.value;
            }

            if (MarginBottom is not null)
            {
                height += MarginBottom.value;
            }

            return height;
        }

        /// <summary>
        /// Counts how many whole cells of action size plus left and right margins fit across the
        /// width. For example, a width of 150 with size 32 and margins of 2 gives 150 / 36 = 4.16,
        /// so 4. A width narrower than one cell gives 0.
        /// </summary>
        private static int GetActionsPerRow(float _containerWidth)
        {
            float actualActionsize = DnDModule.DnDPreferences.ActualActionSize;

            if (m_bg.MarginLeft is not null)
            {
                actualActionsize += m_bg.MarginLeft.value;
            }

            if (m_bg.MarginRight is not null)
            {
                actualActionsize += m_bg.MarginRight.value;
            }

            return (int)(_containerWidth / actualActionsize);
        }

        /// <summary>
        /// While dragging, the pressed button keeps its Active state even though the mouse has left
        /// the category. The tooltip is hidden in every case.
        /// </summary>
        private void MouseLeaveCategory(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!m_dragging && m_mouseFocusIndex != INVALID && m_states.Length > m_mouseFocusIndex)
            {
                m_states[m_mouseFocusIndex] = eActionState.Normal;
                RequireRender = true;
                m_mouseFocusIndex = INVALID;
            }

            m_toolTip.DeactivateToolTip(true);
        }

        /// <summary>
        /// Hit-tests the same layout that RenderCategory draws. Each cell steps right by the left
        /// margin before it and by size plus right margin after it, and each row steps down in the
        /// same way using the top and bottom margins.
        /// </summary>
        private void MouseOverCategory(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_dragging || VisibleActions.Count == 0 || m_actionsPerRow <= 0)
            {
                return;
            }

            float prepaddingx = 0;
            float postpaddingx = 0;

            float prepaddingy = 0;
            float postpaddingy = 0;

            if (m_bg.MarginLeft is not null)
            {
                prepaddingx = m_bg.MarginLeft.value;
            }

            if (m_bg.MarginTop is not null)
            {
                prepaddingy += m_bg.MarginTop.value;
            }

            if (m_bg.MarginRight is not null)
            {
                postpaddingx = m_bg.MarginRight.value;
            }

            if (m_bg.MarginBottom is not null)
            {
                postpaddingy += m_bg.MarginBottom.value;
            }

            int actionCount = VisibleActions.Count;
            // This can count one row more than needed: 8 actions at 4 per row gives 3 rows. The
            // loop stops early once the index reaches the action count, so here it exits after the
            // second row.
            int rows = m_actionsPerRow == actionCount ? 1 : actionCount / m_actionsPerRow + 1;

            float actionwidth = DnDModule.DnDPreferences.ActualActionSize + postpaddingx;
            float totalActionwidth = actionwidth;

            float actionheight = DnDModule.DnDPreferences.ActualActionSize + postpaddingy;
            float totalActionheight = actionheight;

            float iconheight = 0.0f;

            if (MarginBottom is not null)
            {
                iconheight = MarginBottom.value;
            }
                        
            // The grid begins below the header, offset further by the category's bottom margin.
            rect renderRect = new rect(
                RelativeContentRect.x,
                RelativeContentRect.y + HeaderHeight.value + iconheight,
                DnDModule.DnDPreferences.ActualActionSize, DnDModule.DnDPreferences.ActualActionSize);

            point mousePoint = new point(_mousex, _mousey);
            bool found = false;
            for (int i = 0; i < rows; ++i)
            {
                renderRect.x = RelativeContentRect.x;
                renderRect.y += prepaddingy;
                int j;
                for (j = 0; j < m_actionsPerRow; ++j)
                {
                    if (j + i * m_actionsPerRow >= actionCount)
                    {
                        break;
                    }

                    renderRect.x += prepaddingx;

                    if (!found && renderRect.Contains(mousePoint))
                    {
                        // Focus and tooltip change only when the mouse enters a different cell, so
                        // small moves within the same button do not reactivate the tooltip.
                        if (m_mouseFocusIndex != j + i * m_actionsPerRow)
                        {
                            m_states[j + i * m_actionsPerRow] = eActionState.Hover;
                            m_mouseFocusIndex = j + i * m_actionsPerRow;
                            RequireRender = true;
                            m_toolTip.LocalisationCaption = VisibleActions[j + i * m_actionsPerRow].Name;
                            m_toolTip.LocalisationDescription = VisibleActions[j + i * m_actionsPerRow].Description;
                            m_toolTip.ActivateToolTip();
                        }
                        found = true;
                    }
                    else
                    {
                        // Every cell that is not hit is reset to Normal. A redraw is requested
                        // only when a state actually changes.
                        if (m_states[j + i * m_actionsPerRow] != eActionState.Normal)
                        {
                            m_states[j + i * m_actionsPerRow] = eActionState.Normal;
                            RequireRender = true;
                        }
                    }

                    renderRect.x += totalActionwidth;
                }

                if (j + i * m_actionsPerRow >= actionCount)
                {
                    break;
                }

                renderRect.y += totalActionheight;
            }

            // A miss means the mouse is over the header or a gap. Focus and the tooltip are
            // cleared, and the loop has already reset all the states.
            if (!found)
            {
                m_mouseFocusIndex = INVALID;
                m_toolTip.DeactivateToolTip(true);
            }
        }

        /// <summary>
        /// Draws in two passes, all backgrounds first and then all icons, so icons always sit on
        /// top. It draws nothing for a zero width, a collapsed or empty category, or zero actions
        /// per row.
        /// </summary>
        private void RenderCategory(TimeSpan _deltatime, rect _contentarea)
        {
            if (_contentarea.w == 0)
            {
                return;
            }

            if (IsCollapsed || VisibleActions.Count == 0 || m_actionsPerRow <= 0)
            {
                return;
            }

            float prepaddingx = 0;
            float postpaddingx = 0;
            float prepaddingy = 0;
            float postpaddingy = 0;

            if (m_bg.MarginLeft is not null)
            {
                prepaddingx = m_bg.MarginLeft.value;
            }

            if (m_bg.MarginTop is not null)
            {
                prepaddingy += m_bg.MarginTop.value;
            }

            if (m_bg.MarginRight is not null)
            {
                postpaddingx = m_bg.MarginRight.value;
            }

            if (m_bg.MarginBottom is not null)
            {
                postpaddingy += m_bg.MarginBottom.value;
            }

            int actionCount = VisibleActions.Count;
            int rows = m_actionsPerRow == actionCount ? 1 : actionCount / m_actionsPerRow + 1;

            float actionwidth = DnDModule.DnDPreferences.ActualActionSize + postpaddingx;
            float totalActionwidth = actionwidth;

            float actionheight = DnDModule.DnDPreferences.ActualActionSize + postpaddingy;
            float totalActionheight = actionheight;

            float iconheight = 0.0f;
            if (MarginBottom is not null)
            {
                iconheight = MarginBottom.value;
            }

            rect renderRect = new rect(_contentarea.x, _contentarea.y + HeaderHeight.value + iconheight,
                DnDModule.DnDPreferences.ActualActionSize, DnDModule.DnDPreferences.ActualActionSize);

            //Background

            for (int i = 0; i < rows; ++i)
            {
                renderRect.x = _contentarea.x;
                renderRect.y += prepaddingy;
                int j;
                for (j = 0; j < m_actionsPerRow; ++j)
                {
                    if (j + i * m_actionsPerRow >= actionCount)
                    {
                        break;
                    }

                    renderRect.x += prepaddingx;

                    // The bounds check falls back to Normal in case m_states is shorter than the
                    // visible list.
                    RenderActionBackground(_deltatime, renderRect,
                        j + i * m_actionsPerRow < m_states.Length
                            ? m_states[j + i * m_actionsPerRow]
                            : eActionState.Normal,
                        VisibleActions[j + i * m_actionsPerRow].Styling.Color);                    

                    renderRect.x += totalActionwidth;
                }

                if (j + i * m_actionsPerRow >= actionCount)
                {
                    break;
                }

                renderRect.y += totalActionheight;
            }

            //Icon Rendering

            renderRect = new rect(_contentarea.x + IconMargin, _contentarea.y + HeaderHeight.value + iconheight + IconMargin,
                DnDModule.DnDPreferences.ActualActionSize - IconMargin * 2, DnDModule.DnDPreferences.ActualActionSize - IconMargin * 2);

            // The icon rectangles are inset by IconMargin on every side. For example, size 32 with
            // a margin of 4 gives a 24 by 24 icon placed 4 pixels in from the cell's corner.
            for (int i = 0; i < rows; ++i)
            {
                renderRect.x = _contentarea.x + IconMargin;
                renderRect.y += prepaddingy;
                int j;
                for (j = 0; j < m_actionsPerRow; ++j)
                {
                    if (j + i * m_actionsPerRow >= actionCount)
                    {
                        break;
                    }

                    if (i * m_actionsPerRow + j >= VisibleActions.Count) {
                        renderRect.x += prepaddingx + totalActionwidth;
                        continue;
                    }

                    DnDAction _action = VisibleActions[i * m_actionsPerRow + j];
                    

                    renderRect.x += prepaddingx;
                    Scene.DrawTexturedQuadRegion(_action.IconTexture, renderRect,
                        new rect(0, 0, _action.IconTexture.width, _action.IconTexture.height));
                    renderRect.x += totalActionwidth;
                }

                if (j + i * m_actionsPerRow >= actionCount)
                {
                    break;
                }

                renderRect.y += totalActionheight;
            }
        }

        /// <summary>
        /// Because both icons are shared, their state is set right before each draw. The outline is
        /// drawn first, then the fill on top, tinted with the action colour at 75% of its alpha; an
        /// alpha of 1.0 becomes 0.75.
        /// </summary>
        private void RenderActionBackground(TimeSpan _deltatime, rect _contentarea, eActionState _state, Colour _color)
        {            
            m_bg.SetState(_state);
            m_bgOutline.SetState(_state);

            m_bgOutline.RenderContent(_deltatime, _contentarea);
            m_bg.ContentColour = new Colour(_color.redf, _color.greenf, _color.bluef, _color.alphaf * 0.75f);
            m_bg.RenderContent(_deltatime, _contentarea);
        }

        /// <summary>
        /// LINQ's Where is deferred, so the result reflects AllActions as it stands when the caller
        /// enumerates it.
        /// </summary>
        public IEnumerable<DnDAction> FindActions(Func<DnDAction, bool> _criteria)
        {
            return AllActions.Where(_criteria);
        }
    }
}
