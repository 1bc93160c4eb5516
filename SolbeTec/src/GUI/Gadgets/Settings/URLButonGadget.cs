/*
 * Settings gadget with a single button that opens the preference's value as a URL in the browser.
 * Initialise keeps the preference and options resource, builds the button from the
 * "settings_layout_singlebutton" layout, and starts watching an options property. The property to
 * watch is named by the preference's first parameter. The button is deactivated whenever the
 * gadget itself is deactivated or the URL is empty, and this is checked again on each watched
 * change and each Deactivated change. Destroy stops the watch.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.url_button)]
    public class URLButonGadget : StackPanel, ISettingsGadget
    {
        private Preference m_pref;
        private GMOptionsBase m_optionsResourceID;

        public Button button { get; private set; }

        // ---------------- ISettingsGadget interface -------------------------

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }

        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get { return ref m_backing_OnForceSave; } }

        /// <summary>
        /// Read from m_pref on every access, so it always reflects the preference object's current
        /// value; m_pref is only set in Initialise.
        /// </summary>
        private string url => m_pref.value.ToString();

        /// <summary>
        /// Only null or empty counts as invalid; the URL's format is not checked.
        /// </summary>
        private bool urlIsValid => !string.IsNullOrEmpty(url);

        public override bool Deactivated
        {
            get => base.Deactivated;
            set
            {
                // Deactivating the gadget also deactivates the button, and reactivating it
                // re-enables the button only if the URL is non-empty.
                base.Deactivated = value;
                SetActiveDependingOnValue();
            }
        }

        public object GetSettings() { return url; }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            m_pref = _pref;
            m_optionsResourceID = _optionsResourceID;

            AddLayout();
            
            SetActiveDependingOnValue();
            StartWatchingForChanges();
        }

        private void AddLayout()
        {
            StyleName = "settings_long_button";

            var layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_singlebutton"));
            AddLayout(layout, null);
            LayoutCreated();

            // The button is looked up by the name "button" in the loaded layout; if it is not
            // found, no label or click handler is set.
            button = FindGadget<Button>("button");
            if (button != null)
            {
                button.LocalisedLabel = m_pref.Attributes.localised_description;
                button.OnButtonClick.DoEveryTime(OnButtonClick);
            }
        }

        public void OnButtonClick()
        {
            // A click with an empty URL does nothing.
            if (urlIsValid)
            {
                IDE.OpenTormeViaBrowser(url);
            }
        }

        private void StartWatchingForChanges()
        {
            // The cast requires the parameters to be an object array with at least one element,
            // whose text names the options property to watch.
            string propertyOptions = ((object[]) m_pref.Attributes.parameters)[0].ToString();
            m_optionsResourceID.StartWatchingForChange(OnUrlChanged, propertyOptions);
        }

        public void OnUrlChanged(object _sender, string _property)
        {
            // The sender and property name are not used; any reported change just re-evaluates the
            // button state.
            SetActiveDependingOnValue();
        }

        private void SetActiveDependingOnValue()
        {
            button.Deactivated = Deactivated || !urlIsValid;
        }

        public override void Destroy()
        {
            base.Destroy();
            // The watch is removed with the wildcard property rather than the specific property
            // passed when it was started.
            m_optionsResourceID.StopWatchingForChange(OnUrlChanged, Changeable.Wildcard);
        }

        public void UpdateValue(Preference _pref)
        {
        }
    }
}
