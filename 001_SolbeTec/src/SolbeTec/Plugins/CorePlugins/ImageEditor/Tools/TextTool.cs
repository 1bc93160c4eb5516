/*
 * Places text onto the image. A click inside the image creates an editable text box gadget at that
 * point and starts an editor preview, and keyboard and mouse input goes to that box while it has
 * focus. Ending the insertion either renders the text and commits a bitmap edit for its region, or
 * ends the preview without writing. Font family, size, style and anti-aliasing come from a
 * settings panel and are mirrored into static fields, so a new tool instance starts with the last
 * used settings. While no box exists, OnRender draws a preview at the mouse whose caret
 * m_caretTimer toggles on and off.
 */
using System.Collections.Generic;
using Core.CoreOS.Input;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
  using rect = Core.Utils.rect;
  using point = Core.Utils.point;
  using Render;
  using Graphics;
  using FendaRen;
  using Timers;
  using TextEditor;
  using Colour = Core.Utils.Colour;

  [ImageToolAttribute(150, ImageToolAttribute.eCategory.PRIMITIVES)]
  class TextTool : BaseTool
  {
    readonly RenderData renderData = new RenderData();
    /// <summary>
    /// Style for the preview drawn at the mouse; GetSettingsGadget sets its font, and its
    /// LineHeight is used to centre the preview vertically on the pointer.
    /// </summary>
    readonly TextBoxStyleConfig m_config = new TextBoxStyleConfig();
    TextInputBox m_textBox = null;
    ComboBox m_fontList = null;
    /// <summary>
    /// m_subbed records whether SystemFontsUpdated is attached to IDE.OnSystemFontsUpdated, so
    /// Activate attaches it once and Deactivate or Destroy detach it once.
    /// </summary>
    bool m_renderCaret = true, m_subbed = false;
    /// <summary>
    /// Last mouse position seen by MouseInputMove, where OnRender draws the preview; Activate
    /// resets it to -1, -1.
    /// </summary>
    float m_mx = -1, m_my = -1;
    bool m_overrideRenderCaret = false;
    DranoTor m_caretTimer = null;
    System.Guid? m_layer = null;
    /// <summary>
    /// Button that opened the current box; OnColourUpdated recolours the box only for this index.
    /// </summary>
    int m_buttonIndex = -1;

    /// <summary>
    /// The static copies carry the last chosen font settings across tool instances; each instance
    /// starts from them, and the property setters below write both the instance and static copies.
    /// </summary>
    static float ms_fontSize = 10;
    static string ms_fontStyleName = "Regular";
    static string ms_fontName = FontManager.DefaultFontFamily;
    static bool ms_fontAA = true;

    float m_fontSize = ms_fontSize;
    string m_fontStyleName = ms_fontStyleName;
    bool m_fontAA = ms_fontAA;
    string m_fontName = ms_fontName;

    float FontSize
    {
      get
      {
        return m_fontSize;
      }
      set
      {
        m_fontSize = ms_fontSize = value;
      }
    }

    string FontStyleName
    {
      get { return m_fontStyleName; }
      set { m_fontStyleName = ms_fontStyleName = value; }
    }

    bool FontAA
    {
      get { return m_fontAA; }
      set { m_fontAA = ms_fontAA = value; }
    }

    string FontName
    {
      get { return m_fontName; }
      set { m_fontName = ms_fontName = value; }
    }

    public override ToolKeybinding[] DefaultKeyBindings
    {
      get
      {
        return MakeKeyBinding("T");
      }
    }

    public override bool UsesBrush
    {
      get
      {
        return false;
      }
    }

    public override string LocalisedName
    {
      get
      {
        return "ImageEditor_Tool_Text";
      }
    }

    public override string IconFile
    {
      get
      {
        return "icon_IE_text.png";
      }
    }

    public override string GetInfoMessage(ref string[] _retLocArgs)
    {
      return "ImageEditor_TextTool_Info";
    }

    public override string ToolCursor
    {
      get { return "NEW_text"; }
    }

    public override bool StopAnimOnEdit
    {
      get { return true; }
    }

    /// <summary>
    /// The timer is created only when none exists, which is the case after Deactivate clears it.
    /// The position reset keeps the preview at -1, -1 until the first move.
    /// </summary>
    public override bool Activate(int _mode)
    {
      if (!m_subbed)
      {
        IDE.OnSystemFontsUpdated += SystemFontsUpdated;
        m_subbed = true;
      }

      if (null == m_caretTimer)
      {
        m_caretTimer = new DranoTor(true, 500, CanRenderCaret);
        m_caretTimer.Start();
      }

      m_mx = m_my = -1;

      return false;
    }

    /// <summary>
    /// Timer callback; each tick flips caret visibility, so the preview caret blinks.
    /// </summary>
    void CanRenderCaret()
    {
      m_renderCaret = !m_renderCaret;
    }

    /// <summary>
    /// A commit is pending only while a box exists and its text is non-empty.
    /// </summary>
    public override bool CommitWaiting()
    {
      return (null != m_textBox && "" != m_textBox.Text);
    }

    /// <summary>
    /// No commit key list is given; insertion ends through a click outside the box or through
    /// CommitChanges and DiscardChanges.
    /// </summary>
    public override List<Key> CommitKeys
    {
      get
      {
        return null;
      }
    }

    public override void CommitChanges()
    {
      EndTextInsertion(true);
    }

    public override void DiscardChanges()
    {
      EndTextInsertion(false);
    }

    /// <summary>
    /// The font event is detached and the timer dropped before the open box is committed or
    /// discarded according to _writeChanges. This relies on Activate having created m_caretTimer.
    /// </summary>
    public override EditResult Deactivate(bool _writeChanges)
    {
      if (m_subbed)
      {
        IDE.OnSystemFontsUpdated -= SystemFontsUpdated;
        m_subbed = false;
      }

      m_caretTimer.Stop();
      m_caretTimer = null;
      EndTextInsertion(_writeChanges);

      return null;
    }

    /// <summary>
    /// Tears down without writing: any open box is destroyed directly, with no commit or preview
    /// step.
    /// </summary>
    public override void Destroy()
    {
      if (m_subbed)
      {
        IDE.OnSystemFontsUpdated -= SystemFontsUpdated;
        m_subbed = false;
      }

      if (null != m_caretTimer)
        m_caretTimer.Stop();

      if(m_textBox!=null)
        m_textBox.Destroy();

      base.Destroy();
    }

    /// <summary>
    /// Passes tool focus changes on to the open box, whose HasFocus decides whether keyboard input
    /// is forwarded.
    /// </summary>
    public override void Focus(bool _focus)
    {
      if (null == m_textBox)
        return;

      m_textBox.FocusChangeEvent(_focus);
    }

    public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
    {
      if (-1 == _buttonIndex)
        return null;

      // Flooring makes a click at -0.5 count as outside the image rather than as pixel 0.
      int mx = (int)System.Math.Floor(_px);
      int my = (int)System.Math.Floor(_py);

      // A new box starts only on a pixel inside the image; for a 100x50 image, mx must be 0..99
      // and my 0..49. Once a box exists, clicks anywhere are accepted so they can take focus away
      // from it.
      if (null == m_textBox && (my < 0 || m_editor.TargetImage.Height <= my || mx < 0 || m_editor.TargetImage.Width <= mx))
          return null;
      
      // While a box is open, every click goes to it and never starts a second box; a click that
      // leaves it unfocused commits the text.
      if (null != m_textBox)
      {
        m_textBox.MouseDown(_px, _py, (Core.Utils.eMouseButtons)(_buttonIndex + 1));//eg: click left (button 0) -> LeftMouseButton (1)
        //lose focus, and didnt click on another textbox
        if (!m_textBox.HasFocus)
          EndTextInsertion(true);
        return null;
      }

      // The int casts truncate rather than floor, but a box only starts where mx and my are
      // non-negative, and there both give the same pixel.
      BeginTextInsertion((int)_px, (int)_py, _buttonIndex);
      return null;
    }

    public override EditResult MouseInputMove(float _px, float _py, object _params = null)
    {
      // A move to a new position keeps the caret solid by stopping the blink timer; a move event
      // at the same position restarts blinking.
      m_overrideRenderCaret = (m_mx != _px || m_my != _py);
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

      if (null == m_textBox)
        return null;

      m_textBox.MouseOver(_px, _py);

      // Dragging is forwarded only while the pointer is inside the box.
      if (!m_textBox.IsPointInArea(_px, _py))
        return null;
      
      //all clear, drag
      m_textBox.SysFlags |= (eSystemFlags)((int)WindowManager.MouseButtons & 0x07);
      m_textBox.MouseMove(_px, _py, WindowManager.MouseButtons);

      return null;
    }

    public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
    {
      // Release clears all of the box's system flags, ending any drag begun in MouseInputMove, and
      // reports no button.
      if (null != m_textBox)
      {
        m_textBox.SysFlags = 0;
        m_textBox.MouseUp(_px, _py, Core.Utils.eMouseButtons.None);
      }

      return null;
    }

    public override EditResult KeyboardInputDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat, object _params = null)
    {
      // Keys reach the box only while it is open and focused; otherwise they are dropped here,
      // matching ConsumeKeyboardInput returning false.
      if (null == m_textBox || !m_textBox.HasFocus)
        return null;

      m_textBox.KeyDown(_key, _scanCode, _modifiers, _repeat);

      return null;
    }

    public override EditResult KeyboardInputPressed(char _c, object _params = null)
    {
      if (null == m_textBox || !m_textBox.HasFocus)
        return null;

      m_textBox.KeyPressed(_c);

      return null;
    }

    public override EditResult KeyboardInputUp(Key _key, uint _scanCode, object _params = null)
    {
      if (null == m_textBox || !m_textBox.HasFocus)
        return null;

      m_textBox.KeyUp(_key, _scanCode);

      return null;
    }

    /// <summary>
    /// The preview follows the mouse only while no box is open. Its point is shifted half a pixel
    /// left and half a line up so the text sits centred on the pointer.
    /// </summary>
    public override void OnRender(rect _contentArea)
    {
      base.OnRender(_contentArea);

      if (null != m_textBox)
        return;

      TextRenderer.DrawText(renderData, new point(m_mx - 0.5f, m_my - (m_config.LineHeight * 0.5f)), 0.0f, m_config, m_renderCaret, eFontAlign.Middle);
    }

    public override bool ConsumeKeyboardInput
    {
      get
      {
        if (null == m_textBox || !m_textBox.HasFocus)
          return false;//textbox consumes key input if active

        return true;
      }
    }

    /// <summary>
    /// The font is fetched first because its height centres the new box vertically on the click:
    /// with a 20-pixel font, a click at y=100 puts the box top at 100 - 10 = 90. FontAA false
    /// selects LCD rendering.
    /// </summary>
    private void BeginTextInsertion(int _x, int _y, int _buttonIndex)
    {
      //validate font
      FontTTF t = FontManager.GetFont(FontName, FontSize, eFontStyleFlags.None, FontAA ? eRenderMode.Normal : eRenderMode.Lcd, FontStyleName);

      if (null != m_textBox)
        m_textBox.Destroy();

      m_buttonIndex = _buttonIndex;
      m_textBox = new TextInputBox(m_editor,
                                   (int)(_x - TextInputBox.LeftTopOriginPoint.x),
                                   (int)(_y - System.Math.Round(t.GetHeight() * 0.5f)))
      {
          // The colour index is clamped to 0..1, so any button past the second takes the colour at
          // index 1.
          Colour = m_editor.GetDrawColour(Core.Utils.MathHelper.Clamp(_buttonIndex, 0, 1)),
          FontStyleName = FontStyleName,
          FontSize = FontSize,
          FontName = FontName,
          AA = FontAA
      };

      // The box is added to the editor's GUI container, from which EndTextInsertion later removes
      // it. The preview starts before the font is applied.
      m_editor.GUIContainer.AddChildGadget(m_textBox);

      m_editor.PreviewBegin(false);
      m_textBox.UpdateFont();
    }

    /// <summary>
    /// Detaches the box from the GUI, then commits or discards it; with no box this does nothing,
    /// since CommitChanges returns early.
    /// </summary>
    void EndTextInsertion(bool _writeChanges)
    {
      if (null != m_textBox)
        m_editor.GUIContainer.RemoveGadget(m_textBox);
      CommitChanges(_writeChanges);
    }
    
    /// <summary>
    /// Both paths close the preview over the box's text region. Writing first turns off the caret,
    /// boundary and selection and renders the box, then ends the preview with true and commits that
    /// region as a bitmap edit.
    /// </summary>
    void CommitChanges(bool _writeChanges = true)
    {
      if (null == m_textBox)
        return;

      m_textBox.RemoveMouseCursor();
      m_editor.PreviewUpdateEnd(m_textBox.TextRegion);

      if (!_writeChanges)
      {
        m_editor.PreviewEnd(false);
      }
      else
      {
        m_textBox.AllowCaret = false;
        m_textBox.ShowBoundary = false;
        m_textBox.AllowRender = true;
        m_textBox.ClearSelection();
        m_textBox.Render();

        m_editor.PreviewEnd(true);
        m_editor.CommitBitmapEdit(m_textBox.TextRegion);
      }

      // Either way the box is destroyed and cleared, so CommitWaiting turns false and the next
      // click inside the image opens a new box.
      m_textBox.Destroy();
      m_textBox = null;
    }

    /// <summary>
    /// Only a colour change for the button that opened the box recolours it; a box begun with
    /// button 0 ignores updates to index 1.
    /// </summary>
    public override void OnColourUpdated(Colour _colour, int _index)
    {
      if (null == m_textBox || _index != m_buttonIndex)
        return;

      m_textBox.Colour = _colour;
      m_textBox.UpdateFont();
    }

    /// <summary>
    /// Builds the panel from a layout and wires each control to update both the stored setting and,
    /// if a box is open, that box's font. It returns null when the layout's first entry is not a
    /// GUIBase. Each control is optional and is skipped when not found.
    /// </summary>
    public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
    {
        //build settings menu:
        //font family, font size, font style, anti aliasing
        GUIBase settings = _modulePackage.WindowManager.CreateLayout("Tool_Settings_TextTool")[0] as GUIBase;
        if (null == settings)
          return null;

        //findvaluebox for "FontSize" as NumericTextBox
        var fontSize = settings.FindGadget<NumericTextBox>("textbox_fontsize");
        if (null != fontSize)
        {
          fontSize.Text = FontSize.ToString();
          fontSize.OnUpdate += () =>
          {
            float fs;
            // Text that does not parse as a float leaves the size unchanged.
            if (!float.TryParse(fontSize.Text, out fs))//get as float, if valid float:
              return;

            FontSize = fs;

            if (null == m_textBox)
              return;

            m_textBox.FontSize = fs;
            m_textBox.UpdateFont();
          };
        }

        //findvaluebox for StyleName as combobox
        var styleName = settings.FindGadget<ComboBox>("combo_stylename");
        //add items into list
        m_fontList = settings.FindGadget<ComboBox>("combo_fonts");
        if (null != m_fontList)
        {
          UpdateFontList();
          //register onitemselected
          m_fontList.OnSelectionChange += (GUIBase _item) =>
          {
            string oldFamilyName = FontName;

            var label = _item as Label;
            if (null == label)
              return;

            FontName = label.Caption;

            // Only a real change of family refills the style list from that family and selects its
            // first style.
            if (oldFamilyName != FontName && null != styleName)
            {
              //get items from font
              var styles = FontManager.GetFontStyles(FontName);
              //set into list
              styleName.SelectionListBox.RemoveAllListItems(false);
              foreach (var ss in styles)
                styleName.SelectionListBox.AddListItem(new Label(ss));
              styleName.SelectionListBox.SelectFirstItem();
            }

            if (null == m_textBox)
              return;

            m_textBox.FontName = label.Caption;
            // The box's font update is put off to the next post-render callback, which removes
            // itself before running so the update happens once.
            WindowManager.OnPostRender += (int _desktopId, System.TimeSpan _delta) =>
            {
              WindowManager.OnPostRender.RemoveThis();
              m_textBox.UpdateFont();
            };
          };
        }

        if (null != styleName)
        {
          // The style list starts with the styles of the family named by FontName.
          var styles = FontManager.GetFontStyles(FontName);
          foreach (var ss in styles)
            styleName.SelectionListBox.AddListItem(new Label(ss));

          // Selects the stored style by name so the list matches FontStyleName.
          styleName.SelectionListBox.SelectListItems(new List<string>() { FontStyleName });

          styleName.OnSelectionChange += (GUIBase _item) =>
          {
            var label = _item as Label;
            if (null == label)
              return;

            FontStyleName = label.Caption;

            if (null == m_textBox)
              return;

            m_textBox.FontStyleName = label.Caption;
            m_textBox.UpdateFont();
          };
        }

        //findtoggle AntiAlias as CheckBox
        var toggle_AA = settings.FindGadget<CheckBox>("checkbox_aa");
        if (null != toggle_AA)
        {
          toggle_AA.OnUpdated += (bool _checked) =>
          {
            FontAA = _checked;

            if (null == m_textBox)
              return;

            m_textBox.AA = _checked;
            m_textBox.UpdateFont();
          };

          toggle_AA.Checked = FontAA;
        }

        // The preview style takes the stored font settings current when the panel is built.
        m_config.SetFont(FontName, FontSize, eFontStyleFlags.None, FontStyleName);

        return settings;
    }

    /// <summary>
    /// Refills the family list from FontManager and reselects the current family. It runs when the
    /// panel is built and whenever the system fonts change.
    /// </summary>
    void UpdateFontList()
    {
      if (null == m_fontList)
        return;

      m_fontList.SelectionListBox.RemoveAllListItems(true);

      foreach (var fam in FontManager.GetFontFamilyNames())
        m_fontList.SelectionListBox.AddListItem(new Label(fam));

      m_fontList.SelectionListBox.SelectListItems(new List<string>() { FontName });
    }

    void SystemFontsUpdated()
    {
      UpdateFontList();
    }
  }
}
