/*
 * Two settings gadgets that show a GUID string held in m_setting, which starts as the preference
 * value and is replaced only by the generate button. Initialise registers a one-shot
 * layout-created handler, adds the layout and then raises LayoutCreated, so the handler finds the
 * text box and button, wires the button and shows the current value. GetSettings returns
 * m_setting, and UpdateValue leaves it untouched. The read-only gadget asks for confirmation and
 * stores the lowercase form, while the editable one generates at once and stores the upper-case
 * form.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

#nullable enable

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// Read-only identifier display. A new value is only generated after a yes/no confirmation.
    /// </summary>
    [SettingsGadget(ePrefType.guid_gadget)]  
    public class GuidGadget : StackPanel, ISettingsGadget
    {
        #region Public Variables

        /// <summary>
        /// Returned by ref, so listeners attached through this property go into the backing field
        /// itself rather than into a copy of it.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get { return ref m_backing_OnValueChanged; }
        }

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get { return ref m_backing_OnForceSave; }
        }

        #endregion
        
        #region Private Variables

        private TextBox? m_textbox;
        private Preference? m_pref;
        private Button? m_button;

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        /// <summary>
        /// The only value GetSettings reports. It starts as the preference value and changes only
        /// when a new GUID is generated.
        /// </summary>
        private string m_setting;

        #endregion
        

        #region Constructors
        #endregion

        #region Self Function

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_guid_gadget_panel";

            m_pref = _pref;
            // Stored as given. Later preference updates are ignored because UpdateValue does
            // nothing.
            m_setting = (string)_pref.value;

            // Rendering is hooked on every frame here, before the layout is added.
            OnRender.DoEveryTime(RenderContent);
            // Registered before AddLayout and LayoutCreated so the handler is already in place
            // when LayoutCreated fires below. Registered after those calls, it would miss that
            // event and the text box would never be filled.
            OnLayoutCreated.DoOnce(LastChanged_LayoutCreated);
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_guid_gadget"));
            // After this call m_textbox and m_button are assigned, which ApplySettings relies on.
            LayoutCreated();
        }
        #endregion

        #region Internal

        public void LastChanged_LayoutCreated()
        {
            m_textbox = this.FindGadget<TextBox>("setting_value");            
            // With editing blocked, the button is the only way to change the value shown.
            m_textbox.ReadOnly = true;
            
            m_button = this.FindGadget<Button>("generate_guid");
            // The enclosing handler runs once, so this click handler is attached only once and
            // each click opens one dialog.
            m_button.OnButtonClick.DoEveryTime(() =>
                MessageDialog.ShowYesNoDialog("ggs_game_guid_change_confirmation", GenerateNewGuid));

            ApplySettings();
        }
        
        /// <summary>
        /// Passed to the yes/no dialog as its callback, so it runs only through that dialog.
        /// </summary>
        private void GenerateNewGuid()
        {
            // Uses the standard lowercase hyphenated form of Guid.ToString().
            m_setting = System.Guid.NewGuid().ToString();
            
            // Listeners are notified before the text box is updated. Without listeners the change
            // stays local until GetSettings is called.
            if (this.OnValueChanged.HasListeners)
            {
                OnValueChanged.Throw(m_setting);
            }

            ApplySettings();
        }
        #endregion
        
        #region Interface Implementations and Virtuals

        public object GetSettings()
        {
            return m_setting;
        }
        
        /// <summary>
        /// Needs the layout to exist. Called before the layout-created handler has run, m_textbox
        /// is still null and setting Text throws.
        /// </summary>
        private void ApplySettings()
        {
            m_textbox!.Text = m_setting;
        }

        public void UpdateValue(Preference _pref)
        {
        }
        #endregion
    }

    /// <summary>
    /// Editable variant that uses a different layout and generates without confirmation. Typed
    /// edits are not read back, because GetSettings returns only the last generated or initial
    /// value.
    /// </summary>
    [SettingsGadget(ePrefType.guid_gadget_editable)]  
    public class GuidGadgetEditable : StackPanel, ISettingsGadget
    {
        #region Public Variables

        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get { return ref m_backing_OnValueChanged; }
        }

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get { return ref m_backing_OnForceSave; }
        }

        #endregion
        
        #region Private Variables

        private TextBox? m_textbox;
        private Preference? m_pref;
        private Button? m_button;
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        private string m_setting;

        #endregion
        

        #region Constructors
        #endregion

        #region Self Function

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_guid_gadget_panel";

            m_pref = _pref;
            // The cast throws InvalidCastException when the preference value is not a string. A
            // null value is stored as null.
            m_setting = (string)_pref.value;

            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(LastChanged_LayoutCreated);
            // The layout differs from the read-only variant, but it must still contain gadgets
            // named "setting_value" and "generate_guid".
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_guid_gadget_xbox_program"));
            LayoutCreated();
        }
        #endregion

        #region Internal

        public void LastChanged_LayoutCreated()
        {
            // Unlike the read-only variant, ReadOnly is not set, so the text can be typed over.
            m_textbox = this.FindGadget<TextBox>("setting_value");            
            
            m_button = this.FindGadget<Button>("generate_guid");
            // No confirmation here: each click replaces the value at once.
            m_button.OnButtonClick.DoEveryTime(() =>
            {
                // Upper-cased, unlike the read-only variant. For example, a generated value
                // becomes "3F2504E0-4F89-11D3-9A0C-0305E82C3301" instead of the lowercase form.
                m_setting = System.Guid.NewGuid().ToString().ToUpper();
                
                if (this.OnValueChanged.HasListeners)
                {
                    OnValueChanged.Throw(m_setting);
                }

                ApplySettings();
            });

            // Shows the initial value once the layout's text box exists.
            ApplySettings();
        }
        #endregion
        
        #region Interface Implementations and Virtuals

        public object GetSettings()
        {
            return m_setting;
        }
        
        /// <summary>
        /// Writes the generated value over any text typed into the box.
        /// </summary>
        private void ApplySettings()
        {
            m_textbox!.Text = m_setting;
        }

        public void UpdateValue(Preference _pref)
        {
        }
        #endregion
    }
}
