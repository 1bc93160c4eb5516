/*
 * Declares the timeline editor's three user preferences, each tied by a Prefs attribute to a key,
 * a label, a further identifier and a value type, with defaults set in the constructor.
 */
using System;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.TimeLineEditor
{
    internal class TimeLineEditorPreferences
    {
        /// <summary>
        /// Both dialog keys are constants, so code outside the attributes can use the same strings;
        /// the third key is written inline.
        /// </summary>
        public const string ConfirmConvertDnD = "machine.Timelines.Convert DnD Confirm";
        public const string ShowWarning = "machine.Timelines.Show Warning Dialog";

        [ Prefs(ConfirmConvertDnD, "Automatic button choice on Drag and Drop conversion to script", "Settings_GMLVisualConvert",
            ePrefType.Enum) ]
        public ConfirmDialog.eStandardAcceptancePreference ConvertDnDChoice { get; set; }

        [ Prefs(ShowWarning, "Show a warning dialog on actions that can't be undone", "timeline_noundoactions",
            ePrefType.Enum) ]
        public ConfirmDialog.eStandardAcceptancePreference ShowWarningChoice { get; set; }

        /// <summary>
        /// This preference is a plain on/off flag, so it uses ePrefType.boolean rather than Enum.
        /// </summary>
        [ Prefs("machine.Timelines.Open New Moments", 
            "Open new moments for editing immediately", "timeline_opennewmoments",
            ePrefType.boolean) ]
        public bool OpenNewlyCreatedMoments { get; set; }

        /// <summary>
        /// Defaults: both dialog choices start at ShowDialog, and newly created moments open for
        /// editing.
        /// </summary>
        public TimeLineEditorPreferences()
        {
            ShowWarningChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            ConvertDnDChoice = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
            OpenNewlyCreatedMoments = true;
        }
    }
}
