/*
 * Shows two checkboxes bound to the Android options object passed to Initialise. Once the layout
 * exists, it copies that object's two ProGuard flags into the checkboxes, and each click writes
 * straight back into the object. The checkbox handlers make shrinking depend on minifying: turning
 * shrinking on also turns minifying on, and turning minifying off also clears shrinking. Saving
 * returns no value; GetSettings and UpdateSettings only ask for the project to be saved, so the
 * edited options object carries the change.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.AndroidProguardOptions, typeof(AndroidProguardOptions))]
    public class AndroidProguardOptionsGadget : StackPanel, ISettingsGadget
    {
        public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
        public WeakEvent<InputValueChanged> OnForceSave { get; set; }
        GMAndroidOptions mOptions = null;
        CheckBox mMinifying = null;
        CheckBox mShrinking = null;

        public AndroidProguardOptionsGadget() { }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
	        StyleName = "settings_gadget_stack_panel_vertical";
	        OnRender += RenderContent;
	        OnLayoutCreated += Gadget_LayoutCreated;
	        // The cast gives null for any options object that is not GMAndroidOptions, and
	        // ApplySettings and both handlers read through mOptions, so callers must pass the
	        // Android options.
	        mOptions = _optionsResourceID as GMAndroidOptions;
	
	        ResourceID layoutResource = LayoutManager.RetrieveLayoutID("settings_layout_androidproguardgadget");
	        AddLayout(LayoutManager.RetrieveLayout(layoutResource), null);
	
			LayoutCreated();
        }

        private void Gadget_LayoutCreated()
        {
	        OnLayoutCreated.RemoveThis();

			mMinifying = FindGadget<CheckBox>("minifying", true);
			mShrinking = FindGadget<CheckBox>("shrinking", true);

			// The checkboxes are filled from the stored options before this gadget's handlers are
			// attached, so this initial load does not write back into mOptions or raise
			// OnValueChanged.
			ApplySettings();

	        // add event handlers for layout gadgets
	        if (OnValueChanged != null)
        	{
        		// Handlers are attached only if the host set OnValueChanged before the layout was
        		// created; if it is set later, clicks no longer reach mOptions.
        		if (mMinifying != null)
	        		mMinifying.OnValueChanged += delegate(string value) {
	        			mOptions.option_android_proguard_minifying = mMinifying.Checked;
	        			// Example: with shrinking on, clicking minifying off saves minifying as
	        			// false and also forces shrinking to false on both the checkbox and the
	        			// options.
	        			if (mShrinking.Checked && !mMinifying.Checked) {
	        				mOptions.option_android_proguard_shrinking = mShrinking.Checked = false;
	        			}
		        		OnValueChanged.Throw(value);
		        	};
				if (mShrinking != null)
	        		mShrinking.OnValueChanged += delegate(string value) {
	        			mOptions.option_android_proguard_shrinking = mShrinking.Checked;
	        			if (mShrinking.Checked) {
	        				mOptions.option_android_proguard_minifying = mMinifying.Checked = true;
	        			}
		        		OnValueChanged.Throw(value);
		        	};
        	}
        }

        private void ApplySettings()
        {
	        if (mMinifying != null)
	        	mMinifying.Checked = mOptions.option_android_proguard_minifying;
			if (mShrinking != null)
	        	mShrinking.Checked = mOptions.option_android_proguard_shrinking;
        }

        public object GetSettings()
        {
	        UpdateSettings();
	        return null; // wait for the whole options structure to be saved
        }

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
