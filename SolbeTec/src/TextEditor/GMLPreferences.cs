/*
 * Holds the GML editor settings as plain properties. Each property's Prefs attribute ties it to a
 * key under the cloud.Languages.GML. root, a label and a type, and the initialisers give the
 * defaults.
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.TextEditor
{
	/// <summary>
	/// GML language preferences; GMLDef reloads them when a "Languages.GML" setting changes.
	/// </summary>
	public class GMLPreferences
	{
		const string Root = "cloud.Languages.GML.";

		/// <summary>
		/// The key string, ukusfunctions, differs from the property name; the key is what the
		/// attribute carries, not the name.
		/// </summary>
		[Prefs(Root + "ukusfunctions", 10, "Use US spelling of built-in functions", "GMLPrefs_USSpelling", ePrefType.boolean)]
		public bool USSpelling { get; set; } = false;

		[Prefs(Root + "EnableRefWarnings", 20, "Warn about unknown references", "GMLPrefs_EnableRefWarnings", ePrefType.boolean)]
		public bool EnableRefWarnings { get; set; } = true;

		/// <summary>
		/// This is the only integer setting, and its two trailing arguments, 1 and 1000, enclose
		/// its default of 100.
		/// </summary>
		[Prefs(Root + "MaxNumSyntaxErrors", 30, "Maximum syntax errors reported per script", "GMLPrefs_MaxNumSyntaxErrors", ePrefType.text_int, 1, 1000)]
		public int MaxNumSyntaxErrors { get; set; } = 100;

		[Prefs(Root + "DisplayArgumentTypes", 40, "Show argument types in function help", "GMLPrefs_DisplayArgumentTypes", ePrefType.boolean)]
		public bool DisplayArgumentTypes { get; set; } = true;

		[Prefs(Root + "DisplayArgumentDescription", 50, "Show argument descriptions in function help", "GMLPrefs_DisplayArgumentDescription", ePrefType.boolean)]
		public bool DisplayArgumentDescription { get; set; } = true;

		[Prefs(Root + "EnableStatementFolding", 60, "Fold statements", "GMLPrefs_EnableStatementFolding", ePrefType.boolean)]
		public bool EnableStatementFolding { get; set; } = true;
	}
}
