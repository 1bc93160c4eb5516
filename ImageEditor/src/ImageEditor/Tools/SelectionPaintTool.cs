/*
 * Handles a brush-based selection tool. It paints the current brush shape into the selection mask
 * along the pointer path. A button down either picks up an existing selection (pan mode, chosen
 * while hovering) or fetches a mask and stamps the brush. Each move draws a line from the previous
 * pixel to the current one. The mask is refreshed without history during the stroke and recorded
 * once on button up.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools;

[ImageTool(80, ImageToolAttribute.eCategory.SELECTION)]
internal class SelectionPaintTool : BaseTool
{
    /// <summary>
    /// True from a handled button down until its button up; move events only draw or pan while it
    /// is set.
    /// </summary>
    private bool m_bBrushDown;

    /// <summary>
    /// Chosen at stroke start: true writes 0 (deselect), false writes 255.
    /// </summary>
    private bool m_bErase;

    /// <summary>
    /// Last pixel painted; each move draws from here so fast movement leaves no gaps.
    /// </summary>
    private ipoint m_lastPos;

    /// <summary>
    /// 8-bit copy of editor brush 0, rebuilt on activation and whenever the brush changes, so
    /// strokes use the current brush shape.
    /// </summary>
    private Bitmap8 m_brush;

    /// <summary>
    /// Selection mask being painted, fetched once per stroke in MouseInputDown.
    /// </summary>
    private Bitmap8 m_target;

    private bool m_bPanMode;

    protected override string HotkeyName => "Selection Paint Tool";

    public override string LocalisedName => "ImageEditor_Tool_PaintSelect";

    public override string IconFile => "icon_IE_paint_select.png";

    public override string GetInfoMessage(ref string[] _retLocArgs)
    {
        Hotkey addSelectionHotkey = KeyboardShortcutManager.GetHotkeyByName("Add Selection");
        Hotkey removeSelectionHotkey = KeyboardShortcutManager.GetHotkeyByName("Remove Selection");
        _retLocArgs = new string[2]
        {
            addSelectionHotkey?.Caption ?? string.Empty,
            removeSelectionHotkey?.Caption ?? string.Empty
        };
        return "ImageEditor_PaintSelectTool_Info";
    }

    public override string ToolCursor => "NEW_paint_select";

    public override bool ReadOnlyTool => true;

    /// <summary>
    /// Hides the brush outline while the tool would move the selection instead of painting.
    /// </summary>
    public override bool ShowBrushCursor => !m_bPanMode;

    public override bool DisablePinchToZoomOnUse => true;

    public override bool Activate(int _mode)
    {
        MakeMaskBrush();
        return false;
    }

    public override EditResult Deactivate(bool _writeChanges)
    {
        return null;
    }

    public override void OnBrushUpdated()
    {
        MakeMaskBrush();
    }

    private void MakeMaskBrush()
    {
        BitmapBrush brush = m_editor.GetBrush(0);
        m_brush = new Bitmap8(brush.Bitmap);
    }

    public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
    {
        if (-1 == _buttonIndex)
        {
            return null;
        }
        m_bBrushDown = true;
        // Any button other than index 0 cancels pan mode, so only the primary button can drag a
        // selection.
        if (_buttonIndex != 0)
        {
            m_bPanMode = false;
        }
        if (m_bPanMode)
        {
            m_editor.PickupSelection(_px, _py);
        }
        else
        {
            eImageSelectionMode selectionMode = ToolUtils.GetSelectionMode();
            if (_buttonIndex == 1)
            {
                // Button 1 always erases, whatever the held hotkeys say.
                selectionMode = eImageSelectionMode.Subtract;
            }
            m_bErase = selectionMode == eImageSelectionMode.Subtract;
            bool replaceMode = selectionMode == eImageSelectionMode.Replace;
            ipoint pt = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
            m_lastPos = pt;
            m_target = m_editor.RequestSelectionMask(replaceMode);
            // m_lastPos equals the point here, so the first line is a single stamp at the click.
            Draw(m_lastPos);
        }
        OnBeginUse(this);
        return null;
    }

    public override EditResult MouseInputOver(float _px, float _py, object _params = null)
    {
        int pixelX = (int)Math.Floor(_px);
        int pixelY = (int)Math.Floor(_py);
        if (m_bBrushDown)
        {
            if (m_bPanMode)
            {
                m_editor.MoveSelection(_px, _py);
            }
            else
            {
                Draw(new ipoint(pixelX, pixelY));
                m_lastPos = new ipoint(pixelX, pixelY);
            }
        }
        else
        {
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
        if (m_bBrushDown)
        {
            m_bBrushDown = false;
            if (!m_bPanMode)
            {
                // One history entry per stroke; the per-move updates in Draw skip history.
                m_editor.UpdateSelectionMask(null, _bRecordHistory: true);
            }
        }
        OnEndUse(this);
        return null;
    }

    private bool Draw(ipoint pt)
    {
        bool _ret = false;
        // DrawLine stamps m_brush along the segment with value 0 or 255, then the editor refreshes
        // the whole mask.
        byte b = (byte)(m_bErase ? 0 : 255);
        _ret |= m_target.DrawLine(m_lastPos, pt, m_brush, b);
        m_editor.UpdateSelectionMask(null, _bRecordHistory: false);
        return _ret;
    }
}
