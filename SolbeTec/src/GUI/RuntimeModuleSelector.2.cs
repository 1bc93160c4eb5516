/*
 * Decides which runtime modules to install, using either a remembered selection or an answer from
 * the user in a selection window. FilterModules first tries the saved selection. If it is missing
 * or a window is forced, input is unblocked while the presenter's window is shown, and the answer
 * is saved according to the user's remember choice. The result is the allowed modules that were
 * also selected. When "base" is among them, a platform- and architecture-specific base module name
 * is appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Runtime;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;

namespace SolbeTec.GUI;

internal sealed class RuntimeModuleSelector
{
    private const string Saved_Modules_Selection_Preference = "machine.Runtime Feeds.Saved Modules Selection";
    private const string Remember_Modules_Preference = "machine.Runtime Feeds.Remember Modules";

    private readonly RuntimeModulesPresenter m_presenter;
    private readonly ConfirmDialog.IShowAgainPreferenceManager m_preferenceManager = new ConfirmDialog.EResultManager();
    private readonly ModulesAvailabilityManager m_availabilityManager = new ModulesAvailabilityManager();

    /// <summary>
    /// Order matters: BlockInput is picked when input is blocked, and DoNotBlockInput, which always
    /// applies, is the fallback.
    /// </summary>
    private readonly IEnumerable<IBlockInputStrategy> blockInputStrategies = new IBlockInputStrategy[]
    {
        new BlockInput(),
        new DoNotBlockInput()
    };

    public RuntimeModuleSelector(bool onStartScreen, RuntimeEntry runtimeToInstall)
    {
        m_presenter = new RuntimeModulesPresenter(onStartScreen, runtimeToInstall);
    }

    public List<string> FilterModules(IEnumerable<string> allAllowedModules, bool forceSelectionWindow)
    {
        IEnumerable<string> allowed = FindSavedSelection();

        if (forceSelectionWindow || allowed == null)
        {
            // The saved selection, possibly null, is passed so that the window can preselect it.
            allowed = AwaitSelectionFromUser(allAllowedModules, allowed);
        }

        // Intersect keeps the order of allAllowedModules and drops duplicates.
        List<string> installableModules = allAllowedModules.Intersect(allowed).ToList();

        if (installableModules.Contains("base"))
        {
            // Any OS type other than the three below keeps "windows" as its platform name.
            string platformName = "windows";
            string architectureName = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(); // This actually gives you "x64" and "arm64" even if on Windows...

            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                case eOSType.Windows:
                    platformName = "windows";
                    break;
                case eOSType.Linux:
                    platformName = "linux";
                    break;
                case eOSType.MacOS:
                    platformName = "osx";
                    break;
            }

            // For example, MacOS on an arm64 process gives "base-module-osx-arm64".
            string baseModuleName = $"base-module-{platformName}-{architectureName}";
            installableModules.Add(baseModuleName);
        }

        return installableModules;
    }

    private IEnumerable<string> FindSavedSelection()
    {
        // Null here makes the caller ask the user.
        if (!ShouldTakeSavedSelection())
        {
            return null;
        }

        string savedModules = PreferencesManager.Get<string>(Saved_Modules_Selection_Preference, false);

        if (savedModules is null)
        {
#pragma warning disable CA1508 // Silence the "savedModules is never null" warning; it *could* be null.
            // Only an existing user who is explicitly logged out gets this; with no current user,
            // the result is null.
            if (IDE.CurrentUser?.IsLoggedIn is false)
#pragma warning restore CA1508
            {
                // An empty string becomes a single empty entry, to which the basic modules are
                // then added.
                savedModules = string.Empty;
            }
            else
            {
                return null;
            }
        }

        List<string> modules = ModulesSelectionConverter.ToList(savedModules);
        AddRequiredModulesTo(modules);
        return modules;
    }

    private bool ShouldTakeSavedSelection()
    {
        // Logged-out users always use the saved selection, without consulting the remembered
        // choice.
        var result = IDE.CurrentUser?.IsLoggedIn is false
            ? ConfirmDialog.eResult.Yes
            : m_preferenceManager.GetSavedResult(Remember_Modules_Preference);

        return result == ConfirmDialog.eResult.Yes;
    }

    private IEnumerable<string> AwaitSelectionFromUser(IEnumerable<string> allAllowedModules, IEnumerable<string> savedModuleSelection)
    {
        var blockInputStrategy = blockInputStrategies.First(strategy => strategy.IsAppropriate);

        // Input is released so that the user can interact with the window, then restored
        // afterwards.
        blockInputStrategy.Unblock();

        m_presenter.ShowWindowAndAwaitUserResponse(allAllowedModules, savedModuleSelection);
        IEnumerable<string> modules = m_presenter.SelectedModules;
        SavePreferences(modules);

        blockInputStrategy.Block();

        return modules;
    }

    private void SavePreferences(IEnumerable<string> selection)
    {
        // An empty selection leaves both preferences untouched.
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
            // Stores Cancel, so later calls for a logged-in user skip the saved selection and ask
            // again.
            SaveDeclinedSelectionRemembering();
        }
    }

    private void Save(IEnumerable<string> selectedModules)
    {
        PreferencesManager.Set<string>(Saved_Modules_Selection_Preference, ModulesSelectionConverter.ToString(selectedModules));
        m_preferenceManager.SaveChoice(Remember_Modules_Preference, ConfirmDialog.eResult.Yes);
        PreferencesManager.Save();
    }

    private void SaveDeclinedSelectionRemembering()
    {
        m_preferenceManager.SaveChoice(Remember_Modules_Preference, ConfirmDialog.eResult.Cancel);
    }

    private void AddRequiredModulesTo(List<string> modules)
    {
        foreach (var module in m_availabilityManager.GetBasicModules())
        {
            // Adds only missing names, so existing entries are never duplicated.
            if (!modules.Contains(module))
            {
                modules.Add(module);
            }
        }
    }
}
