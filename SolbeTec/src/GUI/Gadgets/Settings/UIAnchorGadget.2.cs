/*
 * A settings row that shows an anchor picker next to the preference's localised description label.
 * Picker changes are raised through OnValueChanged, except while UpdateValue is loading the stored
 * value, which m_bIgnoreChange suppresses. GetSettings returns the picker's current value.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Inspector.RoomUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Themes;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings;

[SettingsGadget(ePrefType.ui_anchor, null)]
public class UIAnchorGadget : StackPanel, ISettingsGadget
{
    private InspectorUIAnchor mAnchorGadget;
    private Label mLabel;
    /// <summary>
    /// Set only for the span of UpdateValue.
    /// </summary>
    private bool m_bIgnoreChange;

    /// <summary>
    /// The picker is added before the label, so it comes first in the stack. Both get 6 DPI-pixel
    /// margins from the panel above and below.
    /// </summary>
    public UIAnchorGadget()
    {
        ResizeMode = eStackPanelResizeMode.ResizeAll;
        MarginTop = GUIMeasurement.DpiPixels(6);
        MarginBottom = GUIMeasurement.DpiPixels(6);

        mAnchorGadget = new InspectorUIAnchor();
        AddChildGadget(mAnchorGadget);

        mLabel = new Label
        {
            MarginLeft = GUIMeasurement.DpiPixels(10)
        };
        AddChildGadget(mLabel);

        // This handler drops changes while m_bIgnoreChange is set, so loading a value is not
        // reported as an edit.
        mAnchorGadget.OnValueChanged.DoEveryTime((string _strValue) =>
        {
            if (!m_bIgnoreChange)
            {
                OnValueChanged.Throw(_strValue);
            }
        });
    }

    public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
    private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

    public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;
    private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

    public object GetSettings()
    {
        return mAnchorGadget.Value;
    }

    public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
    {
        mLabel.LocalisationCaption = _pref.Attributes.localised_description;

        // The first value is loaded through the same guarded path as later updates.
        UpdateValue(_pref);
    }

    public void UpdateValue(Preference _pref)
    {
        // If the picker raises its change event inside ValueFromString, the flag makes the handler
        // drop it.
        m_bIgnoreChange = true;
        mAnchorGadget.ValueFromString(_pref.value.ToString());
        m_bIgnoreChange = false;
    }
}
