namespace SolbeTec.TextEditor2
{
	/// <summary>
	/// How a language server named in an LSP config is started: as its own process, or by a plugin.
	/// </summary>
	public enum LspConfigLaunchType
	{
		Process,
		Plugin,
	}
}
