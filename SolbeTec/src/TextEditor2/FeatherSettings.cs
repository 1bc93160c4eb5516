/*
 * Holds the Feather settings as attributed properties whose initializers give the defaults,
 * including three nested groups stored as child objects, and keeps one instance in step with
 * PreferencesManager. LoadFromPreferences registers the type on first use, fetches the stored
 * instance and subscribes its handler. When changed keys mention "Feather Settings", the handler
 * copies fresh values onto that instance and raises OnChange with only those keys. Save writes the
 * object back and persists it to the user directory.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.TextEditor2;

public sealed class FeatherSettings
{
    public delegate void OnChangeDelegate(object sender, IReadOnlyList<string> changed);

    /// <summary>
    /// Raised only after the new values are in place, with this instance as sender and only the
    /// Feather-related keys from the change.
    /// </summary>
    public event OnChangeDelegate OnChange;

    #region Prefs
    [Prefs("cloud.Feather Settings.Enabled", "Enable Feather", "Feather_Enabled", "intellisense", ePrefType.boolean, [])]
    public bool Enabled { get; set; } = true;
    
    [Prefs("cloud.Feather Settings.DocumentParseDelayMs", "Document Parse Delay (ms)", "Feather_Delay", "intellisense", ePrefType.text_int, [])]
    public int DocumentParseDelayMs { get; set; } = 250;

    [Prefs("cloud.Feather Settings.CompactTooltips", 
        "Compact Tooltips. Disables certain tooltip information, such as parameter descriptions.", 
        "Feather_Tooltip", "intellisense", ePrefType.boolean, [])]
    public bool CompactTooltips { get; set; } = false;
    
    [Prefs("cloud.Feather Settings.MaxStructTooltipLength", 
        "The maximum number of struct fields that are displayed by tooltips.", 
        "Feather_TooltipLength", 
        "intellisense", 
        ePrefType.text_int, [])]
    public int MaxStructFieldCount { get; set; } = 5;
    
    [Prefs("cloud.Feather Settings.RenameAssets", 
        "Refactor references to asset name when asset is renamed in Asset Browser.", 
        "Feather_Rename", 
        "intellisense",
        ePrefType.boolean, [])]
    public bool RefactorAssetNamesOnRename { get; set; } = true;
    
    [Prefs("cloud.Feather Settings.JsDocStylePreferMultiline", 
        "Prefer multiline jsdoc comment style when creating from Quick Fix.", 
        "Feather_JsDocStyle", 
        "intellisense",
        ePrefType.boolean, [])]
    public bool JsDocStylePreferMultiline { get; set; } = true;

    [Prefs("cloud.Feather Settings.UseStrictTypes", 
        "Enable Strict Type mode.", 
        "Feather_StrictTypes", 
        "intellisense",
        ePrefType.boolean, [])]
    public bool UseStrictTypes { get; set; } = false;
    
    /// <summary>
    /// ePrefType.children entries are nested objects whose own Prefs members are stored under this key.
    /// </summary>
    [Prefs("cloud.Feather Settings.Highlighting", 
        "Highlighting", 
        "Feather_Highlighting", 
        "intellisense",
        ePrefType.children, [])]
    public HighlightingSettings Highlighting { get; set; } = new HighlightingSettings();
    
    [Prefs("cloud.Feather Settings.Message Severity", 
        "Lint Message Severity", 
        "Feather_MessageSeverity", 
        "intellisense",
        ePrefType.children, [])]
    public LintDatabase LintRule { get; set; } = new LintDatabase();
    
    [Prefs("cloud.Feather Settings.Naming Rules", 
        "Naming Rules", 
        "Feather_NamingRules", 
        "intellisense",
        ePrefType.children, [])]
    public NamingRuleDatabase NamingRule { get; set; } = new NamingRuleDatabase();
    
    #endregion

    public void Save()
    {
        PreferencesManager.UpdateBegin();
        PreferencesManager.Set(this);
        PreferencesManager.UpdateEnd();
        PreferencesManager.Save("${user_directory}", true);
    }

    /// <summary>
    /// Matches with Contains rather than a prefix test, so a key holding "Feather Settings"
    /// anywhere counts; e.g. ["cloud.Feather Settings.Enabled", "cloud.Code Editor 2.TabSize"]
    /// leaves a one-item list, and an empty result skips both the reload and OnChange.
    /// </summary>
    private void PreferencesManager_OnChange(List<string> changed)
    {
        var featherChanges =
            changed
                .Where(x => x.Contains("Feather Settings"))
                .ToList();
            
        if (featherChanges.Count > 0)
        {
            var newValues = PreferencesManager.Get<FeatherSettings>();

            Enabled = newValues.Enabled;
            DocumentParseDelayMs = newValues.DocumentParseDelayMs;
            CompactTooltips = newValues.CompactTooltips;
            MaxStructFieldCount = newValues.MaxStructFieldCount;
            RefactorAssetNamesOnRename = newValues.RefactorAssetNamesOnRename;
            JsDocStylePreferMultiline = newValues.JsDocStylePreferMultiline;
            UseStrictTypes = newValues.UseStrictTypes;
            // The child settings objects are replaced by the references held in newValues instead
            // of being copied into, so a Highlighting, LintRule or NamingRule object cached before
            // the change is not updated; scalar properties above are copied by value.
            Highlighting = newValues.Highlighting;
            LintRule = newValues.LintRule;
            NamingRule = newValues.NamingRule;
            
            OnChange?.Invoke(this, featherChanges);
        }
    }

    /// <summary>
    /// Static, so only the first LoadFromPreferences call registers the type and later calls skip
    /// straight to the lookup.
    /// </summary>
    private static bool registered = false;

    internal static FeatherSettings LoadFromPreferences()
    {
        if (!registered)
        {
            PreferencesManager.Register(typeof(FeatherSettings));
            registered = true;
        }

        var featherSettings = PreferencesManager.Get<FeatherSettings>();
        PreferencesManager.OnChange.DoEveryTime(featherSettings.PreferencesManager_OnChange);

        return featherSettings;
    }
}

/// <summary>
/// Three colour settings edited as ePrefType.colour; the property initializers supply their
/// defaults.
/// </summary>
public class HighlightingSettings
{
    [Prefs("ErrorColor", "Error Colour", "Feather_ErrorColour", "intellisense", ePrefType.colour, [])]
    public Colour Error { get; set; } = new Colour(212, 12, 13, 255);
    
    [Prefs("WarningColor", "Warning Colour", "Feather_WarningColour", "intellisense", ePrefType.colour, [])]
    public Colour Warning { get; set; } = new Colour(232, 232, 53, 255);

    [Prefs("SuggestionColor", "Suggestion Colour", "Feather_SuggestionColour", "intellisense", ePrefType.colour, [])]
    public Colour Suggestion { get; set; } = new Colour(86, 192, 242, 255);
}
