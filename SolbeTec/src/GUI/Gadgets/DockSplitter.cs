/*
 * Implements a grid splitter that collapses the panel on one side to a minimum size and expands it
 * back when clicked without moving the pointer. GetSplitterInfo finds the layout entry the anchor
 * controls and the opposite entry that takes the remaining space. Collapse saves the controlled
 * entry in m_restore, and Expand writes it back. The collapsed flag and the anchor together pick
 * the icon's style name. Rendering replaces the base content drawing with a frame or quad that
 * switches to the mouse-over style.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets;

public class DockSplitter : GridSplitter
{
    protected readonly Image m_image = new Image { StyleName = "dock_splitter_image" };

    /// <summary>
    /// Pointer position of a pending left press; null when no press is pending or when the pointer
    /// has since moved on both axes.
    /// </summary>
    private point m_mousedownpos;
    /// <summary>
    /// Layout entry that Expand gives back to the controlled cell; Collapse sets it, as does each
    /// press while expanded, and Expand does nothing while it is null.
    /// </summary>
    public GridLayout m_restore;

    private string m_collapsedstyle = "dock_splitter_image_collapsed";
    private string m_expandedstyle = "dock_splitter_image_expanded";
    private eDockSplitterAnchor m_anchor;
    private bool m_isCollapsed;

    public DockSplitter(eGUIDirection _direction, string _type = "dock_splitter")
        : base(_direction, _type)
    {
        MouseOver = new GUIStyle { StyleName = "dock_splitter_mouse_over" };

        Anchor = eDockSplitterAnchor.Last;

        StyleName = "dock_splitter";

        // The icon does not handle mouse events itself; the splitter's press, move and release
        // handlers do the toggling.
        m_image.HandleMouseEvents = false;
        AddChildGadget(m_image, -1);

        // Removes the base content renderer so that only DockSplitter_RenderContent draws the
        // splitter body.
        OnRender.Remove(RenderContent);

        OnClientRender.DoEveryTime(DockSplitter_RenderContent);

        // These handlers keep IsCollapsed in step whenever the events are raised; when Collapse or
        // Expand raises them, the flag is already set and nothing changes.
        OnSplitterCollapsedPanel.DoEveryTime(DockSplitter_OnCollapse);
        OnSplitterExpandedPanel.DoEveryTime(DockSplitter_OnExpand);

        OnMouseMove.DoEveryTime(DockSplitter_OnMouseMove);
        OnMouseDown.DoEveryTime(DockSplitter_OnMouseDown);
        OnMouseUp.DoEveryTime(DockSplitter_OnMouseUp);
    }

    [CSSFlags(eCSSFlags.StyleNameRecurse)]
    public GUIStyle MouseOver { get; private set; }

    [CSS("mouse_over_style", "Style name applied to splitter when the mouse is over", eCSSMode.Style)]
    public string MouseOver_StyleName { get { return MouseOver.StyleName; } set { MouseOver.StyleName = value; } }

    [CSS("icon_collapsed_style", "Style applied to icon when collapsed", eCSSMode.Style)]
    public string IconCollapsedStyle
    {
        get { return m_collapsedstyle; }

        set
        {
            m_collapsedstyle = value;

            // The icon is refreshed only when the style being replaced is the one currently shown.
            if (IsCollapsed)
            {
                UpdateIconStyle();
            }
        }
    }

    [CSS("icon_expanded_style", "Style applied to icon when expanded", eCSSMode.Style)]
    public string IconExpandedStyle
    {
        get { return m_expandedstyle; }

        set
        {
            m_expandedstyle = value;

            if (IsCollapsed == false)
            {
                UpdateIconStyle();
            }
        }
    }

    [CSS("splitter_anchor", "the splitter anchor", eCSSMode.Style)]
    public eDockSplitterAnchor Anchor
    {
        get { return m_anchor; }

        set
        {
            // Unchanged values are ignored, which avoids a needless restyle and re-render.
            if (m_anchor != value)
            {
                m_anchor = value;
                UpdateIconStyle();
            }
        }
    }

    public bool IsCollapsed
    {
        get { return m_isCollapsed; }

        private set
        {
            if (m_isCollapsed != value)
            {
                m_isCollapsed = value;
                UpdateIconStyle();
            }
        }
    }

    public override void Destroy()
    {
        // The mouse-over style is created by the constructor, so the splitter destroys it before
        // the base cleanup runs.
        MouseOver.Destroy();
        base.Destroy();
    }

    // Expands a collapsed splitter to its previous size.
    public void Expand()
    {
        // Does nothing when already expanded, when not attached to a grid, or when no size has
        // been stored in m_restore.
        if (IsCollapsed)
        {
            Grid grid = Grid;

            if (grid != null) // Not sure what else to do if there's no parent.
            {
                if (m_restore != null) // Need to have stored a state to restore to.
                {
                    GetSplitterInfo(grid, out GridLayout[] layout, out int control, out int opposing);

                    layout[control] = m_restore;
                    // The opposing entry takes all the remaining space, so it shrinks back as the
                    // controlled entry regains its stored size.
                    layout[opposing] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);

                    // The flag is set before the events fire so listeners see the new state; the
                    // event argument is true when the anchor is First.
                    IsCollapsed = false;

                    grid.DirtyLayout();

                    if (OnSplitterMoved.HasListeners)
                    {
                        OnSplitterMoved.Throw();
                    }

                    if (OnSplitterExpandedPanel.HasListeners)
                    {
                        OnSplitterExpandedPanel.Throw(m_anchor == eDockSplitterAnchor.First);
                    }
                }
            }
        }
    }

    // Collapses the splitter, remembering its current size.
    public void Collapse()
    {
        if (IsCollapsed == false)
        {
            Grid grid = Grid;

            if (grid != null) // Not sure what else to do if there's no parent.
            {
                GetSplitterInfo(grid, out GridLayout[] layout, out int control, out int opposing);

                // The controlled entry is saved before it is overwritten, so Expand can put back
                // this exact layout entry.
                m_restore = layout[control];

                // Uses MinSplitterSize when it is set, otherwise zero native pixels.
                layout[control] = (MinSplitterSize != null) ? new GridLayout(MinSplitterSize) : GridLayout.NativePixels(0.0f);
                layout[opposing] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);

                IsCollapsed = true;

                grid.DirtyLayout();

                if (OnSplitterMoved.HasListeners)
                {
                    OnSplitterMoved.Throw();
                }

                if (OnSplitterCollapsedPanel.HasListeners)
                {
                    OnSplitterCollapsedPanel.Throw(m_anchor == eDockSplitterAnchor.First);
                }
            }
        }
    }

    protected void DockSplitter_RenderContent(TimeSpan _delta, rect _contentArea)
    {
        GUIFrame frame = Frame;
        Colour colour = ContentColour;

        // While m_cursorID is non-negative and the mouse-over style has a valid frame, the
        // mouse-over frame and colour replace the normal ones.
        if (m_cursorID >= 0 && MouseOver.Frame.Valid)
        {
            frame = MouseOver.Frame;
            colour = MouseOver.ContentColour;
        }

        // A null or fully transparent colour draws nothing; otherwise a valid frame is drawn
        // scaled by DPIPixelToScreenConversion, or a plain quad fills the content area.
        if (colour != null && colour.alpha != 0)
        {
            if (frame.Valid)
            {
                frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, colour, DPIPixelToScreenConversion);
            }
            else
            {
                Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, colour);
            }
        }
    }

    private void DockSplitter_OnCollapse(bool _first)
    {
        // Reacts only when the reported side matches this splitter's anchor; for example, a true
        // argument updates a First-anchored splitter but not a Last-anchored one.
        if (_first == (Anchor == eDockSplitterAnchor.First))
        {
            IsCollapsed = true;
        }
    }

    private void DockSplitter_OnExpand(bool _first)
    {
        if (_first == (Anchor == eDockSplitterAnchor.First))
        {
            IsCollapsed = false;
        }
    }

    private void DockSplitter_OnMouseDown(float _mx, float _my, eMouseButtons _buttons)
    {
        if (_buttons.HasFlag(eMouseButtons.Left))
        {
            // Skips the press when SysFlags already records the left button as held, and records a
            // pending press only once.
            if (SysFlags.HasFlag(eSystemFlags.Mouse_Left) == false)
            {
                if (m_mousedownpos == null)
                {
                    m_mousedownpos = new point(_mx, _my);

                    if (m_isCollapsed == false)
                    {
                        // While expanded, records the controlled entry's size as it was when
                        // pressed.
                        StoreRestoreState();
                    }
                }
            }
        }
    }

    private void DockSplitter_OnMouseMove(float _mx, float _my, eMouseButtons _buttons)
    {
        if (_buttons.HasFlag(eMouseButtons.Left) && m_mousedownpos != null)
        {
            // A move that changes both coordinates cancels the pending click; a move along only
            // one axis keeps it pending.
            if ((m_mousedownpos.x != _mx) && (m_mousedownpos.y != _my))
            {
                m_mousedownpos = null;
            }
        }
    }

    private void DockSplitter_OnMouseUp(float _mx, float _my, eMouseButtons _buttons)
    {
        if (_buttons.HasFlag(eMouseButtons.Left) == false && m_mousedownpos != null)
        {
            // Toggles only when released exactly where pressed, e.g. a press and release at (10,
            // 4) collapses an expanded splitter; the pending press is cleared either way.
            if (m_mousedownpos.x == _mx && m_mousedownpos.y == _my)
            {
                if (m_isCollapsed)
                {
                    Expand();
                }
                else
                {
                    Collapse();
                }
            }

            m_mousedownpos = null;
        }
    }

    private void StoreRestoreState()
    {
        Grid grid = Grid;

        if (grid != null)
        {
            GetSplitterInfo(grid, out GridLayout[] layout, out int control, out _);

            m_restore = layout[control];
        }
    }

    /// <summary>
    /// Horizontal splitters use the column layout and the x grid position, vertical ones use the
    /// row layout and y. At position 2, an anchor of First controls entry 1 and opposes entry 2,
    /// while Last controls 2 and opposes 1.
    /// </summary>
    private void GetSplitterInfo(Grid _grid, out GridLayout[] _layout, out int _control, out int _opposing)
    {
        int position;
        ipoint splitterloc = _grid.SplitterGridLocation(this);

        if (SplitterDirection == eGUIDirection.Horizontal)
        {
            _layout = _grid.GridColumnLayout;
            position = splitterloc.x;
        }
        else
        {
            _layout = _grid.GridRowLayout;
            position = splitterloc.y;
        }

        if (Anchor == eDockSplitterAnchor.First)
        {
            _control = position - 1;
            _opposing = position;
        }
        else
        {
            _control = position;
            _opposing = position - 1;
        }
    }

    private void UpdateIconStyle()
    {
        // For example, expanded with anchor Last and the default style gives
        // dock_splitter_image_expanded_last; RequireRender then asks for a redraw.
        string iconstyle = IsCollapsed ? IconCollapsedStyle : IconExpandedStyle;

        iconstyle += Anchor == eDockSplitterAnchor.First ? "_first" : "_last";

        m_image.StyleName = iconstyle;
        RequireRender = true;
    }

    public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        XmlElement basenode = SaveAttributes(_parentNode, _parentDocument);

        LayoutManager.SaveContents(this, basenode, _parentDocument, new List<GUIBase> { m_image });

        return basenode;
    }

    protected override XmlElement SaveAttributes(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        XmlElement basenode = base.SaveAttributes(_parentNode, _parentDocument);

        // Stores the anchor as its enum name under the same key that the Anchor CSS attribute
        // uses.
        basenode.SetAttribute("splitter_anchor", Anchor.ToString());

        return basenode;
    }
}
