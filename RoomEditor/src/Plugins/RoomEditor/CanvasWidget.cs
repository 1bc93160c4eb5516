/*
 * Provides a small draggable handle for one margin or padding edge of a layout resource in the
 * room editor. Pressing on it starts an undoable action and reads the edge's current laid-out
 * size. Mouse moves then write a new FlexValue through reflection, optionally to the opposite edge
 * as well, and mouse-up ends the action. A click without movement instead opens a popup holding a
 * compact flex-value editor bound to the same property. SetArea supplies the area, draw offset and
 * scale that the handle placement, value label, popup position and drag scaling all depend on.
 */
using System;
using System.Reflection;

namespace SolbeTec.Plugins.RoomEditor;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using static SolbeTec.IDE;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using WindowManager = SolbeTec.GUI.WindowManager;

internal class CanvasWidget : GUIBase
{
    const string kHCursor = "HorizontalSplitter";
    const string kVCursor = "VerticalSplitter";
    const string kCursorUp = "HorizontalSplitter_up";
    const string kCursorDown = "HorizontalSplitter_down";
    const string kCursorLeft = "VerticalSplitter_left";
    const string kCursorRight = "VerticalSplitter_right";
    /// <summary>
    /// Splitter cursor matching the edge's axis; m_edgeCursor is the directional variant shown
    /// while the value is zero.
    /// </summary>
    string m_cursor;
    string m_edgeCursor;
    /// <summary>
    /// Name of the cursor this widget has currently pushed, so SetCursor can skip pushing the same
    /// one twice.
    /// </summary>
    string m_currCursor;
    /// <summary>
    /// -1 means no cursor is pushed by this widget.
    /// </summary>
    int m_cursorID = -1;

    bool m_mouseOver = false;
    bool m_bDragging = false;

    point m_mouseDownPos;
    /// <summary>
    /// Laid-out edge value read from the layout node at mouse-down; every drag delta is added to
    /// this base, not to the live value.
    /// </summary>
    float m_initialValue;

    /// <summary>
    /// Cached reflection lookup; a failed lookup stores null, so the lookup is retried on the next
    /// call.
    /// </summary>
    PropertyInfo m_valueProp;

    /// <summary>
    /// Guid.Empty whenever no drag undo action is open.
    /// </summary>
    Guid m_undoActionId;

    public static Colour marginColour = Colour.White;
    public static Colour paddingColour = Colour.White;

    public eMarginPadding Section { get; private set; }
    /// <summary>
    /// Relies on the enum order placing all margin members at or before MarginBottom and padding
    /// members after it.
    /// </summary>
    public bool IsMargin => Section <= eMarginPadding.MarginBottom;

    public ResourceBase Resource { get; set; }

    public bool IsEditing => m_editorPanel is not null && !m_editorPanel.RequestDisabled;

    /// <summary>
    /// Left/right edges get the vertical splitter cursor and a 10 by 28 DPI-pixel handle;
    /// top/bottom edges get the horizontal cursor and 28 by 10. For example, MarginLeft shows a
    /// left arrow at zero, while PaddingLeft shows a right arrow, because padding arrows point the
    /// opposite way.
    /// </summary>
    public CanvasWidget(eMarginPadding _mp, ResourceBase flexPanel, int _desktopId) : base() {
        Section         = _mp;
        Resource        = flexPanel;
        DesktopId       = _desktopId;

        var rFlags      = _mp.ResizeFlag();
        m_cursor        = rFlags == eResizeFlags.Right || rFlags == eResizeFlags.Left ? kVCursor : kHCursor;

        var bIsMargin   = _mp.IsMargin();

        switch (rFlags)
        {
            case eResizeFlags.Left:     m_edgeCursor = bIsMargin ? kCursorLeft : kCursorRight;  break;
            case eResizeFlags.Right:     m_edgeCursor = bIsMargin ? kCursorRight : kCursorLeft;  break;
            case eResizeFlags.Top:    m_edgeCursor = bIsMargin ? kCursorUp : kCursorDown;     break;
            // Default covers Bottom and any other flag value.
            default:                    m_edgeCursor = bIsMargin ? kCursorDown : kCursorUp;     break;
        }

        HandleMouseEvents = true;

        const float szMin = 10f;
        const float szMax = 28f;

        var bVertical   = rFlags == eResizeFlags.Right || rFlags == eResizeFlags.Left;
        var w           = bVertical ? szMin : szMax;
        var h           = bVertical ? szMax : szMin;

        Width   = GUIMeasurement.DpiPixels(w);
        Height  = GUIMeasurement.DpiPixels(h);

        OnRender.DoEveryTime(Widget_RenderContent);
        OnEnter.DoEveryTime(MouseOverEvent);
        OnLeave.DoEveryTime(MouseLeaveEvent);
        OnMouseDown.DoEveryTime(MouseDownEvent);
        OnMouseUp.DoEveryTime(MouseUpEvent);
        OnMouseMove.DoEveryTime(MouseMoveEvent);
    }

