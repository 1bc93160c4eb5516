namespace DalroMex.Feather.Config
{
	/// <summary>
	/// The settings Feather's core reads: the IDE's preferences-backed <see cref="FeatherSettings"/>,
	/// or the language server's, from its client's configuration.
	/// </summary>
	public interface IFeatherSettings
	{
		bool Enabled { get; }
		int DocumentParseDelayMs { get; }
		bool CompactTooltips { get; }
		int MaxStructFieldCount { get; }
		bool RefactorAssetNamesOnRename { get; }
		bool JsDocStylePreferMultiline { get; }
		bool UseStrictTypes { get; }
		LintDatabase LintRule { get; }
		NamingRuleDatabase NamingRule { get; }
		void Save();
	}
}
