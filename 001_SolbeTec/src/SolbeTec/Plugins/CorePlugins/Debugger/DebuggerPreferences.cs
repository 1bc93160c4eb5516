/*
 * Holds the debugger's user settings as properties, each tied by a Prefs attribute to a preference
 * key, a label and a preference type, with defaults set in the constructor.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.Debugger
{
    class DebuggerPreferences
    {
        /// <summary>
        /// The key strings are public constants so other code can refer to these preferences by
        /// name; the port key is written only inside its attribute.
        /// </summary>
        public const string RealtimePref = "machine.General Settings.Debugging.RealtimeDebugging";
        public const string ExitMsgPref = "machine.General Settings.Debugging.AutomaticCloseChoice";
        public const string EventIconsPref = "machine.General Settings.Debugging.ShowEventIcons";

        [Prefs(ExitMsgPref,
            0,
            "Automatic choice on closing the debugger",
            "Debugger_Pref_AutomaticCloseChoice",
            ePrefType.Option,
            false,
            false)]
        public ConfirmDialog.eStandardConfirmPreference ExitChoice { get; set; }

        [Prefs(RealtimePref,
            1,
            "Enable real-time debugging",
            "realtimedebugging",
            ePrefType.boolean)]
        public bool RealtimeDebugging { get; set; }

        /// <summary>
        /// The two trailing numbers passed with this integer text preference are 1024 and 65535,
        /// and the default port 6509 falls between them.
        /// </summary>
        [Prefs("machine.General Settings.Debugging.DebuggerPort",
            7,
            "Port for Debugger to use",
            "debuggerporttouse",
            ePrefType.text_int,
            1024,
            65535)]
        public int PortForDebugger { get; set; }

        [Prefs(EventIconsPref,
            8,
            "Show event icons in debugger resource view",
            "debuggershoweventicons",
            ePrefType.boolean)]
        public bool ShowEventIcons { get; set; }

        /// <summary>
        /// Defaults are real-time debugging off, the close choice set to always ask, port 6509 and
        /// event icons shown.
        /// </summary>
        public DebuggerPreferences()
        {
            RealtimeDebugging = false;
            ExitChoice = ConfirmDialog.eStandardConfirmPreference.AlwaysAsk;
            PortForDebugger = 6509;
            ShowEventIcons = true;
        }
    }
}
