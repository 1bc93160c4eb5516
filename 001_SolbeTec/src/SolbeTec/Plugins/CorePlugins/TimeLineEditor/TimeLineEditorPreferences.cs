/*
 * Holds three timeline editor settings as properties, each tagged with a Prefs attribute that
 * pairs it with a key string, a description, an identifier and a value type. The constructor
 * supplies the starting values.
 */
namespace SolbeTec.Plugins.CorePlugins.TimeLineEditor
{
    using SolbeTec.Core.Utils.Preferences;
    using SolbeTec.GUI.Gadgets;

    class TimeLineEditorPreferences
    {
        /// <summary>
        /// Each key is a const so the Prefs attributes below can refer to it, since attribute
        /// arguments must be compile-time constants.
        /// </summary>
        public const string ConfirmConvertDnD = "machine.Timelines.Convert DnD Confirm";                  // ask to convert a DnD-ed object into a script?
        public const string ShowWarning       = "machine.Timelines.Show Warning Dialog";                  // warn about actions that are not undo-able?

        [Prefs( TimeLineEditorPreferences.ConfirmConvertDnD, "Automatic button choice on Drag and Drop conversion to script",
            "Settings_DnDConvert", ePrefType.Enum, false, false )]
        public ConfirmDialog.eStandardAcceptancePreference ConvertDnDChoice { get; set; }

        [Prefs( TimeLineEditorPreferences.ShowWarning, "Show a warning dialog on actions that can't be undone", 
            "timeline_noundoactions", ePrefType.Enum, false, false )]
        public ConfirmDialog.eStandardAcceptancePreference ShowWarningChoice { get; set; }

        /// <summary>
        /// Unlike the other two settings, this key is written inline and has no named constant.
        /// </summary>
        [Prefs( "machine.Timelines.Open New Moments", "Open new moments for editing immediately",
            "timeline_opennewmoments", ePrefType.boolean, false, false )]
        public bool OpenNewlyCreatedMoments { get; set; }

        /// <summary>
        /// The defaults are Never for both dialog choices and true for opening new moments.
        /// </summary>
        public TimeLineEditorPreferences()
        {
            ShowWarningChoice       = ConfirmDialog.eStandardAcceptancePreference.Never;
            ConvertDnDChoice        = ConfirmDialog.eStandardAcceptancePreference.Never;
            OpenNewlyCreatedMoments = true;
        }
    }
}
