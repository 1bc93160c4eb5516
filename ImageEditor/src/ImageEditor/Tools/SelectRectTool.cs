/*
 * Handles a rectangle-drag selection tool. It is mouse driven: down records the start corner,
 * moves update the end corner, and up turns the normalised rectangle into a selection-mask edit.
 * The selection mode comes from ToolUtils.GetSelectionMode on release. Hovering over an existing
 * selection in Replace mode switches to pan mode, where the same down/move sequence drags the
 * selection instead. While dragging outside pan mode, OnGuiRender draws a marching-ants outline,
 * and GetInfoMessage reports the live width and height.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools;

[ImageTool(70, ImageToolAttribute.eCategory.SELECTION, "SelectRect")]
internal class SelectRectTool : BaseTool
{
    /// <summary>
    /// Drag anchor in image coordinates; m_endPos follows the pointer, and GetSelectionRect orders
    /// the two corners.
    /// </summary>
    private point m_startPos;

    private point m_endPos;

    /// <summary>
    /// True between a handled button down and its button up; gates the live outline, the size
    /// message and the end-corner updates.
    /// </summary>
    private bool m_bInputDown;

    /// <summary>
    /// Set when this tool has written a selection since activation; lets a plain click in Replace
    /// mode cancel that selection instead of making a tiny one.
    /// </summary>
    private bool m_hasSelection;

    /// <summary>
    /// Decided only while no button is held, so a drag keeps the mode it started in.
    /// </summary>
    private bool m_bPanMode;

    /// <summary>
    /// Phase of the outline animation, kept in [0, 1) by OnGuiRender.
    /// </summary>
    private float m_timer;

    protected override string HotkeyName => "Select Rect Tool";

    public override string LocalisedName => "ImageEditor_Tool_RectangleSelect";

    public override string IconFile => "icon_IE_rectangle_select.png";

    public override string ToolCursor => "NEW_rectselect";

    public override bool DisablePinchToZoomOnUse => true;

    /// <summary>
    /// While dragging, returns the size message with width and height arguments. Otherwise returns
    /// the hint message with the add/remove hotkey captions, using empty strings for a hotkey that
    /// cannot be found.
    /// </summary>
    public override string GetInfoMessage(ref string[] _retLocArgs)
    {
        if (m_bInputDown)
        {
            irect selectionRect = GetSelectionRect();
            _retLocArgs = new string[2]
            {
                selectionRect.w.ToString(),
                selectionRect.h.ToString()
            };
            return "ImageEditor_Select_RectSize";
        }
        Hotkey addSelectionHotkey = KeyboardShortcutManager.GetHotkeyByName("Add Selection");
        Hotkey removeSelectionHotkey = KeyboardShortcutManager.GetHotkeyByName("Remove Selection");
        _retLocArgs = new string[2]
        {
            addSelectionHotkey?.Caption ?? string.Empty,
            removeSelectionHotkey?.Caption ?? string.Empty
        };
        return "ImageEditor_SelectRectTool_Info";
    }

    public override bool Activate(int _mode)
    {
        m_hasSelection = false;
        return false;
    }

    public override bool UsesBrush => false;

    public override bool ReadOnlyTool => true;

    public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
    {
        // A button index of -1 is ignored here and in MouseInputUp, so no drag state is started or
        // ended for it.
        if (-1 == _buttonIndex)
        {
            return null;
        }
        m_startPos = new point(_px, _py);
        // The end corner starts as a separate copy of the start, because MouseInputOver mutates
        // m_endPos in place and must not move m_startPos.
        m_endPos = m_startPos.Clone();
        m_bInputDown = true;
        if (m_bPanMode)
        {
            m_editor.PickupSelection(_px, _py);
        }
        OnBeginUse(this);
        return null;
    }

    public override EditResult MouseInputOver(float _px, float _py, object _params = null)
    {
        if (m_bInputDown)
        {
            m_endPos.x = _px;
            m_endPos.y = _py;
            if (m_bPanMode)
            {
                m_editor.MoveSelection(_px, _py);
            }
        }
        else
        {
            // Pan mode needs Replace mode (no add/remove hotkey held) and a pointer inside the
            // current selection; coordinates are floored to the pixel under the pointer.
            m_bPanMode = ToolUtils.GetSelectionMode() == eImageSelectionMode.Replace && m_editor.PointInSelection((int)Math.Floor(_px), (int)Math.Floor(_py));
        }
        m_editor.RequestCursor(m_bPanMode ? "cursor_pan" : ToolCursor);
        return null;
    }

    public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
    {
        if (-1 == _buttonIndex)
        {
            return null;
        }
        if (m_bInputDown)
        {
            if (!m_bPanMode)
            {
                eImageSelectionMode selectionMode = ToolUtils.GetSelectionMode();
                bool replaceMode = selectionMode == eImageSelectionMode.Replace;
                irect selectionRect = GetSelectionRect();
                // A click with almost no drag (width and height at most 1) in Replace mode clears
                // the selection this tool made, rather than selecting a single pixel.
                if (m_hasSelection && replaceMode && selectionRect.w <= 1 && selectionRect.h <= 1)
                {
                    m_editor.CancelCurrentSelection();
                    m_hasSelection = false;
                }
                else
                {
                    UpdateSelection(selectionRect, selectionMode);
                }
            }
            m_bInputDown = false;
        }
        OnEndUse(this);
        return null;
    }

    private void UpdateSelection(irect _r, eImageSelectionMode _selMode)
    {
        // The mask is requested with a flag that is true only in Replace mode. The region is
        // clamped to the mask size before filling, so a drag that runs off the image only touches
        // valid pixels. Subtract fills with 0, Add and Replace fill with 255, and the edit is
        // recorded in history.
        Bitmap8 bitmap8 = m_editor.RequestSelectionMask(_selMode == eImageSelectionMode.Replace);
        _r = ImageUtils.ClampRegion(_r, (int)bitmap8.Width, (int)bitmap8.Height, true);
        bitmap8.ClearRegion((byte)((_selMode == eImageSelectionMode.Subtract) ? 0 : 255), _r);
        m_hasSelection = true;
        m_editor.UpdateSelectionMask(_r, _bRecordHistory: true);
    }

    /// <summary>
    /// Orders the corners on each axis, then floors the low edges and ceils the high edges so every
    /// pixel the drag touched is covered. Here left/right hold the vertical extent. Example: start
    /// (3.4, 5.7) and end (1.2, 2.1) give x 1..4 and y 2..6.
    /// </summary>
    private irect GetSelectionRect()
    {
        float min;
        float max;
        if (m_startPos.x < m_endPos.x)
        {
            min = m_startPos.x;
            max = m_endPos.x;
        }
        else
        {
            min = m_endPos.x;
            max = m_startPos.x;
        }
        float left;
        float right;
        if (m_startPos.y < m_endPos.y)
        {
            left = m_startPos.y;
            right = m_endPos.y;
        }
        else
        {
            left = m_endPos.y;
            right = m_startPos.y;
        }
        return new irect((int)Math.Floor(min), (int)Math.Floor(left), (int)Math.Ceiling(max), (int)Math.Ceiling(right));
    }

    public override void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale)
    {
        if (m_bInputDown && !m_bPanMode)
        {
            irect selectionRect = GetSelectionRect();
            m_timer += (float)_deltatime.TotalSeconds;
            // Wraps the accumulated time into [0, 1). For example, 0.9 plus a 0.25 s frame becomes
            // 1.15, then 0.15, so the offset never grows without bound.
            m_timer -= (float)Math.Floor(m_timer);
            DrawOutlineRect(selectionRect.left, selectionRect.top, selectionRect.right, selectionRect.bottom, _scale);
        }
    }

    private void DrawOutlineRect(float x0, float y0, float x1, float y1, float _scale)
    {
        // The texture u coordinate advances with edge length times scale times 0.05, so the dash
        // spacing stays the same on screen at any zoom. For example, a 100-unit edge at scale 2
        // spans 10 u, and the timer-driven offset makes the dashes crawl.
        float uOffset = m_timer * 2f;
        float uPerUnit = _scale * 0.05f;
        float u = uOffset;
        float uVerticalStart = uOffset;
        float u2 = (x1 - x0) * uPerUnit + uOffset;
        float u3 = (y1 - y0) * uPerUnit + uOffset;
        Colour col = Colour.White;
        // A line list of 8 vertices gives the four edges as separate segments, each with its own u
        // range.
        PrimitiveBuilder<VertexFormatXYCUV> primitiveBuilder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.LineList, 8, "SelectRectTool::DrawLine").SetTexture1(m_editor.SelectionLineTexture);
        primitiveBuilder.AddXYCUV(x0, y0, col, u, 0f);
        primitiveBuilder.AddXYCUV(x1, y0, col, u2, 0f);
        primitiveBuilder.AddXYCUV(x1, y0, col, uVerticalStart, 0f);
        primitiveBuilder.AddXYCUV(x1, y1, col, u3, 0f);
        primitiveBuilder.AddXYCUV(x1, y1, col, u2, 0f);
        primitiveBuilder.AddXYCUV(x0, y1, col, u, u2);
        primitiveBuilder.AddXYCUV(x0, y1, col, u3, 0f);
        primitiveBuilder.AddXYCUV(x0, y0, col, uVerticalStart, 0f);
        primitiveBuilder.End(true);
    }
}
