using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Runtime;
using SolbeTec.User;

namespace SolbeTec.GUI.Gadgets.Settings;

/// <summary>
/// Presenter for the modules selection window.
/// </summary>
internal sealed class RuntimeModulesPresenter
{
    /// <summary>
    /// Modules that the user is allowed to select.
    /// </summary>
    private IEnumerable<string> m_allowedModules;
    
    /// <summary>
    /// Modules that are ALWAYS selected when using this window.
    /// </summary>
    private IEnumerable<string> m_requiredModules;
    
    /// <summary>
    /// The modules that were previously selected, if the user has
    /// indicated they wish to save this selection.
    /// </summary>
    private IEnumerable<string> m_savedModuleSelection;
    
    /// <summary>
    /// Task used to switch from "sync" state to "async" state.
    /// </summary>
    private TaskCompletionSource m_taskCompletionSource;

    /// <summary>
    /// Checkboxes for all modules that the user is allowed to select.
    /// </summary>
    private List<CheckBox> m_modulesCheckBoxes;
    
    /// <summary>
    /// Checkbox allowing the user to "remember" their chosen modules,
    /// and skip future window appearances.
    /// </summary>
    private CheckBox m_rememberSelectionCheckBox;
    
    /// <summary>
    /// Window being presented.
    /// </summary>
    private Window m_window;
    
    /// <summary>
    /// Lookup from each checkbox to the module that it represents.
    /// </summary>
    private Dictionary<CheckBox, string> m_checkboxToModulesLookup;
    
    /// <summary>
    /// Which modules the user selected.
    /// </summary>
    public IEnumerable<string> SelectedModules { get; private set; }
    
    /// <summary>
    /// Whether the user selected to remember their module selection.
    /// </summary>
    public bool RememberSelection { get; private set; }
    
    /// <summary>
    /// Whether we are in the "on start screen" situation, which may
    /// alter some elements of the appearance.
    /// </summary>
    private readonly bool m_onStartScreen;
    
    /// <summary>
    /// The runtime to install, once presenter is closed.
    /// </summary>
    private readonly RuntimeEntry m_runtimeToInstall;
    
    /// <summary>
    /// For intercepting normal input when modal window is active.
    /// </summary>
    private readonly BlockingOverlay m_blockingOverlay = new(new Colour(0x80080000));
    
    /// <summary>
    /// For determining which modules are available, given current licence.
    /// </summary>
    private readonly ModulesAvailabilityManager m_availabilityManager = new();
    
    public RuntimeModulesPresenter(bool onStartScreen, RuntimeEntry runtimeToInstall)
    {
        m_onStartScreen = onStartScreen;
        m_runtimeToInstall = runtimeToInstall;
    }

    /// <summary>
    /// Display the window, await the user's response, and update IDE state.
    /// </summary>
    public void ShowWindowAndAwaitUserResponse(
        IEnumerable<string> allowedModules, IEnumerable<string> savedModuleSelection
    )
    {
        m_allowedModules = allowedModules;
        m_savedModuleSelection = savedModuleSelection;
        // Basic modules are fetched fresh on every call, and CheckRequiredModules later combines
        // them with the runtime's installed modules.
        m_requiredModules = m_availabilityManager.GetBasicModules();
        // A new completion source is made for each showing, so a source that was completed by an
        // earlier dialogue is not reused.
        m_taskCompletionSource = new TaskCompletionSource();
            
        // Spawn the window at a time when we know the DPI is stable.
        SpawnLayout();
                
        // Block the calling code until the user has decided their modules.
        m_taskCompletionSource.Task.Wait();
    }
    
