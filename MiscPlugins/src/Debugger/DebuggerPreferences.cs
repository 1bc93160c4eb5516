/*
 * Holds the debugger settings. Each Prefs attribute binds a property to a preference key, an
 * ordering number, a description, a string key and a value type. The constructor supplies the
 * defaults. The key strings are public constants, so other code can name the same preferences.
 */
using System;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
	class DebuggerPreferences
	{
		public const string RealtimePref = "machine.General Settings.Debugging.RealtimeDebugging";
		public const string ExitMsgPref = "machine.General Settings.Debugging.AutomaticCloseChoice";
		public const string EventIconsPref = "machine.General Settings.Debugging.ShowEventIcons";

		[Prefs(ExitMsgPref, 0, "Automatic choice on closing the debugger", "Debugger_Pref_AutomaticCloseChoice", ePrefType.Enum, false, false)]
		public ConfirmDialog.eStandardConfirmPreference ExitChoice { get; set; }
		[Prefs(RealtimePref, 1, "Enable real-time debugging", "realtimedebugging", ePrefType.boolean)]
		public bool RealtimeDebugging { get; set; }
		[Prefs("machine.General Settings.Debugging.DebuggerPort", 7, "Port for Debugger to use", "debuggerporttouse", ePrefType.text_int, 1024, 65535)]
		public int PortForDebugger { get; set; }

		[Prefs(EventIconsPref, 8, "Show event icons in debugger resource view", "debuggershoweventicons", ePrefType.boolean)]
		public bool ShowEventIcons { get; set; }

		public DebuggerPreferences()
		{
			RealtimeDebugging = false;
			ExitChoice = ConfirmDialog.eStandardConfirmPreference.ShowDialog;
			// This default lies between the 1024 and 65535 given in the attribute above the
			// property.
			PortForDebugger = 6509;
			ShowEventIcons = true;
		}
	}
}
