/*
 * Settings gadget that places a UI-anchor editor beside a caption label and reports the editor's
 * edits as changes to the preference value. Initialise sets the caption from the preference's
 * localised description and then loads the stored value. UpdateValue pushes a value into the
 * editor with m_bIgnoreChange raised, so loading a value does not fire OnValueChanged. GetSettings
 * returns the editor's current value.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Inspector.RoomUI;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// A wrapper for the Inspector Gadget.
    /// </summary>
    [SettingsGadget(ePrefType.ui_anchor)]
    public class UIAnchorGadget : StackPanel, ISettingsGadget
    {
        private InspectorUIAnchor mAnchorGadget;
        private Label mLabel;
        /// <summary>
        /// True only while UpdateValue writes into the editor, so values loaded from code are not
        /// reported back as edits.
        /// </summary>
        private bool m_bIgnoreChange;

        // --- ISettingsGadget interface ---
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        public UIAnchorGadget()
        {
            // The label is added after the editor, so it sits after it in the stack panel.
            this.ResizeMode = eStackPanelResizeMode.ResizeAll;
            this.MarginTop = GUIMeasurement.DpiPixels(6.0f);
            this.MarginBottom = GUIMeasurement.DpiPixels(6.0f);

            mAnchorGadget = new InspectorUIAnchor();
            AddChildGadget(mAnchorGadget);

            mLabel = new Label
            {
                MarginLeft = GUIMeasurement.DpiPixels(10.0f),
            };
            AddChildGadget(mLabel);

            // The editor's value string is forwarded as it is, but only when the change did not
            // come from UpdateValue.
            mAnchorGadget.OnValueChanged.DoEveryTime((_strValue) =>
            {
                if (!m_bIgnoreChange)
                {
                    OnValueChanged.Throw(_strValue);
                }
            });
        }

        // --- ISettingsGadget interface ---

        public object GetSettings()
        {
            return mAnchorGadget.Value;
        }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            mLabel.LocalisationCaption = _pref.Attributes.localised_description;
            UpdateValue(_pref);
        }

        public void UpdateValue(Preference _pref)
        {
            // The flag is cleared right after the call, so it only suppresses events raised during
            // ValueFromString itself.
            m_bIgnoreChange = true;
            mAnchorGadget.ValueFromString(_pref.value.ToString());
            m_bIgnoreChange = false;
        }
    }
}
