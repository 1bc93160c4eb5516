namespace SolbeTec.TextEditor.Preferences
{
	/// <summary>
	/// Anti-aliasing of a code editor text style, stored as the style's int "aa" value.
	/// TextEditorFontPrefsData draws 0 with ClearType and any other value smooth; UseDefault (-1)
	/// takes the default text style's value.
	/// </summary>
	public enum eAntiAliasType
	{
		UseDefault = -1,
		Crisp = 0,
		Smooth = 1
	}
}