    /// <summary>
    /// Also destroys an open value popup and pops this widget's cursor so neither outlives the
    /// handle.
    /// </summary>
    public override void Destroy() {
        base.Destroy();
        m_editorPanel?.Destroy();
        RemoveCursor();
    }

    rect m_area;
    point m_drawOffset;
    float m_parentClipScale;

    /// <summary>
    /// Centres the handle on the area's centre, using the laid-out content size when it is non-zero
    /// and the declared Width/Height otherwise. For example, an area centred at (100, 50) with a 10
    /// by 28 handle gives Left 95 and Top 36. An open popup is moved to follow the area.
    /// </summary>
    public void SetArea(rect area, point drawOffset, float _clipScale) {
        m_area                      = area;
        m_drawOffset                = drawOffset;
        m_parentClipScale           = _clipScale;

        var w = RelativeContentRect.w != 0f ? RelativeContentRect.w : Width.ToPixels(this);
        var h = RelativeContentRect.h != 0f ? RelativeContentRect.h : Height.ToPixels(this);
        
        Left                        = GUIMeasurement.NativePixels(area.CentreH - (w * 0.5f));
        Top                         = GUIMeasurement.NativePixels(area.CentreV - (h * 0.5f));

        if (IsEditing) {
            var p                   = GetEditorDisplayPos();
            m_editorPanel.Left      = GUIMeasurement.NativePixels(p.x);
            m_editorPanel.Top       = GUIMeasurement.NativePixels(p.y);
        }
    }

    public void SetCentrePos(float _x, float _y) {
        var w   = Width.ToPixels(this) * 0.5f;
        var h   = Height.ToPixels(this) * 0.5f;

        Left    = GUIMeasurement.NativePixels(_x - w);
        Top     = GUIMeasurement.NativePixels(_y - h);
    }

    public bool DraggingOppositeEdge { get; private set; } = false;

    /// <summary>
    /// Removes the previous cursor before pushing, so this widget holds at most one pushed cursor
    /// at a time.
    /// </summary>
    void SetCursor(bool edgeCursor = false) {
        var cursor = edgeCursor ? m_edgeCursor : m_cursor;
        if (cursor != m_currCursor) {
            RemoveCursor();
            m_cursorID  = WindowManager.PushCursor(cursor);
            m_currCursor = cursor;
        }
    }

    void RemoveCursor() {
        if (m_cursorID != -1) {
            WindowManager.RemoveCursor(m_cursorID);
            m_cursorID      = -1;
            m_currCursor    = null;
        }
    }

    void MouseOverEvent(float _mousex, float _mousey, eMouseButtons _buttons) {
        m_mouseOver = true;
        var fv = GetFlexValue();
        
        // The directional edge cursor appears only while the value is exactly zero.
        SetCursor(fv.value == 0f);
    }