    /// <summary>
    /// Spawn the layout, collecting input on future handling so that it can
    /// be applied.
    /// </summary>
    private void SpawnLayout()
    {
        // Spawn the window, and various extra goodies, at a time when we know
        // the DPI is stable (post-layout).
        WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
        {
            // Order matters here. SpawnWindow sets m_window, which every FindGadget call reads,
            // and the checkboxes must exist before any button handler touches m_modulesCheckBoxes.
            SpawnWindow();
            SpawnModulesCheckboxes();
            SetupLabels();
            
            // Collect input on expected actions.
            WindowShortcuts.SetButtonClick(m_window, "ok", ApplySelection);
            WindowShortcuts.SetButtonClick(m_window, "cancel", Cancel);
            WindowShortcuts.SetButtonClick(m_window, "select_required_only", SelectRequiredModulesOnly);
            WindowShortcuts.SetButtonClick(m_window, "select_all", SelectAll);
            
            // Setup various controls.
            SetupCancelButton();
            // This runs after the button handlers are wired, so m_rememberSelectionCheckBox is
            // only null if ok is pressed before this callback has finished.
            SetupRememberSelectionCheckbox();
        }));
    }

    /// <summary>
    /// Spawn & configure the window being used.
    /// </summary>
    private void SpawnWindow()
    {
        List<IGadget> layout = Layout.LayoutManager.CreateLayout("settings_layout_runtime_modules");
        
        // The layout's first gadget is taken to be the window. If it is not a Window, the cast
        // yields null and the later calls fail.
        m_window = layout[0] as Window;
        m_blockingOverlay.AddBlockingOverlays();
        // The overlays are removed on every destruction path, including closes that bypass
        // CloseDialogue.
        m_window.OnDestroyed.DoEveryTime(_ =>
        {
            m_blockingOverlay.RemoveBlockingOverlays();
            // A close that bypasses the buttons is treated as a cancel, and still releases the wait.
            SelectedModules ??= Enumerable.Empty<string>();
            m_taskCompletionSource.TrySetResult();
        });
        
        IDE.WindowManager.AddWindow(
            _window: m_window,
            bModal: false
        );
        IDE.WindowManager.SetFocus(m_window);
    }
    
    /// <summary>
    /// Outside the start screen, the cancel button is removed.
    /// </summary>
    private void SetupCancelButton()
    {
        if (!m_onStartScreen)
        {
            // Outside the start screen there is no cancel path, so the dialogue can only end
            // through ok, which applies the selection.
            FindGadget<Button>("cancel").Destroy();
        }
    }

    /// <summary>
    /// Setup the dialogue's behaviour for the "remember selection" checkbox.
    /// </summary>
    private void SetupRememberSelectionCheckbox()
    {
        m_rememberSelectionCheckBox = FindGadget<CheckBox>("remember_selection");
        
        ConfirmDialog.eStandardAcceptancePreference preference = PreferencesManager.Get<ConfirmDialog.eStandardAcceptancePreference>(
            "machine.Runtime Feeds.Remember Modules", 
            false
        );
        // Any stored preference other than ShowDialog, including one meaning "remember", shows the
        // box ticked.
        m_rememberSelectionCheckBox.Checked = preference != ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
    }

    /// <summary>
    /// Setup the window's labels, inc. for the text shown in the install button.
    /// </summary>
    private void SetupLabels()
    {
        Label installLabel = FindGadget<Label>("install_runtime");
        installLabel.LocalisationCaption = "Runtime_Installing_Version";
        installLabel.LocalisationArguments = new[] { m_runtimeToInstall.Version.ToString() };
    }

    /// <summary>
    /// Spawn the checkboxes for each selectable module.
    /// </summary>
    private void SpawnModulesCheckboxes()
    {
        // Unused modules get a greyed, unchecked checkbox but are kept out of m_modulesCheckBoxes.
        // As a result, select all, select required and the final selection never include them.
        IEnumerable<string> unusedModules = m_availabilityManager.GetUnusedModules();
        
        StackPanel modulesStack = FindGadget<StackPanel>("modules_panel");
        m_modulesCheckBoxes = new List<CheckBox>();
        m_checkboxToModulesLookup = new Dictionary<CheckBox, string>();
        
        foreach (string module in m_allowedModules)
        {
            // There may be modules we don't understand, so let those display raw.
            CheckBox moduleCheckBox = new(GetLabel(module));
            
            // Every allowed module is added to the lookup, so GetModuleName works for both the
            // active checkboxes and the greyed ones. A duplicate module name would still get its
            // own checkbox, because the keys are the checkbox instances.
            m_checkboxToModulesLookup.Add(moduleCheckBox, module);
            
            modulesStack.AddChildGadget(
                moduleCheckBox,
                -1
            );
            
            // The scrollpanel defaults to Left rather than centre,
            // so we need to push the checkboxes a little.
            moduleCheckBox.Left = GUIMeasurement.DpiPixels(5);
            
            // Unused modules are shown unchecked and cannot be selected.
            if (unusedModules.Contains(module))
            {
                moduleCheckBox.Checked = false;
                moduleCheckBox.Deactivated = true;
            }
            else
            {
                m_modulesCheckBoxes.Add(moduleCheckBox);
            }
        }
        
        // Required modules are ticked and locked first. The saved selection is then applied on top
        // and can only add ticks, because CheckModules never unticks.
        CheckRequiredModules();

        if (m_savedModuleSelection != null)
        {
            CheckModules(
                modulesToCheck: m_savedModuleSelection,
                deactivateCheckBoxes: false
            );
        }
    }
    
    /// <summary>
    /// Get the text to display next to a checkbox.
    /// </summary>
    private string GetLabel(string _moduleName)
    {
        if (!CurrentUser.GetRuntimeModuleInfo(_moduleName, out SupportedRuntimeModuleData runtimeRequirements))
        {
            // If the module has no known runtime info, the raw module name is shown as its label.
            return _moduleName;
        }
        
        if (ShouldRenameToTest(runtimeRequirements))
        {
            return Language.GetString("TargetSelection_Platform_Test");
        }
        
        // The rest should be deductable from the module name.
        string platformTarget = runtimeRequirements.target;
            
        // Example: a module "iosYYC" with target "ios" has no desktop name in it, so it gets "
        // GMS2 (YYC and VM)". A module like "windowsYYC" gets " GMS2 YYC".
        string label = Language.GetString("TargetSelection_Platform_" + platformTarget);
        
        // html5 is matched exactly before the desktop test, because it is neither a desktop target
        // nor split by YYC or VM.
        if (_moduleName == "html5")
        {
            label += " GMS2";
        }
        else if (!_moduleName.Contains("windows") && !_moduleName.Contains("mac") && !_moduleName.Contains("linux") && !_moduleName.Contains("tormevia")  && !_moduleName.Contains("reddit") )
        {
            label += " GMS2 (YYC and VM)";
        }
        else if (_moduleName.EndsWith("YYC"))
        {
            label += " GMS2 YYC";
        }
        else
        {
            label += " GMS2 VM";
        }
        
        return label;
    }
    
    /// <summary>
    /// Whether the module targets the test platform and is not allowed by
    /// the current licence.
    /// </summary>
    private static bool ShouldRenameToTest(SupportedRuntimeModuleData runtimeRequirements)
    {
        // Both conditions must hold: the module is disallowed by the licence and its target is the
        // test platform. Allowed test modules keep their normal label.
        return !CurrentUser.IsRuntimeModuleAllowed(
                runtimeRequirements.target,
                runtimeRequirements.requiredFeature
            ) && 
            runtimeRequirements.target == TargetManager.TestPlatform_Actual;
    }
    
    private void SelectRequiredModulesOnly()
    {
        // Everything is cleared first, then required modules are re-ticked. Required checkboxes
        // stay deactivated but still show as checked.
        SetAllModulesChecked(false);
        CheckRequiredModules();
    }
    
    private void SelectAll()
    {
        SetAllModulesChecked(true);
    }

    /// <summary>
    /// Set all checkboxes to the specified value.
    /// </summary>
    private void SetAllModulesChecked(bool value)
    {
        foreach (CheckBox modulesCheckBox in m_modulesCheckBoxes)
        {
            modulesCheckBox.Checked = value;
        }
    }

    /// <summary>
    /// Check (& prevent deselecting) the required modules.
    /// </summary>
    private void CheckRequiredModules()
    {
        // Modules already installed for this runtime count as required, so the user cannot
        // deselect them.
        IEnumerable<string> requiredModules = m_requiredModules.Concat(m_runtimeToInstall.GetInstalledModules()); 
        
        CheckModules(
            modulesToCheck: requiredModules,
            deactivateCheckBoxes: true
        );
    }

    /// <summary>
    /// Check (& optionally prevent deactivation) the specified modules.
    /// </summary>
    private void CheckModules(IEnumerable<string> modulesToCheck, bool deactivateCheckBoxes)
    {
        foreach (CheckBox modulesCheckBox in m_modulesCheckBoxes)
        {
            // Contains is evaluated again for each checkbox, so a lazily built sequence is
            // enumerated once per checkbox.
            if (modulesToCheck.Contains(GetModuleName(modulesCheckBox)))
            {
                modulesCheckBox.Checked = true;
                
                if (deactivateCheckBoxes)
                {
                    modulesCheckBox.Deactivated = true;
                }
            }
        }
    }

    /// <summary>
    /// Determine which modules were selected, handle the "remember user selection"
    /// checkbox, then move on.
    /// </summary>
    private void ApplySelection()
    {
        // Where and Select are lazy, so SelectedModules is evaluated whenever it is read. Reading
        // it after the window's gadgets have been destroyed depends on the checkboxes' Checked
        // still being readable.
        SelectedModules = m_modulesCheckBoxes.Where(checkBox => checkBox.Checked).Select(checkBox => GetModuleName(checkBox));
        RememberSelection = m_rememberSelectionCheckBox.Checked;

        CloseDialogue();
    }

    /// <summary>
    /// Don't install any modules, and move on.
    /// </summary>
    private void Cancel()
    {
        // RememberSelection is left false on cancel, so a cancelled choice is never remembered.
        SelectedModules = Enumerable.Empty<string>();
        CloseDialogue();
    }

    /// <summary>
    /// Shut down the window and complete the <see cref="TaskCompletionSource"/>
    /// in case any code was waiting for us.
    /// </summary>
    private void CloseDialogue()
    {
        // This guard makes repeated clicks or a close already in progress return early, so
        // the completion source is not completed twice.
        if (m_window == null || m_window.Closing)
        {
            return;
        }

        // Only the start screen wants the fade.
        if (!m_onStartScreen)
        { 
            // Setting CloseAnimation to null makes the window close without the fade.
            m_window.CloseAnimation = null;
        }
        m_window.Close(eWindowCloseReason.Cancel);
        
        // Release the Wait that the code is doing.
        m_taskCompletionSource.TrySetResult();
    }

    /// <summary>
    /// Simplify getting gadgets.
    /// </summary>
    private T FindGadget<T>(string _layoutId) where T : GUIBase
    {
        return m_window.FindGadget<T>(_layoutId);
    }

    /// <summary>
    /// Simplify getting the name of a module represented by a checkbox.
    /// </summary>
    private string GetModuleName(CheckBox checkBox)
    {
        // This throws KeyNotFoundException for a checkbox that SpawnModulesCheckboxes did not
        // create.
        return m_checkboxToModulesLookup[checkBox];
    }
}
