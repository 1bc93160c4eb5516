using System.Collections.Generic;
using FendaRen.Preferences;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.TextEditor.Preferences
{
	/// <summary>
	/// The code editor's colours and options, under "cloud.Text Editors.Code Editor". Colour
	/// changes the user makes are kept in CodeColourChanges, so a skin reload can put them back
	/// over the new skin's colours.
	/// </summary>
	public class CodeEditorSettings : ICodeEditorPreferences
	{
		public const string PreferenceNamespace = "cloud.Text Editors.Code Editor";

		public static Dictionary<string, object> CodeColourChanges { get; } = new Dictionary<string, object>();

		[Prefs(PreferenceNamespace + ".Colours", 10, "Colours", "codeeditor_colours", ePrefType.children)]
		public ICodeEditorColours Colours { get; set; } = new CodeEditorColours();

		[Prefs(PreferenceNamespace + ".Options", 20, "Options", "codeeditor_options", ePrefType.children)]
		public ICodeEditorOptions Options { get; set; } = new CodeEditorOptions();

		/// <summary>
		/// Keep a changed colour ("cloud.Text Editors.Code Editor.Colours.Keywords" is kept as
		/// "Keywords") with its new value.
		/// </summary>
		public static void StoreSettingChange(string _change)
		{
			string prefix = PreferenceNamespace + ".Colours.";
			if (!_change.StartsWith(prefix))
				return;

			CodeColourChanges[_change.Substring(prefix.Length)] = PreferencesManager.Get<object>(_change, true);
		}
	}
}
