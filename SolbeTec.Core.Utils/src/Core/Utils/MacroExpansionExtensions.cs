namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// path.Expand(): the text with its ${macros} expanded.
	/// </summary>
	public static class MacroExpansionExtensions
	{
		public static string Expand(this string _text) => MacroExpansion.Expand(_text);
	}
}
