/*
 * Settings gadget that shows the project's last save time, read-only, formatted with
 * RuntimerGadget.DATE_FORMAT. Initialise loads the layout, whose creation handler finds the
 * textbox and fills it. It also subscribes to IDE.OnProjectSaved so the text refreshes after each
 * save. The save subscription is removed when the gadget is destroyed. GetSettings returns the
 * same formatted string.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Timers;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.last_changed_label)]
    public class LastChangedLabel : StackPanel, ISettingsGadget
    {
        private TextBox m_textbox;

        private Preference m_pref;
        private string m_setting;

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged; public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave; public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;


        /// <summary>
        /// The options resource is ignored; this just forwards to the one-argument form.
        /// </summary>
        public void Initialise(Preference _pref, SolbeTec.Resources.GMOptionsBase _optionsResourceID) { Initialise(_pref); }


        public void Initialise(Preference _pref)
        {
            StyleName = "settings_last_changed_panel";
            OnRender += RenderContent;
            OnLayoutCreated.DoEveryTime(LastChanged_LayoutCreated);

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_last_changed"));
            
            LayoutCreated();

            IDE.OnProjectSaved += OnProjectSaved;
            OnDestroyed += _gadget =>
            {
                // Removes itself, then drops the save handler, so a destroyed gadget gets no
                // further save callbacks.
                OnDestroyed.RemoveThis();
                IDE.OnProjectSaved -= OnProjectSaved;
            };
        }
        private void OnProjectSaved(bool _success, System.Exception _serialiseException)
        {
            // Refreshes on every save event, failed ones included, from the recorded last save
            // time.
            m_textbox.Text = m_setting = IDE.RunTimers.ProjectLastSaveTime().ToString(RuntimerGadget.DATE_FORMAT);
        }

        public void LastChanged_LayoutCreated()
        {
            // Unhooks itself on its first run, so the textbox lookup happens once despite
            // DoEveryTime.
            OnLayoutCreated.RemoveThis();

            m_textbox = this.FindGadget<TextBox>("setting_value", true);
            m_textbox.ReadOnly = true;
            m_textbox.Text = m_setting = IDE.RunTimers.ProjectLastSaveTime().ToString(RuntimerGadget.DATE_FORMAT);
        }

        /// <summary>
        /// The formatted save time, or null until the layout handler has run.
        /// </summary>
        public object GetSettings()
        {
            return m_setting;
        }

        private void ApplySettings()
        {

        }

        public void UpdateValue(Preference _pref)
        {

        }
    }
}
