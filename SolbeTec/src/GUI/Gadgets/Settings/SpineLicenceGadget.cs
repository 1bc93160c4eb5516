/*
 * Provides the settings gadget for the licence-acceptance flag; its checkbox can be cleared
 * directly but becomes ticked only through the licence dialog. Initialise reads the bool value,
 * registers the one-time layout handler and attaches the "settings_layout_licence_gadget" layout,
 * and that handler wires up the show button and the checkbox. The static ShowSpineLicenseDialog
 * keeps at most one dialog open and fills it from the licence text file. It enables OK only while
 * the agree box is ticked. On accepting, it sets option_spine_licence on the main options,
 * requests a project save and runs the caller's callback.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.FileAPI;

#nullable enable

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.spine_licence_gadget)]
    public class SpineLicenceGadget : StackPanel, ISettingsGadget
    {
        private bool m_setting;
        private CheckBox? m_checkbox;
        private Preference? m_pref;

        /// <summary>
        /// Static and shared by every gadget and by outside callers; it points at the open dialog,
        /// or is null.
        /// </summary>
        private static Window? m_spineLicenseDialog = null;

        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get
            {
                return ref m_backing_OnValueChanged;
            }
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get
            {
                return ref m_backing_OnForceSave;
            }
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_guid_gadget_panel";

            m_pref = _pref;

            // Unboxing throws if the value is null or not a bool.
            m_setting = (bool)_pref.value!;
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(ThisLayoutCreated);

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_licence_gadget"));
            LayoutCreated();
        }

        /// <summary>
        /// Setup the content layout
        /// </summary>
        private void ThisLayoutCreated()
        {
            var button = FindGadget<Button>("show_button", true);
            if (button is not null)
            {
                button.OnButtonClick.DoEveryTime(ShowLicenceDialog);
            }

            m_checkbox = FindGadget<CheckBox>("accept_check", true);
            m_checkbox!.Checked = m_setting;
            m_checkbox.OnUpdated.DoEveryTime((bool _checked) =>
            {
                // A tick is undone at once and the dialog is shown instead; the accept callback is
                // what ticks the box.
                if (_checked)
                {
                    m_checkbox.SetChecked(false);
                    ShowLicenceDialog();
                }
                else
                {
                    m_setting = _checked;
                    if (OnValueChanged.HasListeners)
                    {
                        // The value is sent as bool.ToString(), so unticking throws "False".
                        OnValueChanged.Throw(m_setting.ToString());
                    }
                }
            });
        }

        private void ShowLicenceDialog()
        {
            ShowSpineLicenseDialog(() =>
            {
                // The dialog can outlive this gadget, so a destroyed gadget is left alone.
                if (!this.Destroyed)
                {
                    m_setting = true;
                    m_checkbox?.SetChecked(m_setting);
                }
            });
        }

        #region ISettingsGadget

        public object GetSettings()
        {
            return m_setting;
        }

        public void UpdateValue(Preference _pref)
        {
        }

        #endregion

        public static void ShowSpineLicenseDialog(Action? _onAccept)
        {
            // Any earlier dialog is closed so only one stays open.
            if (m_spineLicenseDialog != null)
            {
                m_spineLicenseDialog.Close(eWindowCloseReason.Cancel);
            }
             /// Create a window with the default layout
            List<IGadget> gadgets = LayoutManager.CreateLayout("SpineLicenseDialog")!;

            var win = gadgets[0] as Window;
            m_spineLicenseDialog = win;

            var licenceBox = win!.FindGadget<MultiLineTextBox>("license_box", true)!;
            var okButton = win.FindGadget<Button>("ok_button", true)!;
            var checkBox = win.FindGadget<CheckBox>("check_agree", true)!;

            var licenseFilePath = RalvoVel.Combine("${licenses_path}", "Spine.txt");
            string? licenseText = string.Empty;
            // The read is waited on so the text is loaded before it is shown; a non-string result
            // leaves the text null.
            FileSystem.ReadText(licenseFilePath, (object? _result, object? _userData) =>
            {
                licenseText = _result as string;
            }).wait();
            licenceBox.Text = licenseText;
            licenceBox.ReadOnly = true;

            okButton.Deactivated = true;
            checkBox.OnUpdated.DoEveryTime((bool _checked) =>
            {
                okButton.Deactivated = !_checked;
            });

            okButton.OnButtonClick.DoEveryTime(() =>
            {
                if (checkBox.Checked)
                {
                    GMMainOptions? mainOptions = ProjectInfo.Current!.adapter<GMProjectAdapter>().GetMainOptions();
                    // Without main options nothing is saved and the callback does not run, but the
                    // window still closes.
                    if (mainOptions != null)
                    {
                        mainOptions.option_spine_licence = true;
                        FileIO.RequestProjectSave(null);
                        _onAccept?.Invoke();
                    }
                }
                win.Close(eWindowCloseReason.Cancel);
            });
            win.OnDestroyed.DoEveryTime((GUIBase _g) =>
            {
                // This comparison stops the destruction of an older, replaced dialog from clearing
                // the field that now points to the newer one.
                if (_g == m_spineLicenseDialog)
                {
                    m_spineLicenseDialog = null;
                }
            });

            WindowManager.AddWindow(win);
            // Focus is set once, on the next pre-process pass after the window is added.
            WindowManager.OnPreProcess.DoOnce((TimeSpan _dt) =>
            {
                WindowManager.SetFocus(win);
            });
        }
    }
}
