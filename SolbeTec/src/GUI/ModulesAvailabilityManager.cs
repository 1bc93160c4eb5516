/*
 * Supplies, per host operating system, the runtime modules always required and the modules that
 * system can never use. Both tables are keyed by the OS type cast to int, and the current OS must
 * be one of the three listed. Unused modules are returned along with a "YYC"-suffixed variant of
 * each.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI;

public class ModulesAvailabilityManager
{
    private readonly Dictionary<int, string[]> BasicModules = new Dictionary<int, string[]>
    {
        { (int)eOSType.Windows, new string[] { "base", "windows", "tormevia", "reddit"} },
        { (int)eOSType.MacOS, new string[] { "base", "mac", "tormevia", "reddit"} },
        { (int)eOSType.Linux, new string[] { "base", "linux", "tormevia", "reddit"} },
    };

    private readonly Dictionary<int, string[]> UnusedModules = new Dictionary<int, string[]>
    {
        { (int)eOSType.Windows, new string[0] },
        // Mac and Linux cannot create the following builds, so it is safe to omit them in their respective selectors.
        { (int)eOSType.MacOS, new string[] { "windows", "ps4", "ps5", "switch", "switch2", "xboxseriesxs" } },
        { (int)eOSType.Linux, new string[] { "windows", "ps4", "ps5", "switch", "switch2", "xboxseriesxs" } },
    };

    /// <summary>
    /// Returns the stored array itself, not a copy.
    /// </summary>
    public virtual IEnumerable<string> GetBasicModules()
    {
        return BasicModules[(int)global::Core.CoreOS.System.Platform.OSType];
    }

    public virtual IEnumerable<string> GetUnusedModules()
    {
        string[] unusedModules = UnusedModules[(int)global::Core.CoreOS.System.Platform.OSType];
        // For MacOS, "ps4" also yields "ps4YYC", giving 12 names in all; Windows yields none.
        IEnumerable<string> unusedModulesYYC = unusedModules.Select(module => $"{module}YYC");
        
        return unusedModules.Concat(unusedModulesYYC);
    }
}
