namespace SolbeTec
{
	/// <summary>
	/// Raised by Language.OnLanguageUpdated when the localised strings were reloaded.
	/// </summary>
	public delegate void LocalisationStringsUpdatedDelegate();
}

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Raised by Language.OnLanguageChanged with the language selected.
	/// </summary>
	public delegate void LanguageChanged(string _language);
}
