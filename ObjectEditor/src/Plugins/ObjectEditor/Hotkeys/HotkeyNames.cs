/*
 * Holds object editor hotkey identifiers as string constants, so callers share one spelling; being
 * const, the values are compiled into each referencing assembly.
 */
namespace SolbeTec.Plugins.ObjectEditor.Hotkeys
{
    #region Name constants

    public static class HotkeyNames
    {
		/// <summary>
		/// Identifiers here come in two forms: dotted names with an ObjectEditor prefix, like these
		/// two, and plain phrases with spaces.
		/// </summary>
		public const string JumpToStart = "ObjectEditor.JumpToStart";
		public const string JumpToEnd = "ObjectEditor.JumpToEnd";
		public const string EditMask = "Edit Mask";
		public const string AddChild = "Add Child";
		public const string AddEvent = "Add Event";
		public const string AddVariable = "Add Variable";
		public const string EditParent = "Edit Parent";
		public const string ModifyCollisionShape = "Modify Collision Shape";
		public const string OpenEventsWindow = "Open Events Window";
		public const string OpenParentWindow = "Open Parent Window";
		public const string OpenPhysicsWindow = "Open Physics Window";
		public const string OpenVariableDefinitions = "Open Variable Definitions";
		public const string SelectMask = "Select Mask";
		public const string SelectParent = "Select Parent";
		/// <summary>
		/// The dotted prefixed form resumes after the run of plain spaced names.
		/// </summary>
		public const string Duplicate = "ObjectEditor.Duplicate";
		public const string Play = "ObjectEditor.Play";
    }

    #endregion
}
