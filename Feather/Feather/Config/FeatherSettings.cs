/*
 * Holds Feather's options as properties tagged with Prefs attributes, which map each one to a
 * stored preference key, with three child groups for highlighting, lint severity and naming rules.
 * LoadFromPreferences registers the type once, fetches an instance and subscribes that instance to
 * the preferences manager's change event. When changed keys mention "Feather Settings", the
 * handler copies every property from a freshly fetched instance and then raises OnChange. Save
 * pushes the current values inside an UpdateBegin/UpdateEnd pair and then writes them to the user
 * directory.
 */
using DalroMex.Feather.GML;
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace DalroMex.Feather.Config
{
	public sealed class FeatherSettings : IFeatherSettings
	{
		public delegate void OnChangeDelegate(object sender, IReadOnlyList<string> changed);
		/// <summary>
		/// Raised only after this instance's properties have been refreshed, and it receives only
		/// the changed keys that passed the "Feather Settings" filter.
		/// </summary>
		public event OnChangeDelegate? OnChange;

		[Prefs("cloud.Feather Settings.Enabled", "Enable Feather", "Feather_Enabled", "intellisense", ePrefType.boolean, new object[] { })]
		public bool Enabled { get; set; }

		[Prefs("cloud.Feather Settings.DocumentParseDelayMs", "Document Parse Delay (ms)", "Feather_Delay", "intellisense", ePrefType.text_int, new object[] { })]
		public int DocumentParseDelayMs { get; set; }

		[Prefs("cloud.Feather Settings.CompactTooltips", "Compact Tooltips. Disables certain tooltip information, such as parameter descriptions.", "Feather_Tooltip", "intellisense", ePrefType.boolean, new object[] { })]
		public bool CompactTooltips { get; set; }

		[Prefs("cloud.Feather Settings.MaxStructTooltipLength", "The maximum number of struct fields that are displayed by tooltips.", "Feather_TooltipLength", "intellisense", ePrefType.text_int, new object[] { })]
		public int MaxStructFieldCount { get; set; }

		[Prefs("cloud.Feather Settings.RenameAssets", "Refactor references to asset name when asset is renamed in Asset Browser.", "Feather_Rename", "intellisense", ePrefType.boolean, new object[] { })]
		public bool RefactorAssetNamesOnRename { get; set; }

		[Prefs("cloud.Feather Settings.JsDocStylePreferMultiline", "Prefer multiline jsdoc comment style when creating from Quick Fix.", "Feather_JsDocStyle", "intellisense", ePrefType.boolean, new object[] { })]
		public bool JsDocStylePreferMultiline { get; set; }

		[Prefs("cloud.Feather Settings.UseStrictTypes", "Enable Strict Type mode.", "Feather_StrictTypes", "intellisense", ePrefType.boolean, new object[] { })]
		public bool UseStrictTypes { get; set; }

		[Prefs("cloud.Feather Settings.Highlighting", "Highlighting", "Feather_Highlighting", "intellisense", ePrefType.children, new object[] { })]
		public HighlightingSettings Highlighting { get; set; }

		[Prefs("cloud.Feather Settings.Message Severity", "Lint Message Severity", "Feather_MessageSeverity", "intellisense", ePrefType.children, new object[] { })]
		public LintDatabase LintRule { get; set; }

		[Prefs("cloud.Feather Settings.Naming Rules", "Naming Rules", "Feather_NamingRules", "intellisense", ePrefType.children, new object[] { })]
		public NamingRuleDatabase NamingRule { get; set; }

		public FeatherSettings()
		{
			DocumentParseDelayMs = 250;
			Enabled = false;
			CompactTooltips = false;
			RefactorAssetNamesOnRename = true;
			JsDocStylePreferMultiline = true;
			MaxStructFieldCount = 5;
			UseStrictTypes = false;

			// The child groups are created here so that they are not null on a newly constructed
			// instance.
			Highlighting = new HighlightingSettings();
			LintRule = new LintDatabase();
			NamingRule = new NamingRuleDatabase();
		}

		public void Save()
		{
			// Set runs between UpdateBegin and UpdateEnd, and Save comes last, so the write to
			// disk happens only after the update pair has closed.
			PreferencesManager.UpdateBegin();
			PreferencesManager.Set(this);
			PreferencesManager.UpdateEnd();
			PreferencesManager.Save("${user_directory}", true);
		}

		private void PreferencesManager_OnChange(List<string> changed)
		{
			// For example, "cloud.Feather Settings.Enabled" passes this filter and unrelated keys
			// are dropped. If nothing passes, no properties are refreshed and OnChange is not
			// raised.
			var changes = changed.Where(x => x.Contains("Feather Settings")).ToList();
			if (changes.Count > 0)
			{
				// Refresh our settings from the preferences system.
				var copy = PreferencesManager.Get<FeatherSettings>();

				Enabled = copy.Enabled;
				DocumentParseDelayMs = copy.DocumentParseDelayMs;
				CompactTooltips = copy.CompactTooltips;
				MaxStructFieldCount = copy.MaxStructFieldCount;
				RefactorAssetNamesOnRename = copy.RefactorAssetNamesOnRename;
				JsDocStylePreferMultiline = copy.JsDocStylePreferMultiline;
				UseStrictTypes = copy.UseStrictTypes;
				// The child groups are replaced by reference with the copy's objects, so code
				// still holding the previous Highlighting, LintRule or NamingRule object keeps the
				// old values.
				Highlighting = copy.Highlighting;
				LintRule = copy.LintRule;
				NamingRule = copy.NamingRule;

				OnChange?.Invoke(this, changes);
			}
		}

		/// <summary>
		/// The static flag makes Register run only once. However, every call to LoadFromPreferences
		/// fetches a new instance and adds that instance's own handler to
		/// PreferencesManager.OnChange.
		/// </summary>
		private static bool registered = false;
		internal static FeatherSettings LoadFromPreferences()
		{
			if (!registered)
			{
				PreferencesManager.Register(typeof(FeatherSettings));
				registered = true;
			}

			// Register pref change hooks
			var settings = PreferencesManager.Get<FeatherSettings>();
			PreferencesManager.OnChange += settings.PreferencesManager_OnChange;

			return settings;
		}
	}

	/// <summary>
	/// These colour preferences sit under the Highlighting children entry. Their attribute keys are
	/// short names such as "ErrorColor", without the "cloud.Feather Settings" prefix used by the
	/// parent's own keys.
	/// </summary>
	public class HighlightingSettings
	{
		[Prefs("ErrorColor", "Error Colour", "Feather_ErrorColour", "intellisense", ePrefType.colour, new object[] { })]
		public Colour Error { get; set; }

		[Prefs("WarningColor", "Warning Colour", "Feather_WarningColour", "intellisense", ePrefType.colour, new object[] { })]
		public Colour Warning { get; set; }

		[Prefs("SuggestionColor", "Suggestion Colour", "Feather_SuggestionColour", "intellisense", ePrefType.colour, new object[] { })]
		public Colour Suggestion { get; set; }
		
		public HighlightingSettings()
		{
			Error = new Colour(212, 12, 13, 255);
			Warning = new Colour(232, 232, 53, 255);
			Suggestion = new Colour(86, 192, 242, 255);
		}
	}
}
