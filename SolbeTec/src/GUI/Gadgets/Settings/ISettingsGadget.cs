/*
 * Contract for a preference-editing gadget: Initialise binds a Preference and an options resource,
 * UpdateValue refreshes from one, and GetSettings returns an untyped object.
 */
using System;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    public interface ISettingsGadget
    {
        void Initialise(Preference _pref, GMOptionsBase _optionsResourceID);
        Object GetSettings();
        void UpdateValue(Preference _pref);

        /// <summary>
        /// Both events are returned by ref, so subscribing changes the stored event struct, not a
        /// copy.
        /// </summary>
        ref Core.Utils.WeakEventStruct<InputValueChanged> OnValueChanged { get; }
        ref Core.Utils.WeakEventStruct<InputValueChanged> OnForceSave { get; }
    }
}
