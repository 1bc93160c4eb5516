/*
 * Holds the curve editor's automatic answer for curve-deletion confirmation, exposed as a
 * preference through the Prefs attribute and starting at AlwaysCancel.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.AnimCurveEditor
{
    class AnimCurveEditorSettings
    {
        public AnimCurveEditorSettings()
        {
            deleteConfirm = ConfirmDialog.eStandardAcceptancePreference.AlwaysCancel;
        }

        /// <summary>
        /// Public constant so the attribute and other code can use the same preference key.
        /// </summary>
        public const string ConfirmDelete = "cloud.AnimCurveEditor.Confirm Dialogs.deleteConfirm";
        [Prefs(ConfirmDelete, PrefsCategories.Startup, "Automatic button choice on curve deletion", "animcurve_automaticdeletion", ePrefType.eStandardAcceptancePreference, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference deleteConfirm { get; set; }
    }
}
