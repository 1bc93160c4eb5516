/*
 * A zero-height settings gadget that reports the selected group's name. Initialise picks the game
 * or mod group manager, and GetSettings reads that shared manager's current selection, so whatever
 * sets that selection decides the saved value. Initialise must run before GetSettings.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    [SettingsGadget(ePrefType.tormevia_sso_groupName)]
    class OperaGroupNameSaver : StackPanel, ISettingsGadget
    {
        private IIdAndNameInforamitonManager groupsInforamiton;
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        public object GetSettings()
        {
            // Null when no group is selected.
            return groupsInforamiton.SelectedItemName;
        }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            // A zero pixel height keeps the gadget from taking up space in the layout.
            Height = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
            // Only names under "game.TormeVia.Game." use game groups; every other name, mod or not,
            // uses mod groups.
            groupsInforamiton = _pref.name.StartsWith("game.TormeVia.Game.") 
                ? GameGroupsInformationManager.Instance 
                : ModGroupsInformationManager.Instance;
        }

        /// <summary>
        /// The stored preference value is never read back here; the reported name comes only from
        /// the manager's selection.
        /// </summary>
        public void UpdateValue(Preference _pref)
        {
        }
    }
}
