using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.User.UserPrefs;

/// <summary>
/// Get installed language for different settings
/// </summary>
internal sealed class InstalledLanguages
{
    /// <summary>
    /// List of installed languages (full names)
    /// </summary>
    public string[] StringArray { get; }

    /// <summary>
    /// Duplicate UI names are collapsed first; with fewer than two distinct names the list falls
    /// back to a single English entry.
    /// </summary>
    public InstalledLanguages()
    {
        IEnumerable<string> names = Language.AvailablePacks.Select(p => p.UiName).Distinct();
        StringArray = names.Count() >= 2
            ? names.Select(x => x).ToArray()
            : ["English / English"];
    }
}
