/*
 * Holds the curve editor's preference for how curve deletion is confirmed; the Prefs attribute
 * binds the property to the ConfirmDelete key, and the constructor starts it at ShowDialog.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    class AnimCurveEditorSettings
    {
        /// <summary>
        /// Kept as a constant so that the attribute, which needs a compile-time value, can use the
        /// same key.
        /// </summary>
        public const string ConfirmDelete = "cloud.AnimCurveEditor.Confirm Dialogs.deleteConfirm";

        [Prefs(
            ConfirmDelete,
            10,
            "Automatic button choice on curve deletion",
            "animcurve_automaticdeletion",
            ePrefType.Enum,
            new object[] { false, false })]
        public ConfirmDialog.eStandardAcceptancePreference deleteConfirm { get; set; }

        public AnimCurveEditorSettings()
        {
            // A new instance starts out showing the dialog.
            this.deleteConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
        }
    }
}
