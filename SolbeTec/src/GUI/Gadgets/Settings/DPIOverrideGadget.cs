/*
 * Edits the DPI override settings through four gadgets from a layout: vsync and bitblt checkboxes,
 * an override checkbox and a percentage slider. Initialise reads the native DPI and the preference
 * value. ThisLayoutCreated finds the gadgets, fills them from the override file on disk and, if
 * anyone listens to OnValueChanged, forwards their changes. DoYouNeedToRunUI reports whether the
 * gadgets differ from the baseline. RunUI re-lays the desktops at the new scale and may show a
 * keep-or-revert countdown before it passes a result and restart mode to the continuation.
 * SaveAdditionalSettings writes the gadget state back to the file and keeps it as the new
 * baseline.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using System.IO;
using Core.CoreOS.System;

#nullable enable

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.dpi_override)]
    public class DPIOverrideGadget : StackPanel, ISettingsGadget, ISettingsGadgetConfirmation
    {
        #region Public Variables

        /// <summary>
        /// Static, so every instance shares it. While it is true, the implied scale is 100 whatever
        /// the slider says, no countdown is shown, and RunUI resets the override checkbox and
        /// slider to checked and 100.
        /// </summary>
        public static bool restoringDefault;

        /// <summary>
        /// Baseline for change detection and revert: the file last loaded from disk or last saved,
        /// or the default when no file exists.
        /// </summary>
        private DPIOverrideFile m_dpiFile = DPIOverrideFile.Default;
        
        /// <summary>
        /// Returned by ref so callers subscribe on the stored field itself rather than on a
        /// returned value.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get => ref m_backing_OnValueChanged; }
        public ref WeakEventStruct<InputValueChanged> OnForceSave { get => ref m_backing_OnForceSave; }

        #endregion

        #region Private Variables

        private CheckBox? m_enableBitblt;
        private CheckBox? m_enableVsync;
        private CheckBox? m_enableOverride;
        private Slider? m_percentageValue;
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Native horizontal DPI captured in Initialise; it is used only to compute the limit shown
        /// in the help tooltip.
        /// </summary>
        private int nativeDPI;
        /// <summary>
        /// Preference value cast to bool in Initialise; GetSettings returns it unchanged, and the
        /// gadgets never update it.
        /// </summary>
        private bool m_settings;
        #endregion

        #region Constructors
        #endregion

        #region Self Function

        public DPIOverrideGadget()
        {
        }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_gadget_stack_panel";
            // Rendering is hooked for every frame, while the gadget lookup and wiring in
            // ThisLayoutCreated is registered to run once, before the layout is added.
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
            nativeDPI = DesktopManager.CurrentNativeDpiX;
            
            // Direct cast: a preference value that is not a boxed bool throws here.
            m_settings = (bool)_pref.value;
            
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_dpi_override"));
            LayoutCreated();
        }

        void ThisLayoutCreated()
        {
            AcceptsFlow = false;
            // Any of these four lookups may return null. The wiring below checks for null, but the
            // change detection and RunUI code assumes all four were found.
            m_enableBitblt = this.FindGadget<CheckBox>("enable_bitblt");
            m_enableVsync = this.FindGadget<CheckBox>("enable_vsync");
            m_enableOverride = this.FindGadget<CheckBox>("enable_override");
            m_percentageValue = this.FindGadget<Slider>("override_value");

            GUIBase? tooltipHelpLimits = FindGadget("help_limits");
            if (tooltipHelpLimits is not null) 
            {
                // Maximum suggested DPI as a percentage of native, truncated to a whole number
                // before formatting; for example 192 over 96 gives 200, shown as "200".
                float percentage = (int)((float)IDE.MaxSuggestedDPI / (float)nativeDPI * 100.0f);
                tooltipHelpLimits.ToolTipLocalisationArguments = [percentage.ToString()];
            }

            // Loads the file before the forwarding handlers are attached below, so filling the
            // gadgets here does not raise this gadget's OnValueChanged.
            ApplySettingsToUIFromFileOrDefault();

            // Forwarding is wired only if a listener is already attached when the layout is
            // created; listeners added later receive nothing from the child gadgets.
            if (this.OnValueChanged.HasListeners)
            {
                if (m_enableBitblt is not null)
                {
                    m_enableBitblt.OnValueChanged.DoEveryTime(delegate(string v)
                    {
                        this.OnValueChanged.Throw(v);
                    });
                }

                if (m_enableVsync is not null)
                {
                    m_enableVsync.OnValueChanged.DoEveryTime(delegate(string v)
                    {
                        this.OnValueChanged.Throw(v);
                    });
                }

                if (m_enableOverride is not null)
                {
                    m_enableOverride.OnValueChanged.DoEveryTime(delegate(string v)
                    {
                        this.OnValueChanged.Throw(v);
                    });
                }

                if (m_percentageValue is not null)
                {
                    m_percentageValue.OnValueChanged.DoEveryTime(delegate(string v)
                    {
                        this.OnValueChanged.Throw(v);
                        // Any slider change also ticks the override checkbox, because the implied
                        // scale stays at 100 while the override is off.
                        m_enableOverride!.Checked = true;
                    });
                    
                    // When the slider's text box gains focus, its current text is raised again, so
                    // listeners see the value before it is edited; losing focus raises nothing.
                    m_percentageValue.InternalTextBox.TextBox.OnFocus.DoEveryTime(
                        focussed =>
                        {
                            if (focussed)
                            {
                                this.OnValueChanged.Throw(m_percentageValue.InternalTextBox.TextBox.Text);
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Force reload from the file, or defaults. The UI state is overwritten silently.
        /// </summary>
        private void ApplySettingsToUIFromFileOrDefault()
        {
            // If either of these two gadgets is missing, nothing is loaded and m_dpiFile keeps its
            // previous value.
            if (m_enableOverride is null || m_percentageValue is null)
            {
                return;
            }
            
            string dpiFile = DPIOverrideFile.StandardPath;
            // When the file exists, all four gadgets are overwritten from it. Otherwise only the
            // baseline is reset to the default, and the gadgets keep their layout state.
            if (File.Exists(dpiFile))
            {
                m_dpiFile = DPIOverrideFile.LoadFrom(dpiFile);
                SetOverrideAndVsyncGadgetsFrom(m_dpiFile);
                return;
            }

            m_dpiFile = DPIOverrideFile.Default;
        }

        private int ScaleFactorImpliedByGadgetState()
        {
            // Two cases give 100: restoringDefault is set, or the override checkbox is cleared.
            // Otherwise the slider value is truncated, so 137.6 with the override checked gives
            // 137.
            int newScaleFactor = restoringDefault ? 100 : (int)m_percentageValue!.SliderValue;
            if (!m_enableOverride!.Checked) 
            {
                newScaleFactor = 100;
            }

            return newScaleFactor;
        }

        private bool AnyChanges()
        {
            // Vsync and bitblt are compared with the baseline file, but the scale is compared with
            // the live desktop override percentage. The first difference found returns true.
            if (m_dpiFile.vsync != m_enableVsync!.Checked)
            {
                return true;
            }

            if (m_dpiFile.bitblt != m_enableBitblt!.Checked)
            {
                return true;
            }

            if (Desktop.MasterDPIOverridePercentageInt != this.ScaleFactorImpliedByGadgetState())
            {
                return true;
            }
            
            return false;
        }

        public bool DoYouNeedToRunUI()
        {
            return AnyChanges();
        }

        /// <param name="hostWindow">The host Window for the dialog</param>
        /// <param name="continuation">
        /// Provide
        /// 1. the UI result
        ///     <see cref="ISettingsGadgetConfirmation.UIResult.MadeChanges"/>
        ///     <see cref="ISettingsGadgetConfirmation.UIResult.NoChangesMade"/>
        ///     <see cref="ISettingsGadgetConfirmation.UIResult.NoChangesMade"/>
        /// and
        /// 2. any restart mode required for applying these changes
        ///     <see cref="ISettingsGadgetConfirmation.RestartMode.RestartRequired"/>
        ///     <see cref="ISettingsGadgetConfirmation.RestartMode.NoRestartNeeded"/>
        /// </param>
        public void RunUI(Window hostWindow, System.Action<ISettingsGadgetConfirmation.UIResult, ISettingsGadgetConfirmation.RestartMode> continuation)
        {
            // Unlike AnyChanges, vsync and bitblt are compared here with the running platform
            // values, and a difference in either one requires a restart.
            int newScaleFactor = ScaleFactorImpliedByGadgetState();
            bool vsyncChanged = SystemPlatform.VSync != m_enableVsync!.Checked;
            bool bitbltChanged = SystemPlatform.D3D11Bitblt != m_enableBitblt!.Checked;
            bool percentageValueChanged = Desktop.MasterDPIOverridePercentageInt != newScaleFactor;
            
            ISettingsGadgetConfirmation.RestartMode restartMode =
                (vsyncChanged || bitbltChanged) ? 
                    ISettingsGadgetConfirmation.RestartMode.RestartRequired :
                    ISettingsGadgetConfirmation.RestartMode.NoRestartNeeded; 
            
            // The countdown path is taken only for a real scale change with the override on.
            // Clearing the override or restoring the default re-lays the desktops without it.
            bool dpiChangeRequired = !restoringDefault && m_enableOverride!.Checked && percentageValueChanged;
            // Also true when the override flag differs from the baseline file, or when the implied
            // scale differs from the slider, as happens when the override is off and the slider is
            // not at 100.
            bool gadgetStateChanged = percentageValueChanged || 
                                      m_dpiFile.enabled != m_enableOverride!.Checked ||
                                      newScaleFactor != (int)m_percentageValue!.SliderValue; 

            // Runs after the values above were computed from the earlier gadget state, so this
            // reset does not change the result of this call.
            if (restoringDefault)
            {
                m_enableOverride!.Checked = true;
                m_percentageValue!.SliderValue = 100.0f;
            }

            if (vsyncChanged)
            {
                Log.WriteLine(eLog.Developer, "VSync change: {0}", m_enableVsync.Checked);
            }

            if (bitbltChanged)
            {
                Log.WriteLine(eLog.Developer, "D3D11BitBlt change: {0}", m_enableBitblt.Checked);
            }

            // The desktops are re-laid before any countdown dialog appears. When the override is
            // cleared, they return to 100 here with no dialog.
            if (percentageValueChanged) 
            {
                // We need to start scaling the desktop 'immediately' (for the countdown dialog)
                IDE.WindowManager.LayoutAllDesktopsWithDpiOverrideChange(newScaleFactor);
            }

            if (dpiChangeRequired)
            {
                // On revert the scale change is undone, so the result reports changes only if
                // vsync or bitblt also changed.
                ISettingsGadgetConfirmation.UIResult uiResultGivenByVSync =
                    (vsyncChanged || bitbltChanged) ?
                        ISettingsGadgetConfirmation.UIResult.MadeChanges :
                        ISettingsGadgetConfirmation.UIResult.NoChangesMade;
                
                // The dialog is deferred until after the next layout pass, once the desktops have
                // been re-laid at the new scale.
                WindowManager.OnPostLayout.DoOnce(() => 
                {
                    KeepChangesCountdownDialog.Show(
                        IDE.WindowManager, hostWindow,
                        15, "KeepOrRevertDpiCountdownDialog",
                        onKeep: () =>
                        {
                            // Keeping reports changes with the restart mode computed above; the
                            // file is not written here.
                            continuation(ISettingsGadgetConfirmation.UIResult.MadeChanges, restartMode);
                        },
                        onRevert: () =>
                        {
                            // Revert reloads the override and scale gadgets from m_dpiFile, keeping
                            // vsync and bitblt, and re-lays the desktops at the scale that file implies.
                            m_enableOverride!.Checked = m_dpiFile.enabled;
                            m_percentageValue!.SliderValue = m_dpiFile.value;
                            int changedScaleFactor = ScaleFactorImpliedByGadgetState();
                            IDE.WindowManager.LayoutAllDesktopsWithDpiOverrideChange(changedScaleFactor);
                            
                            continuation(uiResultGivenByVSync, restartMode);
                        });
                });
                // On this path the continuation runs only from the dialog's keep or revert
                // callback.
                return;
            }
            
            
            // Without a countdown, the result is reported at once: changes if vsync, bitblt or any
            // override state differs.
            var uiResult =
                (vsyncChanged || bitbltChanged || gadgetStateChanged) ?
                    ISettingsGadgetConfirmation.UIResult.MadeChanges :
                    ISettingsGadgetConfirmation.UIResult.NoChangesMade;
            continuation(uiResult, restartMode);
        }

        /// <summary>
        /// Writes the gadget state to the file and makes it the new baseline, so later change
        /// checks and reverts compare against what was saved.
        /// </summary>
        public void SaveAdditionalSettings()
        {
            this.SaveDpiOverrideFile();
        }
        
        

        /// <summary>
        /// Stores the truncated slider value even when the override is off; the enabled flag
        /// decides whether it applies.
        /// </summary>
        private DPIOverrideFile DPIOverrideFileFromUI()
        {
            return new DPIOverrideFile(
                (int)m_percentageValue!.SliderValue,
                m_enableOverride!.Checked,
                m_enableVsync!.Checked,
                m_enableBitblt!.Checked);
        }
        
        /// <summary>
        /// Despite the name, this sets all four gadgets, including bitblt.
        /// </summary>
        private void SetOverrideAndVsyncGadgetsFrom(DPIOverrideFile file)
        {
            m_enableVsync!.Checked = file.vsync;
            m_enableOverride!.Checked = file.enabled;
            m_percentageValue!.SliderValue = file.value;
            m_enableBitblt!.Checked = file.bitblt;
        }
        
        private void SaveDpiOverrideFile()
        {
            var file = DPIOverrideFileFromUI();
            file.Save();
            m_dpiFile = file;
        }
        #endregion
        #region Interface Implementations and Virtuals
        /// <summary>
        /// Returns the bool captured in Initialise, not any gadget state; the DPI values are kept
        /// in the file instead.
        /// </summary>
        public object GetSettings()
        {
            return m_settings;
        }

        public void UpdateValue(Preference _pref)
        {
        }
       #endregion
    }
}
