/*
 * Wires the backdrop settings popup: it binds the layout to the canvas settings when they support
 * change notification, limits the file picker to image files, and keeps the image settings panel
 * inactive while the toggle checkbox is unchecked. Setup reports the missing layout and stops
 * early if the layout, checkbox or panel is absent, while the file input is optional.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class SequenceCanvasBackdropTool : ToolWidget.ToolWidget.IToolSettings
{
    private SequenceCanvas m_owner;

    private CheckBox m_checkbox;

    private StackPanel m_imageReferencePanel;

    public string LayoutName => "SequenceEditor_BackdropToolToggle";

    public SequenceCanvasBackdropTool(SequenceCanvas owner)
    {
        m_owner = owner;
    }

    public void Setup(GUIBase _gadget, ToolWidget.ToolWidget.SettingsPopup _parent)
    {
        GUIBase backdropLayout = _gadget;
        if (backdropLayout == null)
        {
            YYDebug.MissingLayout(LayoutName, "Setup");
            return;
        }
        IChangeable changeable = m_owner.CanvasSettings as IChangeable;
        if (changeable != null)
        {
            backdropLayout.BindModelObject(changeable);
        }
        m_checkbox = backdropLayout.FindGadget<CheckBox>("backdrop_image_settings_toggle");
        if (m_checkbox == null)
        {
            YYDebug.MissingLayout(LayoutName, "Setup");
            return;
        }
        m_checkbox.OnValueChanged.DoEveryTime(OnCheckboxToggled);
        m_imageReferencePanel = backdropLayout.FindGadget<StackPanel>("backdrop_image_settings_panel");
        if (m_imageReferencePanel == null)
        {
            YYDebug.MissingLayout(LayoutName, "Setup");
            return;
        }
        FileInputGadget fileInput = backdropLayout.FindGadget<FileInputGadget>("backdrop_file_input");
        if (fileInput != null)
        {
            fileInput.SetFilterType("FileFilters_ImageFiles", TelvoTia.GetExtensionFilter());
        }
        // Applies the checkbox's starting state to the panel at once; the handler ignores its
        // argument, so an empty string is enough.
        OnCheckboxToggled(string.Empty);
    }

    private void OnCheckboxToggled(string _value)
    {
        // Deactivating recursively makes every control inside the panel follow the checkbox.
        m_imageReferencePanel.DeactivateRecursively(!m_checkbox.Checked);
    }
}
