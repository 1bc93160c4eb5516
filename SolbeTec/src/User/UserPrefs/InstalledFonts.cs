using System.Collections.Generic;
using System.Linq;
using SolbeTec.Graphics;

namespace SolbeTec.User.UserPrefs;

/// <summary>
/// Get installed fonts for different settings
/// </summary>
internal sealed class InstalledFonts
{
    /// <summary>
    /// List of installed fonts (full names)
    /// </summary>
    public string[] StringArray { get; }

    public InstalledFonts()
    {
        IEnumerable<string> l_names = FontManager.GetFontFamilyNames();
        // With fewer than two font families found, only the fallback "Open Sans" is offered.
        StringArray = l_names.ToList().Count >= 2
            ? [.. l_names]
            : ["Open Sans"];
    }
}
