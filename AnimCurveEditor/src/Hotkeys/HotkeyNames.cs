/*
 * Defines the constant string names for the curve editor's hotkeys; Duplicate carries a dotted
 * prefix, while the other three are plain labels.
 */
using Core.CoreOS.Input;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.AnimCurveEditor.Hotkeys
{
    /// <summary>
    /// hotkey constants
    /// </summary>
    public static class HotkeyNames
    {
        public const string DisplayDevPath = "ACE Dev Path Display";

        public const string AddCurve = "Add Curve";

        public const string SetRange = "Set Range";

        public const string Duplicate = "AnimCurveEditor.Duplicate";
    }
}
