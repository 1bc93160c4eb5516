/*
 * Decides which runtime modules to install. It reuses a saved selection when the user chose to
 * remember one, and otherwise shows the module window and waits for the user's choice.
 * FilterModules keeps only the allowed modules from that choice and, when "base" survives, adds a
 * base module name built from the OS and process architecture. Selections are stored in machine
 * preferences as a semicolon-separated string, and each saved selection has the OS's basic modules
 * added back when it is read. ModulesAvailabilityManager supplies the basic and unused module
 * lists for each OS.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Runtime;

namespace SolbeTec.GUI;

internal sealed class RuntimeModuleSelector
{
    private readonly RuntimeModulesPresenter m_presenter;
    /// <summary>
    /// Stores and reads the remember-choice result under a preference key.
    /// </summary>
    private readonly ConfirmDialog.IShowAgainPreferenceManager m_preferenceManager = new ConfirmDialog.EResultManager();
    private readonly ModulesAvailabilityManager m_availabilityManager = new ModulesAvailabilityManager();

    /// <summary>
    /// Order matters: First picks BlockInput while IDE input is blocked and otherwise
    /// DoNotBlockInput, which always applies, so First always finds a match.
    /// </summary>
    private readonly IEnumerable<IBlockInputStrategy> blockInputStrategies = new IBlockInputStrategy[]
    {
        new BlockInput(),
        new DoNotBlockInput(),
    };

    public RuntimeModuleSelector(bool onStartScreen, RuntimeEntry runtimeToInstall)
    {
        m_presenter = new RuntimeModulesPresenter(onStartScreen, runtimeToInstall);
    }

    public List<string> FilterModules(IEnumerable<string> allAllowedModules, bool forceSelectionWindow)
    {
        IEnumerable<string> moduleSelection = FindSavedSelection();

        // The window is shown when forced or when there is no saved selection; the saved
        // selection, which may be null, is passed in as its starting state.
        if (forceSelectionWindow || moduleSelection == null)
        {
            moduleSelection = AwaitSelectionFromUser(allAllowedModules, moduleSelection);
        }
        
        // Intersect keeps allowed modules in allowed order and drops duplicates, for example
        // allowed {base, windows, ps5} and selected {base, ps5, switch} give {base, ps5}.
        List<string> ret = allAllowedModules.Intersect(moduleSelection).ToList();
        if (ret.Contains("base"))
        {
            string platform = "windows";
            switch (Platform.OSType)
            {
                // Any OS not listed falls back to "windows".
                default:
                case Platform.OS.Windows: platform = "windows"; break;
                case Platform.OS.Linux: platform = "linux"; break;
                case Platform.OS.MacOS: platform = "osx"; break;
            }

            // The architecture enum name is lowercased, so 64-bit x86 Windows adds
            // "base-module-windows-x64".
            string architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            ret.Add($"base-module-{platform}-{architecture}");
        }
        
        return ret;
    }

    private IEnumerable<string> FindSavedSelection()
    {
        if (!ShouldTakeSavedSelection())
        {
            return null;
        }

        string moduleSelection = PreferencesManager.Get<string>("machine.Runtime Feeds.Saved Modules Selection", false);
        if (moduleSelection == null)
        {
            // This applies only to a known, logged-out user; a null CurrentUser makes the
            // comparison false and goes to the else branch, which returns null.
            if (IDE.CurrentUser?.IsLoggedIn == false)
            {
                // An empty string splits into one empty entry, so the result is "" plus the basic
                // modules, and the "" is then dropped by the Intersect unless it is allowed.
                moduleSelection = string.Empty;
            }
            else
            {
                return null;
            }
        }

        List<string> modules = ModulesSelectionConverter.ToList(moduleSelection);
        AddRequiredModulesTo(modules);

        return modules;
    }

    private bool ShouldTakeSavedSelection()
    {
        // A logged-out user always counts as Yes; a null user falls through to the stored remember
        // choice.
        var userDecision = 
            IDE.CurrentUser?.IsLoggedIn == false
                ? ConfirmDialog.eResult.Yes
                : m_preferenceManager.GetSavedResult("machine.Runtime Feeds.Remember Modules");
        
        return userDecision == ConfirmDialog.eResult.Yes;
    }

    private IEnumerable<string> AwaitSelectionFromUser(IEnumerable<string> allAllowedModules, IEnumerable<string> savedModuleSelection)
    {
        IBlockInputStrategy blockInput = blockInputStrategies.First(strategy => strategy.IsAppropriate);
        // Input is unblocked while the window waits so the user can use it, then blocked again;
        // with DoNotBlockInput both calls do nothing.
        blockInput.Unblock();
        m_presenter.ShowWindowAndAwaitUserResponse(allAllowedModules, savedModuleSelection);
        var selection = m_presenter.SelectedModules;
        SavePreferences(selection);
        blockInput.Block();
        return selection;
    }

    private void SavePreferences(IEnumerable<string> selection)
    {
        // An empty selection saves nothing, so earlier preferences stay as they were.
        if (selection.Count() == 0)
        {
            return;
        }

        if (m_presenter.RememberSelection)
        {
            Save(selection);
        }
        else
        {
            SaveDeclinedSelectionRemembering();
        }
    }

    private void Save(IEnumerable<string> selectedModules)
    {
        PreferencesManager.Set("machine.Runtime Feeds.Saved Modules Selection", ModulesSelectionConverter.ToString(selectedModules));
        // Yes makes ShouldTakeSavedSelection reuse this selection on the next call.
        m_preferenceManager.SaveChoice("machine.Runtime Feeds.Remember Modules", ConfirmDialog.eResult.Yes);
        PreferencesManager.Save(true);
    }

    private void SaveDeclinedSelectionRemembering()
    {
        // Storing Cancel stops the saved selection from being reused, but the saved string itself
        // is kept.
        m_preferenceManager.SaveChoice("machine.Runtime Feeds.Remember Modules", ConfirmDialog.eResult.Cancel);
    }

    private void AddRequiredModulesTo(List<string> modules)
    {
        var requiredModules = m_availabilityManager.GetBasicModules();
        foreach (string module in requiredModules)
        {
            // Modules already present are skipped, so no duplicates are added.
            if (!modules.Contains(module))
            {
                modules.Add(module);
            }    
        }
    }
}

public class ModulesAvailabilityManager
{
    public virtual IEnumerable<string> GetBasicModules()
    {
        // The indexer throws KeyNotFoundException for an OS that is not in the dictionary.
        return BasicModules[Platform.OSType];
    }
    
    public virtual IEnumerable<string> GetUnusedModules()
    {
        var modulesBase = UnusedModules[Platform.OSType];
        // Each unused module is also listed with a "YYC" suffix, so Linux gives its six names plus
        // "windowsYYC", "ps4YYC" and so on, while Windows gives none.
        var modulesYYC = modulesBase.Select(module => module + "YYC");
        return modulesBase.Concat(modulesYYC);
    }

    private readonly Dictionary<Platform.OS, string[]> BasicModules = new()
    {
        { Platform.OS.Windows, new[] { "base", "windows", "tormevia", "reddit" } },
        { Platform.OS.MacOS, new[] { "base", "mac", "tormevia", "reddit" } },
        { Platform.OS.Linux, new[] { "base", "linux", "tormevia", "reddit" } },
    };

    private readonly Dictionary<Platform.OS, string[]> UnusedModules = new()
    {
        { Platform.OS.Windows, new string[] { } },
        { Platform.OS.MacOS, new[] { "windows", "ps4", "ps5", "switch", "switch2", "xboxseriesxs" } },
        { Platform.OS.Linux, new[] { "windows", "ps4", "ps5", "switch", "switch2", "xboxseriesxs" } },
    };
}

internal static class ModulesSelectionConverter
{
    private const char Separator = ';';

    public static string ToString(IEnumerable<string> modules)
    {
        return string.Join(Separator, modules);
    }
    
    public static List<string> ToList(string modules)
    {
        // Empty entries are kept: "a;;b" gives ["a", "", "b"], and "" gives [""].
        return modules.Split(Separator).ToList();
    }

    public static string Add(string modules, string newModule)
    {
        // The separator is added even when modules is empty, so "" plus "x" gives ";x", which
        // ToList turns into ["", "x"].
        return modules + ";" + newModule;
    }
}
