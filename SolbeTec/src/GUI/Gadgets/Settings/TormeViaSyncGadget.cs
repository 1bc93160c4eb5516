using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// Implementation of ISettingsGadget
    /// </summary>
    [SettingsGadget(ePrefType.tormevia_sso_login)] public class TormeViaSyncGadget : StackPanel, ISettingsGadget
    {
        #region Members

        /// <summary>
        /// Local copy of the preference object
        /// </summary>
        private Preference m_pref;
        /// <summary>
        /// The type of options resource these options are for
        /// </summary>
        private GMOptionsBase m_optionsResourceID;

        public Button button { get; private set; }
        /// <summary>
        /// Mediator that synchronises the settings for this preference
        /// </summary>
        private TormeViaSettingsMediator synchronizer;

        #endregion
        #region Properties

        /// <summary>
        /// Event: Value has been changed and needs to be saved
        /// </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Returned by ref so subscribers change the stored struct rather than a copy.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }

        /// <summary>
        /// Event: Options are being saved and need to be updated
        /// </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }
        /// <summary>
        /// Returns the name of the setting in the Preferences
        /// </summary>
        public string Name { get { return m_pref.name; } }
        #endregion

        /// <summary>
        /// This gadget holds no value of its own, so it always returns an empty string.
        /// </summary>
        public object GetSettings()
        {
            return "";
        }


        #region Handling Settings Input Changes

        /// <summary>
        /// Initialise the gadget with its resource and create the layout
        /// </summary>
        /// <param name="_pref"></param>
        /// <param name="_optionsResourceID"></param>
        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            m_pref = _pref;
            m_optionsResourceID = _optionsResourceID;
            // The mediator is looked up by preference name, so it must run after m_pref is set;
            // any gadget built for the same name gets the instance GetInstance returns for that
            // name.
            this.synchronizer = TormeViaSettingsMediator.GetInstance(_pref.name);
            AddLayout();
        }

        /// <summary>
        /// Layout the button gadget
        /// </summary>
        private void AddLayout()
        {
            this.StyleName = "settings_long_button";
            var ld = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_singlebutton"));
            AddLayout(ld, null);
            // LayoutCreated must come before FindGadget so the button from the layout can be
            // found.
            LayoutCreated();

            button = FindGadget<Button>("button", true);
            // When the layout has no gadget named "button", the panel shows without a click
            // handler and nothing is synchronised.
            if (button != null)
            {
                // Clicking runs the mediator's synchronise-and-update directly, so this gadget
                // never raises OnValueChanged or OnForceSave itself.
                button.OnButtonClick.DoEveryTime(new ButtonClick(this.synchronizer.SynchronizeWithGxcAndUpdate));
            }
        }


        /// <summary>
        /// Called when the value is changed
        /// </summary>
        public void UpdateValue(Preference _pref)
        {
            // Only logs; a change to the preference does not alter the button or the mediator.
            StudioConsole.WriteLine(eOutputStream.Output, "value updated");
        }
        #endregion
    }
}
