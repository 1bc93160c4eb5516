namespace SolbeTec.TextEditor2
{
	/// <summary>
	/// How a language server named in an LSP config is started: as its own process, or by a plugin.
	/// The same enum stands in TextEditorTypes.cs, which waits for the editor panel to build; this
	/// file leaves the build when that one joins it.
	/// </summary>
	public enum LspConfigLaunchType
	{
		Process,
		Plugin,
	}
}
