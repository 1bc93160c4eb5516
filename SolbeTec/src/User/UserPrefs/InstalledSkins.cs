using System.IO;
using System.Linq;
using SolbeTec.GUI.Styles;

namespace SolbeTec.User.UserPrefs;

/// <summary>
/// Get installed skins for different settings
/// </summary>
internal sealed class InstalledSkins
{
    /// <summary>
    /// List of installed skins (the skin folders' names the skin plugins registered)
    /// </summary>
    public string[] StringArray { get; } = StyleManager.PluginSkinFolders.Select(Path.GetFileName).Distinct().ToArray();
}