    void MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons) {
        m_mouseOver = false;
        // While dragging, the cursor stays even after the pointer leaves; MouseUpEvent removes it
        // then.
        if (!m_bDragging) {
            RemoveCursor();
        }
    }

    /// <summary>
    /// The press position is recorded before the early return, so clicks on Auto or unreadable
    /// values can still open the editor on mouse-up. Only those values start a drag.
    /// </summary>
    void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons) {

        m_mouseDownPos = new point(_mousex, _mousey);

        var fv = GetFlexValue();
        if (fv is null || fv.unit == eYGUnit.Auto) {
            return;
        }

        m_bDragging = true;

        var ownerUI     = YogaNodeManager.GetOwnerUILayer(Resource);
        var layout      = YogaNodeManager.Instance.GetNodeLayout(Resource, ownerUI, DesktopId);
        if (layout != null) {
            float value = 0f;
            switch (Section)
            {
                case eMarginPadding.MarginLeft:     value = layout.margin.left;     break;
                case eMarginPadding.MarginRight:    value = layout.margin.right;    break;
                case eMarginPadding.MarginTop:      value = layout.margin.top;      break;
                case eMarginPadding.MarginBottom:   value = layout.margin.bottom;   break;
                case eMarginPadding.PaddingLeft:    value = layout.padding.left;    break;
                case eMarginPadding.PaddingRight:   value = layout.padding.right;   break;
                case eMarginPadding.PaddingTop:     value = layout.padding.top;     break;
                case eMarginPadding.PaddingBottom:  value = layout.padding.bottom;  break;
            }

            m_initialValue = value;

            // UI layers focus the padding property and other resources focus the margin property;
            // the category follows the section.
            string propName = Resource is GMRUILayer ? "paddingLeft" : "marginLeft";
            string catName  = Section.IsMargin() ? "margin" : "padding";

            InspectorManager.FocusProperty(Resource, propName, catName);

            // Cancels any undo action still open from an earlier press before starting a new one.
            if (m_undoActionId != Guid.Empty) {
                UndoManager.CancelUndoableAction(m_undoActionId);
            }
            m_undoActionId = UndoManager.StartUndoableAction("Margin/Padding modified", Resource, RoomUIMan.UndoContextObject); 
            
        }
    }

    /// <summary>
    /// A click is a release over the handle whose integer-truncated movement is zero in both axes;
    /// for example, a 0.6 pixel jitter truncates to 0 and still counts. Ending a drag closes the
    /// undo action only if the undo manager still knows it.
    /// </summary>
    void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons) {

        if (m_mouseOver && m_mouseDownPos != null) {
            var dx = (int)Math.Abs(_mousex - m_mouseDownPos.x);
            var dy = (int)Math.Abs(_mousey - m_mouseDownPos.y);
            var n  = dx == 0 && dy == 0;

            if (n) {
                ShowValueEditor();
            }
        }

        if (m_bDragging) {
            m_bDragging = false;
            DraggingOppositeEdge = false;
            if (!m_mouseOver) {
                RemoveCursor();
            }

            if (m_undoActionId != Guid.Empty) {
                if (UndoManager.GetAction(m_undoActionId) is not null) {
                    UndoManager.EndUndoableAction(m_undoActionId);
                }
                m_undoActionId = Guid.Empty;
            }
        }

        // Cleared so a later release without a matching press cannot count as a click.
        m_mouseDownPos = null;
    }

    #region Editor Value Popup

    /// <summary>
    /// Null while no popup exists; the OnDestroyed handler resets it when the popup closes.
    /// </summary>
    PopupWindow     m_editorPanel = null;

    SystemWeakEventRegistration<PostInputEvent> m_registration_ProcessFocus;

    /// <summary>
    /// The popup and editor are built once and reused until the popup is destroyed. Every call
    /// refreshes the bound property name, offers Auto only for margins, reloads the current value,
    /// repositions the popup and selects the text for immediate typing.
    /// </summary>
    void ShowValueEditor() {
        if (m_editorPanel is null) {
            m_editorPanel  = new () {
                StyleName       = "checkbox",
                CloseOnFocusLost = false,
                ContentColour   = Colour.White,
                ClampToView     = false,
                Left            = null,
                Top             = null,
                FocusParent     = this,
                DestroyOnClose  = true
            };

            m_editorPanel.Owner             = FindOwnerModule();
            m_editorPanel.HandleMouseEvents = true;

            m_editorPanel.Width         = GUIMeasurement.DpiPixels(72);
            m_editorPanel.Height        = GUIMeasurement.DpiPixels(36);

            m_flexValueEditor = new InspectorFlexValueCompact();
            m_flexValueEditor.AllowInspectableBinding = false;

            m_flexValueEditor.Left  = GUIMeasurement.DpiPixels(8);
            m_flexValueEditor.Right = GUIMeasurement.DpiPixels(8);

            m_editorPanel.AddChildGadget(m_flexValueEditor);

            m_flexValueEditor.SetTargets(new object[] { Resource });
            m_flexValueEditor.OnValueChanged.DoEveryTime(OnEditorValueChanged);
            // Watches all post-input events so the popup can close when focus moves elsewhere;
            // removed again in OnDestroyed.
            m_registration_ProcessFocus = SolbeTec.GUI.WindowManager.OnPostInput.DoEveryTime(ProcessEditorFocus);

            m_editorPanel.OnDestroyed.DoEveryTime(_g =>
                    {
                        m_registration_ProcessFocus?.Remove();
                        m_registration_ProcessFocus = null;
                        m_editorPanel               = null;
                    });
        }

        m_flexValueEditor.PropertyName  = Section.FlexPropertyName();
        m_flexValueEditor.NoAuto        = !Section.IsMargin();
        m_flexValueEditor.PopulateCombo();

        m_flexValueEditor.Value         = GetFlexValue();

        var ePos = GetEditorDisplayPos();
        m_editorPanel.ActivateAt(ePos, null, true);

        var txtbox  = m_flexValueEditor.m_textbox;
        if (!txtbox.Deactivated) {
            WindowManager.SetFocus(txtbox.TextBox, true);
            txtbox.TextBox.SelectAll();
        }
    }

    /// <summary>
    /// Centres the popup on the spot where the value label sits, but with no gap, then converts to
    /// absolute coordinates by adding the parent's position. Example: MarginLeft with area.left 100
    /// and a 72-wide popup gives ex = 64 and x = pt.x + 28.
    /// </summary>
    point GetEditorDisplayPos() {

        var dpiScale    = DPIPixelToScreenConversion;
        var ew          = m_editorPanel.Width.value * dpiScale;
        var eh          = m_editorPanel.Height.value * dpiScale;

        GetSectionOuterPos(ew, eh, 0f, out var ex, out var ey);
        var pt = ParentAbsolutePosition;

        return new (
            pt.x + ex - (ew * 0.5f),
            pt.y + ey - (eh * 0.5f)
        );
    }

    /// <summary>
    /// Writes the editor's current FlexValue back through the same reflected property that dragging
    /// uses; any exception from the setter is discarded.
    /// </summary>
    void OnEditorValueChanged(string _strVal) {
        var val = m_flexValueEditor.Value;

        var pi  = GetValueProp();
        try {
            pi.SetValue(Resource, val);
        } catch (Exception) {
            
        }
    }

    /// <summary>
    /// Runs after each input event and closes the popup when no window is active, or when the
    /// active window is neither the popup nor focus-parented to the popup or its editor.
    /// </summary>
    void ProcessEditorFocus() {
        if (m_editorPanel is not null) {
            var _focus = WindowManager.ActiveWindow;
            if (_focus is null || (_focus != m_editorPanel && _focus.FocusParent != m_editorPanel && _focus.FocusParent != m_flexValueEditor)) {

                m_editorPanel.DeactivatePopup();
            }
        }
    }

    #endregion

    #region property access

    /// <summary>
    /// Returns null when the property is missing or its value is not a FlexValue.
    /// </summary>
    FlexValue GetFlexValue() {
        var pi = GetValueProp();
        return pi?.GetValue(Resource) as FlexValue;
    }

    /// <summary>
    /// Resolves the property named by the section's flex property name on the resource's runtime
    /// type; an empty name yields null.
    /// </summary>
    PropertyInfo GetValueProp() {
        if (m_valueProp is not null) {
            return m_valueProp;
        }

        var name = Section.FlexPropertyName();
        PropertyInfo pi = null;
        if (!string.IsNullOrEmpty(name)) {
            try {
                pi = Resource.GetType().GetProperty(name);
            } catch (Exception) {
            }
        }

        m_valueProp = pi;

        return pi;
    }

    #endregion

    #region Inspector flex values

    InspectorFlexValueCompact m_flexValueEditor;

    #endregion

    /// <summary>
    /// Passed to layout lookups and px/percent conversion to select the desktop's layout.
    /// </summary>
    int DesktopId;

    #region Event handling

    /// <summary>
    /// Mouse deltas are doubled and divided by the parent clip scale, negated for left/top edges,
    /// and negated again for padding. Example: MarginLeft, initial 20, scale 2, moving 5 pixels
    /// left gives dx = -5, mod = 5, and a value of 25. With the opposite-edge hotkey held, the same
    /// value is also written to the opposite edge.
    /// </summary>
    void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons) {

        if (m_bDragging) {

            var odd = Hotkey.IsPressed("Margin Drag Opposite");
            DraggingOppositeEdge = odd;

            var dx  = _mousex - m_mouseDownPos.x;
            var dy  = _mousey - m_mouseDownPos.y;

            dx      = 2f * dx / m_parentClipScale;
            dy      = 2f * dy / m_parentClipScale;

            var pi = GetValueProp();

            if (pi is not null) {

                var flags   = Section.ResizeFlag();
                var v       = m_initialValue;
                var mod     = 0f;
                switch (flags) {
                    case eResizeFlags.Left:     mod = -dx;  break;
                    case eResizeFlags.Right:     mod = dx;   break;
                    case eResizeFlags.Top:    mod = -dy;  break;
                    case eResizeFlags.Bottom:    mod = dy;   break;
                }

                if (!IsMargin) {
                    mod = -mod;
                }

                // Floors to whole units and clamps at zero, so a drag can never produce a negative
                // edge.
                var value   = Math.Max(0f, (float)Math.Floor(v + mod));
                var unit    = eYGUnit.Point;

                var fv      = GetFlexValue();

                // Percent values keep their unit by converting the computed pixel amount back to a
                // percentage.
                if (fv.unit == eYGUnit.Percent) {
                    var pName   = Section.FlexPropertyName();
                    value       = RoomUIMan.ConvertPxPercentValue(value, Resource, pName, true, DesktopId);
                    unit        = eYGUnit.Percent;
                }

                // Writes only on an actual change, which avoids redundant property sets on every
                // mouse move.
                if (value != fv.value || unit != fv.unit) {
                    try {
                        FlexValue newVal = new(value, unit);
                        pi.SetValue(Resource, newVal);
                        if (odd) {
                            var osIt    = Section.GetOppositeEdge();
                            var pn      = osIt.FlexPropertyName();
                            Resource.GetType().GetProperty(pn).SetValue(Resource, newVal);
                        }
                    } catch (Exception) {
                        
                    }
                    // Switches to the directional cursor when the drag reaches zero, and back to
                    // the splitter cursor otherwise.
                    SetCursor(value == 0f);
                }
            }
        }
    }

    #endregion

    #region Widget rendering

    /// <summary>
    /// Fills an inset box with a 2 DPI-pixel border, shifted by the draw offset, in the section's
    /// colour and adds a white outline. While hovered or dragging, it also draws the value as a
    /// label beside the area: "Auto", or the number with "%" for percent. The label is at least 30
    /// DPI pixels wide and sits 6 DPI pixels outside the area.
    /// </summary>
    void Widget_RenderContent(TimeSpan _deltatime, rect _contentArea) {

        var dpiScale = DPIPixelToScreenConversion;
        var thickness = 2f * dpiScale;

        // Draw a colour box for representing padding/margin
        var colour      = Section.IsMargin() ? marginColour : paddingColour;
        rect box       = new(_contentArea.x + thickness + m_drawOffset.x, _contentArea.y + thickness + m_drawOffset.y, _contentArea.w - thickness * 2, _contentArea.h - thickness * 2, true);

        Scene.DrawQuad(box, colour);
        Scene.DrawBox(box.x, box.y, box.w, box.h, Colour.White);

        if (m_mouseOver || m_bDragging) {
            var fv      = GetFlexValue();
            var font    = SolbeTec.IDE.Font.FontForCurrentDPI();

            var valText = fv.value.ToString();
            if (fv.unit == eYGUnit.Percent) {
                valText += "%";
            } else if (fv.unit == eYGUnit.Auto) {
                valText = "Auto";
            }

            font.MeasureString(valText, out var w, out var h);
            const float minW    = 30f;
            w                   = Math.Max(w + (8f * dpiScale), minW * dpiScale);

            const float boxBuff = 6f;
            var offset          = boxBuff * dpiScale;

            GetSectionOuterPos(w, h, offset, out var cx, out var cy);

            Scene.DrawQuad(cx - (w * 0.5f), cy - (h * 0.5f), w, h, new Colour(0x80000000u));
            TextRenderer.DrawText(valText, cx, cy, font, eFontAlign.Centre, eFontAlign.Middle, Colour.White);
        }
    }

    /// <summary>
    /// Gives the centre of a w by h box placed outside m_area on the section's side, separated by
    /// offset and centred along that side. Example: a top edge with area.top 200, h 20 and offset 6
    /// gives cy = 200 - 16 = 184.
    /// </summary>
    void GetSectionOuterPos(float w, float h, float offset, out float cx, out float cy) {
        cx = 0f;
        cy = 0f;

        switch (Section)
        {
            case eMarginPadding.MarginLeft:
            case eMarginPadding.PaddingLeft:

                cx  = m_area.left - (offset +  (w * 0.5f));
                cy  = m_area.CentreV;

                break;
            case eMarginPadding.MarginRight:
            case eMarginPadding.PaddingRight:

                cx  = m_area.right + (offset + (w * 0.5f));
                cy  = m_area.CentreV;

                break;
            case eMarginPadding.MarginTop:
            case eMarginPadding.PaddingTop:

                cx  = m_area.CentreH;
                cy  = m_area.top - (offset + (h * 0.5f));

                break;
            case eMarginPadding.MarginBottom:
            case eMarginPadding.PaddingBottom:

                cx  = m_area.CentreH;
                cy  = m_area.bottom + (offset + (h * 0.5f));

                break;

        }
    }

    #endregion
}
