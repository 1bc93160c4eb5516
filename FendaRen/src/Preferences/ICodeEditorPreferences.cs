/*
 * Bundles the colour scheme and the behaviour options into one editor preferences object.
 */
namespace FendaRen.Preferences
{
	public interface ICodeEditorPreferences
	{
		public ICodeEditorColours Colours { get; set; }
		public ICodeEditorOptions Options { get; set; }
	}
}
