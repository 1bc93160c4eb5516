/*
 * Settings gadget that shows the Android ProGuard minifying and shrinking checkboxes and writes
 * their state straight into the GMAndroidOptions resource. Initialise loads the layout; once it is
 * created, the checkboxes are looked up, filled from the options and wired so shrinking can only
 * be on while minifying is on. Changes are announced through OnValueChanged, and saving is left to
 * a project save request rather than to returned settings.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.children, typeof(AndroidProguardOptions))]
    public class AndroidProguardOptionsGadget : StackPanel, ISettingsGadget
    {
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;
        /// <summary>
        /// The options resource being edited; null if Initialise was given any other options type.
        /// </summary>
        GMAndroidOptions mOptions = null;
        CheckBox mMinifying = null;
        CheckBox mShrinking = null;

        public AndroidProguardOptionsGadget() { }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_gadget_stack_panel_vertical";
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(Gadget_LayoutCreated);
            mOptions = _optionsResourceID as GMAndroidOptions;

            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_androidproguardgadget")));

            LayoutCreated();
        }

        private void Gadget_LayoutCreated()
        {
            // Either checkbox stays null if the layout lacks it, and ApplySettings and the handler
            // wiring skip a null box.
            mMinifying = FindGadget<CheckBox>("minifying", true);
            mShrinking = FindGadget<CheckBox>("shrinking", true);

            ApplySettings();

            // add event handlers for layout gadgets
            if (mMinifying != null)
                mMinifying.OnValueChanged.DoEveryTime((string value) =>
                {
                    mOptions.option_android_proguard_minifying = mMinifying.Checked;
                    // Unchecking minifying also clears shrinking; with both checked, unticking
                    // minifying sets shrinking to false in the checkbox and in the options.
                    if (mShrinking.Checked && !mMinifying.Checked)
                    {
                        mOptions.option_android_proguard_shrinking = mShrinking.Checked = false;
                    }
                    OnValueChanged.Throw(value);
                });
            if (mShrinking != null)
                mShrinking.OnValueChanged.DoEveryTime((string value) =>
                {
                    mOptions.option_android_proguard_shrinking = mShrinking.Checked;
                    // Checking shrinking forces minifying on as well, keeping shrinking dependent
                    // on minifying.
                    if (mShrinking.Checked)
                    {
                        mOptions.option_android_proguard_minifying = mMinifying.Checked = true;
                    }
                    OnValueChanged.Throw(value);
                });
        }

        private void ApplySettings()
        {
            if (mMinifying != null)
                mMinifying.Checked = mOptions.option_android_proguard_minifying;
            if (mShrinking != null)
                mShrinking.Checked = mOptions.option_android_proguard_shrinking;
        }

        /// <summary>
        /// Returns null because the values are already written into the options resource; the call
        /// only requests a project save.
        /// </summary>
        public object GetSettings()
        {
            UpdateSettings();
            return null; // wait for the whole options structure to be saved
        }

        /// <summary>
        /// Re-reads both checkboxes from the options resource; the preference argument is not used.
        /// </summary>
        public void UpdateValue(Preference _pref)
        {
            ApplySettings();
        }

        public void UpdateSettings()
        {
            FileIO.RequestProjectSave();
        }
    }
}
