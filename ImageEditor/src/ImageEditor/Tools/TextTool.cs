/*
 * Handles a text tool that places a text input box on the image where the user clicks. It forwards
 * mouse and keyboard input to that box while it has focus, and on commit renders the text into the
 * editor's preview and applies it as a bitmap edit. Font name, size, style and antialias settings
 * are written to both instance and static fields, so a new instance starts with the last-used
 * values. When no box is open, OnRender draws a caret at the pointer, kept visible while the
 * pointer moves and blinking via a repeating timer while it rests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.ImageEditor.Gadgets;
using SolbeTec.TextEditor;
using SolbeTec.Timers;
using FendaRen;

namespace SolbeTec.Plugins.ImageEditor.Tools;

[ImageTool(150, ImageToolAttribute.eCategory.PRIMITIVES)]
internal class TextTool : BaseTool
{
    private TextInputBox m_textBox;

    private ComboBox m_fontList;

    /// <summary>
    /// Guards the system-font subscription so repeated activations add the handler only once.
    /// </summary>
    private bool m_subbed;

    /// <summary>
    /// Last hover position, reset to -1 on activation; comparing against it tells whether the
    /// pointer moved.
    /// </summary>
    private float m_mx;

    private float m_my;

    /// <summary>
    /// True when the latest hover moved the pointer; the caret is then held visible and the blink
    /// timer stopped.
    /// </summary>
    private bool m_overrideRenderCaret;

    private DranoTor m_caretTimer;

    private Guid? m_layer;

    /// <summary>
    /// Colour slot the open box uses; OnColourUpdated only recolours the box for this index.
    /// </summary>
    private int m_buttonIndex;

    private float m_fontSize = ms_fontSize;

    private string m_fontStyleName = ms_fontStyleName;

    private bool m_fontAA = ms_fontAA;

    private string m_fontName = ms_fontName;

    private readonly RenderData renderData = new RenderData();

    private readonly TextBoxStyleConfig m_config = new TextBoxStyleConfig();

    private bool m_renderCaret = true;

    /// <summary>
    /// Shared defaults that the property setters below update; each new instance copies them into
    /// its m_ fields. For example, setting FontSize to 14 makes the next TextTool start at 14.
    /// </summary>
    private static float ms_fontSize = 10f;

    private static string ms_fontStyleName = "Regular";

    private static string ms_fontName = IDE.DefaultFont;

    private static bool ms_fontAA = true;

    private float FontSize
    {
        get
        {
            return m_fontSize;
        }
        set
        {
            m_fontSize = (ms_fontSize = value);
        }
    }

    private string FontStyleName
    {
        get
        {
            return m_fontStyleName;
        }
        set
        {
            m_fontStyleName = (ms_fontStyleName = value);
        }
    }

    private bool FontAA
    {
        get
        {
            return m_fontAA;
        }
        set
        {
            m_fontAA = (ms_fontAA = value);
        }
    }

    private string FontName
    {
        get
        {
            return m_fontName;
        }
        set
        {
            m_fontName = (ms_fontName = value);
        }
    }

    protected override string HotkeyName => "Select Text Tool";

    public override bool UsesBrush => false;

    public override string LocalisedName => "ImageEditor_Tool_Text";

    public override string IconFile => "icon_IE_text.png";

    public override string GetInfoMessage(ref string[] _retLocArgs)
    {
        return "ImageEditor_TextTool_Info";
    }

    public override string ToolCursor => "NEW_text";

    public override bool StopAnimOnEdit => true;

    public override bool Activate(int _mode)
    {
        if (!m_subbed)
        {
            IDE.OnSystemFontsUpdated.DoEveryTime(SystemFontsUpdated);
            m_subbed = true;
        }
        // The timer is created only when missing, because Deactivate stops it and sets it to null.
        if (m_caretTimer == null)
        {
            // Repeating timer with interval 500 whose callback flips m_renderCaret, giving the
            // caret blink.
            m_caretTimer = new DranoTor(_repeat: true, 500f, CanRenderCaret);
            m_caretTimer.Start();
        }
        m_mx = (m_my = -1f);
        return false;
    }

    private void CanRenderCaret()
    {
        m_renderCaret = !m_renderCaret;
    }

    public override bool CommitWaiting()
    {
        if (m_textBox != null)
        {
            // Commit is only pending when a box exists and its text is not empty.
            return "" != m_textBox.Text;
        }
        return false;
    }

    public override List<Key> CommitKeys => null;

    public override void CommitChanges()
    {
        EndTextInsertion(_writeChanges: true);
    }

    public override void DiscardChanges()
    {
        EndTextInsertion(_writeChanges: false);
    }

    public override EditResult Deactivate(bool _writeChanges)
    {
        if (m_subbed)
        {
            IDE.OnSystemFontsUpdated.Remove(SystemFontsUpdated);
            m_subbed = false;
        }
        // The timer is stopped and dropped before the box is closed, and the write flag decides
        // whether the text is applied or thrown away.
        m_caretTimer.Stop();
        m_caretTimer = null;
        EndTextInsertion(_writeChanges);
        return null;
    }

    public override void Destroy()
    {
        if (m_subbed)
        {
            IDE.OnSystemFontsUpdated.Remove(SystemFontsUpdated);
            m_subbed = false;
        }
        // Null-conditional because Destroy can run when the tool is not active and has no timer or
        // box.
        m_caretTimer?.Stop();
        ((GUIStyle)m_textBox)?.Destroy();
        base.Destroy();
    }

    public override void Focus(bool _focus)
    {
        if (m_textBox != null)
        {
            m_textBox.FocusChangeEvent(_focus);
        }
    }

    public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
    {
        if (-1 == _buttonIndex)
        {
            return null;
        }
        int pixelX = (int)Math.Floor(_px);
        int pixelY = (int)Math.Floor(_py);
        // With no box open, clicks outside the image bounds are ignored. When a box is open, every
        // click goes to it first.
        if (m_textBox == null && (0 > pixelY || m_editor.TargetImage.Height <= pixelY || 0 > pixelX || m_editor.TargetImage.Width <= pixelX))
        {
            return null;
        }
        if (m_textBox != null)
        {
            // The button index is offset by one to form the GUI mouse button value.
            m_textBox.MouseDown(_px, _py, (eMouseButtons)(_buttonIndex + 1));
            // A click that leaves the box focused is editing inside it. Otherwise the click
            // commits the text and ends there, without starting a new box.
            if (m_textBox.HasFocus)
            {
                return null;
            }
            EndTextInsertion(_writeChanges: true);
        }
        else
        {
            BeginTextInsertion((int)_px, (int)_py, _buttonIndex);
            OnBeginUse(this);
        }
        return null;
    }

    public override EditResult MouseInputOver(float _px, float _py, object _params = null)
    {
        // Moving the pointer forces the caret on and pauses blinking; once the pointer rests, the
        // timer restarts.
        m_overrideRenderCaret = m_mx != _px || m_my != _py;
        if (m_overrideRenderCaret && m_caretTimer.IsTicking)
        {
            m_renderCaret = true;
            m_caretTimer.Stop();
        }
        else if (!m_overrideRenderCaret && !m_caretTimer.IsTicking)
        {
            m_caretTimer.Start();
        }
        m_mx = _px;
        m_my = _py;
        if (m_textBox == null)
        {
            return null;
        }
        m_textBox.MouseOver(_px, _py);
        // Move events reach the box's drag handling only inside its area. Those calls first copy
        // the low three bits of the window manager's mouse-button state into the box's SysFlags.
        if (!m_textBox.IsPointInArea(_px, _py))
        {
            return null;
        }
        m_textBox.SysFlags |= (eSystemFlags)((long)IDE.WindowManager.MouseButtons & 7L);
        m_textBox.MouseMove(_px, _py, IDE.WindowManager.MouseButtons);
        return null;
    }

    public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
    {
        if (m_textBox != null)
        {
            // Button flags are cleared on release so the box stops treating moves as drags.
            m_textBox.SysFlags = eSystemFlags.None;
            m_textBox.MouseUp(_px, _py, eMouseButtons.None);
        }
        OnEndUse(this);
        return null;
    }

    public override EditResult KeyboardInputDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat, object _params = null)
    {
        // Keyboard events reach the box only while it has focus, matching ConsumeKeyboardInput.
        if (m_textBox == null || !m_textBox.HasFocus)
        {
            return null;
        }
        m_textBox.KeyDown(_key, _scanCode, _modifiers, _repeat);
        return null;
    }

    public override EditResult KeyboardInputPressed(char _c, object _params = null)
    {
        if (m_textBox == null || !m_textBox.HasFocus)
        {
            return null;
        }
        m_textBox.KeyPressed(_c);
        return null;
    }

    public override EditResult KeyboardInputUp(Key _key, Scancode _scanCode, object _params = null)
    {
        if (m_textBox == null || !m_textBox.HasFocus)
        {
            return null;
        }
        m_textBox.KeyUp(_key, _scanCode);
        return null;
    }

    public override void OnRender(rect _contentArea)
    {
        base.OnRender(_contentArea);
        if (m_textBox != null)
        {
            return;
        }
        // Only drawn while no box is open. The caret is shifted left half a unit and up half the
        // line height so it centres on the pointer. Line height comes from m_config, which
        // GetSettingsGadget sets to the current font.
        TextRenderer.DrawText(renderData, new point(m_mx - 0.5f, m_my - m_config.LineHeight * 0.5f), 0f, m_config, m_renderCaret);
    }

    public override bool ConsumeKeyboardInput
    {
        get
        {
            if (m_textBox != null)
            {
                return m_textBox.HasFocus;
            }
            return false;
        }
    }

    private void BeginTextInsertion(int _x, int _y, int _buttonIndex)
    {
        // The font is loaded only to measure its height, so the box can be centred vertically on
        // the click. For example, height 20 at y 100 gives a top of 90. x is shifted by the box's
        // origin offset.
        FontTTF font = FontManager.GetFont(FontName, FontSize, eFontStyleFlags.None, FontAA ? eRenderMode.Normal : eRenderMode.Normal, FontStyleName);
        ((GUIStyle)m_textBox)?.Destroy();
        m_buttonIndex = _buttonIndex;
        m_textBox = new TextInputBox(m_editor, (int)((float)_x - TextInputBox.LeftTopOriginPoint.x), (int)((float)_y - Math.Round(font.FontForCurrentDPI().GetHeight() * 0.5f)))
        {
            // Button indexes above 1 are clamped to colour slot 1.
            Colour = m_editor.GetDrawColour(MathHelper.Clamp(_buttonIndex, 0, 1)),
            FontStyleName = FontStyleName,
            FontSize = FontSize,
            FontName = FontName,
            AA = FontAA
        };
        m_editor.GUIContainer.AddChildGadget(m_textBox);
        // The box is added to the GUI container and a single-frame preview begins before the font
        // is applied.
        m_editor.PreviewBegin(bMultiFrame: false);
        m_textBox.UpdateFont();
    }

    private void EndTextInsertion(bool _writeChanges)
    {
        if (m_textBox != null)
        {
            // The gadget is removed from the container first; CommitChanges then closes the
            // preview and destroys the box, and does nothing if no box is open.
            m_editor.GUIContainer.RemoveGadget(m_textBox);
        }
        CommitChanges(_writeChanges);
    }

    private void CommitChanges(bool _writeChanges = true)
    {
        if (m_textBox == null)
        {
            return;
        }
        m_textBox.RemoveMouseCursor();
        // The text region's preview update is ended in both branches; then the preview is either
        // dropped or applied.
        m_editor.PreviewUpdateEnd(m_textBox.TextRegion);
        if (!_writeChanges)
        {
            m_editor.PreviewEnd(bApply: false);
        }
        else
        {
            // Caret, boundary and selection are turned off before the final render, so only the
            // glyphs reach the preview that is applied and committed over the text region.
            m_textBox.AllowCaret = false;
            m_textBox.ShowBoundary = false;
            m_textBox.AllowRender = true;
            m_textBox.ClearSelection();
            m_textBox.Render();
            m_editor.PreviewEnd(bApply: true);
            m_editor.CommitBitmapEdit(m_textBox.TextRegion);
        }
        ((GUIStyle)m_textBox).Destroy();
        // Clearing the field lets the next click on the image start a new box.
        m_textBox = null;
    }

    public override void OnColourUpdated(Colour _colour, int _index)
    {
        if (m_textBox != null && _index == m_buttonIndex)
        {
            m_textBox.Colour = _colour;
            m_textBox.UpdateFont();
        }
    }

    public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
    {
        // Builds the settings panel from a layout. Each control writes through the font
        // properties, so the shared defaults update too, and pushes the change to an open box.
        // Controls missing from the layout are skipped.
        GUIBase gUIBase = _modulePackage.WindowManager.CreateLayout("Tool_Settings_TextTool").First() as GUIBase;
        if (gUIBase == null)
        {
            return null;
        }
        NumericTextBox fontSize = gUIBase.FindGadget<NumericTextBox>("textbox_fontsize");
        if (fontSize != null)
        {
            fontSize.Text = FontSize.ToString();
            fontSize.OnUpdate.DoEveryTime(() =>
            {
                // Text that does not parse as a float leaves the size unchanged.
                if (float.TryParse(fontSize.Text, out var result))
                {
                    FontSize = result;
                    if (m_textBox != null)
                    {
                        m_textBox.FontSize = result;
                        m_textBox.UpdateFont();
                    }
                }
            });
        }
        ComboBox styleName = gUIBase.FindGadget<ComboBox>("combo_stylename");
        m_fontList = gUIBase.FindGadget<ComboBox>("combo_fonts");
        if (m_fontList != null)
        {
            UpdateFontList();
            m_fontList.OnSelectionChange.DoEveryTime(delegate (GUIBase _item)
            {
                string fontName = FontName;
                if (_item is Label label)
                {
                    FontName = label.Caption;
                    // When the family changes, the style list is rebuilt for that family and its
                    // first style is selected.
                    if (fontName != FontName && styleName != null)
                    {
                        IEnumerable<string> fontStyles = FontManager.GetFontStyles(FontName);
                        styleName.SelectionListBox.RemoveAllListItems(false);
                        foreach (string item in fontStyles)
                        {
                            styleName.SelectionListBox.AddListItem(new Label(item));
                        }
                        styleName.SelectionListBox.SelectFirstItem();
                    }
                    if (m_textBox != null)
                    {
                        m_textBox.FontName = label.Caption;
                        // The open box's font refresh for a new family is deferred to one
                        // post-render callback, not done inside the selection handler.
                        WindowManager.OnPostRender.DoOnce(delegate
                        {
                            m_textBox.UpdateFont();
                        });
                    }
                }
            });
        }
        if (styleName != null)
        {
            foreach (string fontStyle in FontManager.GetFontStyles(FontName))
            {
                styleName.SelectionListBox.AddListItem(new Label(fontStyle));
            }
            // Selects the saved style among the current family's styles.
            styleName.SelectionListBox.SelectListItems(new List<string> { FontStyleName });
            styleName.OnSelectionChange.DoEveryTime(delegate (GUIBase _item)
            {
                if (_item is Label label)
                {
                    FontStyleName = label.Caption;
                    if (m_textBox != null)
                    {
                        m_textBox.FontStyleName = label.Caption;
                        m_textBox.UpdateFont();
                    }
                }
            });
        }
        CheckBox checkBox = gUIBase.FindGadget<CheckBox>("checkbox_aa");
        if (checkBox != null)
        {
            checkBox.OnUpdated.DoEveryTime(delegate (bool _checked)
            {
                FontAA = _checked;
                if (m_textBox != null)
                {
                    m_textBox.AA = _checked;
                    m_textBox.UpdateFont();
                }
            });
            // Checked is set after subscribing, so if this raises OnUpdated the handler only
            // stores the same value again.
            checkBox.Checked = FontAA;
        }
        // Gives the hover caret in OnRender the current font's line height.
        m_config.SetFont(FontName, FontSize, eFontStyleFlags.None, FontStyleName);
        return gUIBase;
    }

    private void UpdateFontList()
    {
        // Rebuilds the family list from FontManager and reselects the current family;
        // SystemFontsUpdated calls it when system fonts change.
        if (m_fontList != null)
        {
            m_fontList.SelectionListBox.RemoveAllListItems(true);
            foreach (string fontFamilyName in FontManager.GetFontFamilyNames())
            {
                m_fontList.SelectionListBox.AddListItem(new Label(fontFamilyName));
            }
            m_fontList.SelectionListBox.SelectListItems(new List<string> { FontName });
        }
    }

    private void SystemFontsUpdated()
    {
        UpdateFontList();
    }
}
