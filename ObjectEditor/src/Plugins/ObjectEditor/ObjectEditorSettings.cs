/*
 * Defines the object editor preferences: four key constants and a property for each key, tagged
 * with Prefs. The constructor sets their defaults.
 */
using SolbeTec;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.ObjectEditor {

    #region Settings

    public class ObjectEditorSettings {
        public const string ConfirmConvertDnD = "machine.Object Editor.Confirm Dialogs.convertDnDConfirm";
        public const string PhysicsVertexLimitChoice = "machine.Object Editor.Confirm Dialogs.vertexLimitWarning";
        /// <summary>
        /// ObjectEditorModule2 passes this key to its event deletion dialogs.
        /// </summary>
        public const string PrefEventDeletionChoice = "machine.Object Editor.Confirm Dialogs.eventDeletion";
        public const string EventOpenInputPref = "cloud.Object Editor.EventOpenInput";

        /// <summary>
        /// Defaults: all three confirmation choices show their dialog, and events open on a double
        /// click.
        /// </summary>
        public ObjectEditorSettings() {
            EventConvertDnDChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            VertexLimitChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            EventDeletionChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            EventOpenInput = eEventClickType.DoubleClick;
        }

        /// <summary>
        /// Each Prefs attribute links its property to the matching key constant above and gives a
        /// description and a localisation key.
        /// </summary>
        [Prefs( ConfirmConvertDnD, "Automatic button choice on Drag and Drop conversion to script", "Settings_GMLVisualConvert", ePrefType.Enum, false, false )]
        public ConfirmDialog.eStandardAcceptancePreference EventConvertDnDChoice { get; set; }

        [Prefs( PhysicsVertexLimitChoice, "Show a message dialog when exceeding physics vertex limit", "SettingsVertexLimit", ePrefType.Enum, false, false )]
        public ConfirmDialog.eStandardAcceptancePreference VertexLimitChoice { get; set; }

        /// <summary>
        /// This attribute uses a different constructor form from the others, with an extra 0 after
        /// the key and no trailing flags.
        /// </summary>
        [Prefs( EventOpenInputPref, 0, "mouse click type to open object events", "ObjectEditor_EventOpenPref", ePrefType.Enum )]
        public eEventClickType EventOpenInput { get; set; }

        [Prefs( PrefEventDeletionChoice, "Automatic choice on event deletion", "ObjectEditor_EventDeletePref", ePrefType.Enum, false, false )]
        public ConfirmDialog.eStandardAcceptancePreference EventDeletionChoice { get; set; }
    }

    #endregion Settings
}
