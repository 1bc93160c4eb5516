/*
 * Settings panel for the backdrop tool. Setup binds the canvas settings to the layout, wires the
 * backdrop toggle checkbox, limits the file input to image files, and shows or deactivates the
 * image settings panel to match the checkbox. A missing layout, checkbox or panel is reported
 * through YYDebug.MissingLayout, and the remaining wiring is skipped.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class SequenceCanvasBackdropTool : ToolWidget.ToolWidget.IToolSettings
{
  private SequenceCanvas m_owner;
  private CheckBox m_checkbox;
  private StackPanel m_imageReferencePanel;

  public string LayoutName => "SequenceEditor_BackdropToolToggle";

  public SequenceCanvasBackdropTool(SequenceCanvas owner) => this.m_owner = owner;

  public void Setup(GUIBase _gadget, ToolWidget.ToolWidget.SettingsPopup _parent)
  {
    GUIBase guiBase = _gadget;
    if (guiBase == null)
    {
      YYDebug.MissingLayout(this.LayoutName, nameof (Setup), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceCanvas\\SequenceCanvasBackdropTool.cs", 28);
    }
    else
    {
      // The settings are bound only when the settings object implements IChangeable.
      if (this.m_owner.CanvasSettings is IChangeable canvasSettings)
        guiBase.BindModelObject((IChangeable) canvasSettings);
      this.m_checkbox = guiBase.FindGadget<CheckBox>("backdrop_image_settings_toggle");
      if (this.m_checkbox != null)
      {
        this.m_checkbox.OnValueChanged.DoEveryTime(new InputValueChanged(this.OnCheckboxToggled));
      }
      else
      {
        YYDebug.MissingLayout(this.LayoutName, nameof (Setup), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceCanvas\\SequenceCanvasBackdropTool.cs", 43);
        return;
      }
      this.m_imageReferencePanel = guiBase.FindGadget<StackPanel>("backdrop_image_settings_panel");
      if (this.m_imageReferencePanel == null)
      {
        YYDebug.MissingLayout(this.LayoutName, nameof (Setup), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceCanvas\\SequenceCanvasBackdropTool.cs", 50);
      }
      else
      {
        FileInputGadget gadget = guiBase.FindGadget<FileInputGadget>("backdrop_file_input");
        if (gadget != null)
          gadget.SetFilterType("FileFilters_ImageFiles", TelvoTia.GetExtensionFilter());
        // This call runs once by hand so that the panel's initial state matches the checkbox
        // before any user change. It needs both gadgets found above to be present.
        this.OnCheckboxToggled("");
      }
    }
  }

  /// <summary>
  /// The panel and its children are deactivated while the checkbox is unchecked.
  /// </summary>
  private void OnCheckboxToggled(string _value) => this.m_imageReferencePanel.DeactivateRecursively(!this.m_checkbox.Checked);
}
