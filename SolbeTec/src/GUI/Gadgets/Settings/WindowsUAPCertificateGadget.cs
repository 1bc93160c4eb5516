/*
 * Settings row for a certificate (.pfx) file path, with a text box, a browse button and an install
 * button. Initialise takes the preference value as the starting path and loads the layout; the
 * layout handler wires the buttons and keeps m_setting in step with the text box. Browse opens a
 * single-file dialog filtered to .pfx and, on a pick, updates the text box and raises
 * OnValueChanged. Install expands macros in the path and warns if the file is missing. Otherwise
 * it starts PowerShell running Cert-Register.ps1 from the runtime's windowsuap bin folder, passing
 * the path and the runtime's bin folder for OpenSSL. GetSettings returns the current path.
 */
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils.Preferences;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.windowsuapcertificate)]
    public class WindowsUAPCertificateGadget : StackPanel, ISettingsGadget
    {
        //Buttons
        private Button m_installButton;
        private Button m_browseButton;

        // Textboxes
        private TextBox m_textbox;

        /// <summary>
        /// Current path, taken first from the preference and then from typing or browsing; macros
        /// in it are expanded only when installing.
        /// </summary>
        private string m_setting;

        private Preference m_pref;
        /// <summary>
        /// The latest missing-file warning, kept so that another install click closes it before a
        /// new one opens.
        /// </summary>
        private MessageDialog m_dialog;

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged; public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave; public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

        public void Initialise(Preference _pref, SolbeTec.Resources.GMOptionsBase _optionsResourceID) { Initialise(_pref); }

        public void Initialise(Preference _pref)
        {
            StyleName = "settings_gadget_stack_panel";
            OnRender += RenderContent;
            OnLayoutCreated.DoEveryTime(ThisLayoutCreated);
            // The preference value must be a string or null; any other type makes the cast throw
            // InvalidCastException.
            m_setting = (string)_pref.value;
            m_pref = _pref;
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_windowsuapcertificate"));
            LayoutCreated();
        }

        private void ThisLayoutCreated()
        {

            OnLayoutCreated.RemoveThis();

            m_installButton = this.FindGadget<Button>("install_button", true);
            m_browseButton = this.FindGadget<Button>("browse_button", true);
            m_textbox = this.FindGadget<TextBox>("setting_value", true);
            Label label = this.FindGadget<Label>("setting_label", true);

            // Label text priority: localised description, then plain description, then the
            // preference name.
            if (!string.IsNullOrEmpty(m_pref.Attributes.localised_description))
            {
                label.LocalisationCaption = m_pref.Attributes.localised_description;
            }
            else if (!string.IsNullOrEmpty(m_pref.Attributes.description))
            {
                label.Caption = m_pref.Attributes.description;
            }
            else
            {
                label.Caption = m_pref.Attributes.name;
            }

            m_installButton.OnButtonClick += InstallClicked;
            m_browseButton.OnButtonClick += BrowseClicked;
            
            // setup callback so that when the textbox changes it changes our local value for it aswell.
            m_textbox.OnValueChanged += (string _x) =>
            {
                m_setting = _x;
            };

            // Writes the starting path into the text box.
            ApplySettings();
            
            // Forwarding is wired only if OnValueChanged has listeners when the layout is created;
            // listeners added later get browse picks but not typed edits.
            if (OnValueChanged.HasListeners)
            {
                m_textbox.OnValueChanged += (string value) =>
                {
                    OnValueChanged.Throw(value);
                };
            }
        }

        private void BrowseClicked()
        {
            string initialDirectory;
            // A path that makes GetDirectoryName throw ArgumentException gets an empty initial
            // directory instead.
            try
            {
                initialDirectory = RalvoVel.GetDirectoryName(m_setting);
            }
            catch (System.ArgumentException)
            {
                initialDirectory = "";
            }

            IOpenFileDialog dialog = FileSystem.OpenFileDialog();
            dialog.Filters.Add(new System.Tuple<string, string>(Language.GetString("FileFilters_Info", "PFX"), "*.pfx*"));
            dialog.MultiSelect = false;
            dialog.InitialDirectory = initialDirectory;
            // The first delegate receives the chosen path; the second reports errors, with a
            // cancelled dialog staying silent.
            dialog.ShowDialog(delegate(object contents, object options)
            {
                m_setting = (string)contents;
                m_textbox.ValueFromString(m_setting);
                if (OnValueChanged.HasListeners)
                {
                    OnValueChanged.Throw(m_setting);
                }
            },
            delegate(FileError error, string path, object op)
            {
                if (error != FileError.Cancelled)
                {
                    MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_FileError", new string[] { path }, true, null, -1);
                }
            });
        }

        private void InstallClicked()
        {
            // Check exists
            string display_openssl_path = "'" + MacroExpansion.Expand(RalvoVel.Combine("${runtimeLocation}", "bin")) + "'";
            string display_cert_location = MacroExpansion.Expand(m_setting);
            string powershell_location = MacroExpansion.Expand("'" + RalvoVel.Combine("${runtimeLocation}", "windowsuap", "bin", "Cert-Register.ps1'"));
            // Single quotes in the path are doubled, as PowerShell single-quoted strings require.
            // Example: C:\certs\my'cert.pfx yields -executionpolicy unrestricted "&
            // '<runtime>…Cert-Register.ps1' -pfxpath 'C:\certs\my''cert.pfx' -OpenSSL
            // '<runtime>…bin'".
            string command = " -executionpolicy unrestricted" +
                " \"& " + powershell_location +
                " -pfxpath '" + (display_cert_location ?? string.Empty).Replace("'", "''") +
                "' -OpenSSL " + display_openssl_path + "\"";

            // wait() blocks until the check finishes; any result other than OK counts as missing.
            bool file_existance = (FileSystem.FileExists(display_cert_location).wait() == FileError.OK);
            if (!file_existance)
            {
                if (m_dialog != null)
                {
                    m_dialog.Close(eWindowCloseReason.Cancel);
                }
                m_dialog = MessageDialog.ShowWarning("Dialog_Error", "Certificate_FileMissing", new string[] { display_cert_location }, true, null, -1);
                // Clears the field only when the destroyed dialog is still the current one, so an
                // older dialog closing does not drop a newer one.
                m_dialog.OnDestroyed += delegate(GUIBase _g)
                {
                    if (_g == m_dialog)
                    {
                        m_dialog = null;
                    }
                };
                return;
            }

            // Runs through the shell in a visible window; output is not captured and the process
            // is not awaited, so the install result is not seen here.
            System.Diagnostics.Process process = new System.Diagnostics.Process()
            {
                StartInfo = {
                    FileName = MacroExpansion.Expand("Powershell"),
                    Arguments = command,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal,
                    UseShellExecute = true,
                    CreateNoWindow = false,
                    WorkingDirectory = MacroExpansion.Expand(RalvoVel.Combine("${runtimeLocation}", "windowsuap", "bin"))                    
                }
            };
            process.Start();
        }

        public object GetSettings()
        {
            return m_setting;
        }

        private void ApplySettings()
        {
            // The text box value comes from m_setting, which Initialise takes from the preference.
            m_textbox.ValueFromString(m_setting);
        }

        public void UpdateValue(Preference _pref)
        {

        }
    }
}
