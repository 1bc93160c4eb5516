/*
 * Holds the merge tool's path and its options as preference entries. Each property's Prefs
 * attribute ties it to a key constant, a display label, a stored name and an input kind. Both
 * values start out empty.
 */
using SolbeTec;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
    public class ToolSettings
    {

        public const string ToolPath = "ToolPath";
        public const string ToolOptions = "ToolOptions";

        [Core.Utils.Preferences.Prefs(ToolPath, "Path to Merge Tool", "sourcecontrolgit_mergetoolpath", Core.Utils.Preferences.ePrefType.text_filename)]
        public string Path { get; set; }

        [Core.Utils.Preferences.Prefs(ToolOptions, "Merge Tool Options", "sourcecontrolgit_mergetooloptions", Core.Utils.Preferences.ePrefType.text_path)]
        public string Options { get; set; }

        public ToolSettings()
        {
            Path = string.Empty;
            Options = string.Empty;
        }
    }
}
