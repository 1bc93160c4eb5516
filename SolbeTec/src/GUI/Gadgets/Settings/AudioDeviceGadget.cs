using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// A preference editor gadget, that allows the user to select an installed device.
    /// </summary>
    [SettingsGadget(ePrefType.audio_device_gadget)]
    internal sealed class AudioDeviceGadget : StackPanel, ISettingsGadget
    {
        /// <summary>
        /// Holds the device name, or its "${key}" localisation form, that GetSettings returns.
        /// </summary>
        private string m_setting;

        /// <summary>   Whether the combo box value changes are already passed on. </summary>
        private bool m_valueForwarded;

        /// <summary>   The on value changed event store. </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

        /// <summary>   The on force save event store. </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
		
		/// <summary>
		/// The on value changed event. This Event is raised when a new value is set.
		/// This is always raised regardless of whether or not any listeners are present.
		/// </summary>
		public ref WeakEventStruct<InputValueChanged> OnValueChanged
		{
			get { return ref m_backing_OnValueChanged; }
		}

		/// <summary>
		/// The on force save event. This event is only raised when the value is changed via the text box,
		/// and forces the settings to save immediately, at the cost of potential performance.
		/// </summary>
		public ref WeakEventStruct<InputValueChanged> OnForceSave
		{
			get { return ref m_backing_OnForceSave; }
		}

        /// <summary>   Initializes this object. </summary>
        /// <param name="_pref">                The preference. </param>
        /// <param name="_optionsResourceID">   char array resource identifier. </param>
        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(ThisLayoutCreated);

            // Becomes null when the preference value is not a string.
            m_setting = _pref.value as string; 
            ResizeMode = eStackPanelResizeMode.ResizeAll;
        }

        /// <summary>
        /// When the layout has been created.
        /// </summary>
        private void ThisLayoutCreated()
        {
            // Both gadgets are looked up by name in the layout; when one is missing, that part of
            // the behaviour is skipped instead of failing.
            var btn = this.FindGadget<Button>("refresh_button", true);
            if (btn != null)
                btn.OnButtonClick.DoEveryTime(RefreshDevices);

            var cbx = this.FindGadget<ComboBox>("setting_value", true);
            if (cbx != null)
                cbx.OnSelectionChange.DoEveryTime(Combobox_Updated);

            // Fills the list once the combo box exists, because RefreshDevices does nothing
            // without it.
            RefreshDevices();
        }

        private void RefreshDevices()
        {
            var cbx = this.FindGadget<ComboBox>("setting_value", true);
            if (cbx == null)
                return;

            // Clears the list first so that refreshing does not add duplicate entries.
            cbx.SelectionListBox.RemoveAllListItems();

            // The command is expected to return a List<string>; any other type makes this cast
            // throw.
            var devices = (List<string>)Command.execute("audio_device_manager_list", new object());

            // Get the currently selected device.
            var selectedDev = (string)Command.execute("audio_device_manager_get_preferred", new object());

            bool entrySet = false;

            foreach (var dev in devices)
            {
                var label = new Label(dev);

                // Check if the device name is a localisation resource
                if (dev.StartsWith("${"))
                    label.LocalisationCaption = dev.Replace("${", "").Replace("}", "");

                cbx.AddItem(label);

                // Chooses the entry that matches the preferred device; if several entries share
                // that name, the last one is selected.
                if (dev == selectedDev)
                {
                    cbx.SelectionListBox.SelectLastItem(true);
                    entrySet = true;
                }
            }

            // When the preferred device is not in the list, the first entry is selected; with an
            // empty list nothing is selected.
            if (!entrySet)
                cbx.SelectionListBox.SelectFirstItem(true);

            // If we're listening on event updates,
            // pass the changes on.
            if (OnValueChanged.HasListeners && !m_valueForwarded)
            {
                m_valueForwarded = true;
                cbx.OnValueChanged.DoEveryTime(
                    delegate(string value)
                    {
                        OnValueChanged.Throw(value);
                    });
            }
        }

        private void Combobox_Updated(GUIBase _item)
        {
            Label lbl = _item as Label;
            if (lbl != null)
            {
                // Turns a localised entry back into its "${key}" form so the stored value matches
                // how the device list reports it.
                this.m_setting = string.IsNullOrWhiteSpace(lbl.LocalisationCaption) ? lbl.Caption : "${" + lbl.LocalisationCaption + "}";
            }
        }

        /// <summary>   Gets the settings. </summary>
        /// <returns>   The settings. </returns>
        public object GetSettings()
        {
            return m_setting;
        }

        /// <summary>   Updates the value. </summary>
        /// <param name="_pref">    The preference. </param>
        public void UpdateValue(Preference _pref)
        {
        }
    }
}
