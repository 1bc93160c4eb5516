using FendaRen.Preferences;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.TextEditor.Preferences
{
	/// <summary>
	/// Colours and options of the code editors inside dialogs, under
	/// "cloud.Text Editors.Debug.Dialogue Editor"; they start as the code editor's.
	/// </summary>
	public class DialogCodeEditorPrefs : ICodeEditorPreferences
	{
		public const string PreferenceNamespace = "cloud.Text Editors.Debug.Dialogue Editor";

		[Prefs(PreferenceNamespace + ".Colours", 10, "Colours", "codeeditor_dialog_colours", ePrefType.children)]
		public ICodeEditorColours Colours { get; set; } = new CodeEditorColours();

		[Prefs(PreferenceNamespace + ".Options", 20, "Options", "codeeditor_dialog_options", ePrefType.children)]
		public ICodeEditorOptions Options { get; set; } = new CodeEditorOptions();
	}
}
