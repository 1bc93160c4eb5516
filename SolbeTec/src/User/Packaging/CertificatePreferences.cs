/*
 * Backs the certificate section of user preferences. CertificatePreferences holds a
 * CertificateSettings object under the "cloud.Certificate" key, and CertificateSettingsGadget is
 * the panel that edits it. The password is stored encrypted with the current user's salt. The
 * panel decrypts it into its text box on load and encrypts the box text again in GetSettings. A
 * legacy plain-text password key is moved to the encrypted key when it is assigned. The panel can
 * also test a PEM file against the typed password, or generate a new PEM through a dialog, and it
 * tracks one dialog at a time.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.User.Packaging;

public class CertificatePreferences
{
    /// <summary>
    /// Prefix for each key built in this file; the two password keys are this prefix plus
    /// ".CertificatePassword" (legacy) or ".Certificate_Password" (encrypted).
    /// </summary>
    public const string kCertificateSettingsPref = "cloud.Certificate";
    
    [Prefs(kCertificateSettingsPref, "Certificate settings", "certificate_settings", ePrefType.user_start)]
    public CertificateSettings CertSettings { get; set; }

    public CertificatePreferences()
    {
        // Created here so CertSettings is not null on a fresh instance.
        CertSettings = new CertificateSettings();
    }
}

public class CertificateSettings
{
    [Prefs("CertificateFile", "Certificate settings", "CertProperties_CertificateFile", ePrefType.text_filename, "search:certificate_settings,CertProperties_CreateNewCertificate")]
    public string CertificateFile { get; set; }

    /// <summary>
    /// This is just here for migration. A stored value is moved to the encrypted preference.
    /// </summary>
    [DeprecatedPref("CertificatePassword", "Certificate settings", "certificate_settings", ePrefType.text_string)]
    public string CertificatePassword_Old
    {
        // Reading always yields an empty string, so the legacy plain-text password is never handed
        // back through this property.
        get
        {
            return "";
        }
        // A null or empty value is ignored. Otherwise the text is encrypted, the old key is
        // deleted and the encrypted text is stored under the new key inside one
        // UpdateBegin/UpdateEnd pair, and then preferences are saved to the user directory.
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            
            string encrypted = EncryptionUtil.Encrypt(value, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            
            PreferencesManager.UpdateBegin();
            PreferencesManager.Delete($"{CertificatePreferences.kCertificateSettingsPref}.CertificatePassword");
            // If encryption returns an empty result, the old key is still deleted but no new key
            // is written.
            if (!string.IsNullOrEmpty(encrypted))
            {
                PreferencesManager.Set($"{CertificatePreferences.kCertificateSettingsPref}.Certificate_Password", encrypted);
            }
            PreferencesManager.UpdateEnd();
            PreferencesManager.Save("${user_directory}");
        }
    }
    
    /// <summary>
    /// Holds the encrypted text, not the plain password; the gadget decrypts it for display.
    /// </summary>
    [Prefs("Certificate_Password", "Certificate settings", "CertProperties_CertificatePassword", ePrefType.text_password)]
    public string CertificatePassword { get; set; }

    public CertificateSettings()
    {
        CertificateFile = string.Empty;
        CertificatePassword = string.Empty;
    }
}

/// <summary>
/// Initialise must run before use. The host must subscribe to OnValueChanged before Initialise,
/// because text-change forwarding is wired only if listeners exist at that moment.
/// </summary>
[SettingsGadget(ePrefType.user_start, typeof(CertificateSettings))]
public class CertificateSettingsGadget : ScrollPanel, ISettingsGadget
{
    private TextBox m_passwordBox;
    private FileInputGadget m_certFileSelect;
    private Button m_genCertButton;
    private Button m_testCertButton;

    private CertificateSettings m_settings;
    /// <summary>
    /// The dialog this panel currently shows (test result or generator), kept so it can be replaced
    /// or closed with the panel.
    /// </summary>
    private Window m_dialog;

    private WeakEventStruct<InputValueChanged> m_onValueChanged = new WeakEventStruct<InputValueChanged>();
    private WeakEventStruct<InputValueChanged> m_onForceSave = new WeakEventStruct<InputValueChanged>();
    
    /// <summary>
    /// Returned by reference so subscribers change the struct in the field, not a copy.
    /// </summary>
    public ref WeakEventStruct<InputValueChanged> OnValueChanged
    {
        get { return ref m_onValueChanged; }
    }

    public ref WeakEventStruct<InputValueChanged> OnForceSave
    {
        get { return ref m_onForceSave; }
    }

    private const string kDefaultCertificateName = "GameMakerCertificate.pem";
    
    public CertificateSettingsGadget()
    {
    }
    
    public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
    {
        StyleName = "certsettings_group";
        OnRender.DoEveryTime(RenderContent);

        m_settings = (CertificateSettings)_pref.value;
        // Reloaded from the encrypted key so the object holds the stored encrypted text, which
        // MyLayoutCreated then decrypts into the box.
        m_settings.CertificatePassword = PreferencesManager.Get<string>($"{CertificatePreferences.kCertificateSettingsPref}.Certificate_Password");
        
        LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("CertificatePropertiesExisting"));
        // The layout has to be added first, since MyLayoutCreated finds its gadgets by name.
        MyLayoutCreated();
    }

    public override void Destroy()
    {
        base.Destroy();
        
        if (m_dialog != null && m_dialog.Destroyed == false)
        {
            m_dialog.Close(eWindowCloseReason.Cancel);
            m_dialog = null;
        }
    }

    /// <summary>
    /// Binds the layout's named gadgets, hides the password text behind a reveal checkbox, fills
    /// both fields from m_settings and hooks up the two buttons.
    /// </summary>
    private void MyLayoutCreated()
    {
        m_passwordBox = FindGadget<TextBox>("password");
        
        m_certFileSelect = FindGadget<FileInputGadget>("cert_file");
        
        m_testCertButton = FindGadget<Button>("check_cert");

        m_genCertButton = FindGadget<Button>("generate_cert");
        
        var showPassword = FindGadget<CheckBox>("show_password");
        showPassword.OnValueChanged.DoEveryTime(_ =>
        {
            if (showPassword.Checked)
            {
                m_passwordBox.ObscureText = false;
            }
            else
            {
                m_passwordBox.ObscureText = true;
            }
        });
        
        m_passwordBox.ObscureText = true;
        m_certFileSelect.SetFilterType("FileFilters_Certificate", "*.pem");

        if (m_settings != null)
        {
            m_certFileSelect.Text = m_settings.CertificateFile;
            m_passwordBox.Text = EncryptionUtil.Decrypt(m_settings.CertificatePassword, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
        }
        
        m_genCertButton.OnButtonClick.DoEveryTime(ShowGenerateCertificateDialog);
        m_testCertButton.OnButtonClick.DoEveryTime(TestCertificate);
        
        // Edits are forwarded only when someone already listens; a subscriber added later gets
        // nothing from these boxes.
        if (OnValueChanged.HasListeners)
        {
            if (m_passwordBox != null)
            {
                m_passwordBox.OnTextChanged.DoEveryTime(value =>
                {
                    OnValueChanged.Throw(value);	
                });
            }
            
            if (m_certFileSelect != null)
            {
                m_certFileSelect.OnTextChanged.DoEveryTime(value =>
                {
                    OnValueChanged.Throw(value);	
                });
            
            }
        }
    }

    /// <summary>
    /// An empty path does nothing. Otherwise the file is read and a dialog reports a missing file
    /// if nothing was read, or else the result of checking the password against the PEM text.
    /// </summary>
    private void TestCertificate()
    {
        string pemText = null;
        var file = m_certFileSelect.Text;
        if (string.IsNullOrEmpty(file))
        {
            return;
        }
        // wait() blocks until the read callback has run, so pemText is set, or still null, before
        // the check below.
        FileAPI.FileSystem.ReadText(file, (_res, _ud) => pemText = _res as string, null).wait();

        MessageDialog msg;

        if (pemText == null)
        {
            msg = new MessageDialog("MessageDialog", "Certificate_Test_Title", "Certificate_FileMissing", new[] { m_certFileSelect.Text }, true);
        }
        else
        {
            var ok = PackageSigning.CheckCertificatePassword(pemText, m_passwordBox.Text);
            
            var message = ok ? "Certificate_PasswordOK" : "Certificate_PasswordFail";
            string style = ok ? "SuccessDialog" : "MessageDialog";
            msg = new MessageDialog(style, "Certificate_Test_Title", message, null, true);
        }
            
        ShowDialog(msg);
    }

    /// <summary>
    /// Null is ignored. Otherwise a still-open earlier dialog is closed with Cancel before the new
    /// one is added and focused.
    /// </summary>
    private void ShowDialog(Window _dialog)
    {
        if (_dialog != null)
        {
            if (m_dialog != null && m_dialog.Destroyed == false)
            {
                m_dialog.Close(eWindowCloseReason.Cancel);
            }

            m_dialog = _dialog;
            IDE.WindowManager.AddWindow(m_dialog, false);
            IDE.WindowManager.SetFocus(m_dialog);
        }
    }

    /// <summary>
    /// The layout's first element must be the Window. Clicking generate passes the current
    /// publisher name, password and dialog to GenerateCertificate.
    /// </summary>
    private void ShowGenerateCertificateDialog()
    {
        var layout = LayoutManager.CreateLayout("GenerateCertificateDialog");

        var dialog = (layout[0] as Window)!;

        var pubnameBox = dialog.FindGadget<TextBox>("publisher_name");
        var passwordBox = dialog.FindGadget<TextBox>("password");
        var generateCertButton = dialog.FindGadget<Button>("generate_cert");
        var create_pub_account_button = dialog.FindGadget<Button>("create_pub_account");
        var showPassword = dialog.FindGadget<CheckBox>("show_password");
        showPassword.OnValueChanged.DoEveryTime(_ =>
        {
            if (showPassword.Checked)
            {
                passwordBox.ObscureText = false;
            }
            else
            {
                passwordBox.ObscureText = true;
            }
        });
        passwordBox.ObscureText = true;

        generateCertButton.OnButtonClick.DoEveryTime(() => { GenerateCertificate(pubnameBox.Text, passwordBox.Text, dialog); });

        ShowDialog(dialog);
    }

    /// <summary>
    /// Both fields must be non-empty, or a warning is shown and no file dialog opens. The save
    /// dialog starts in Documents with the default .pem name.
    /// </summary>
    private void GenerateCertificate(string _author, string _password, Window _dialog)
    {
        if (string.IsNullOrEmpty(_author) || string.IsNullOrEmpty(_password))
        {
            MessageDialog.ShowWarning("Dialog_Error", "Certificate_RequiredFieldsMissing");
            return;
        }
        
        var fileDialog = FileAPI.FileSystem.SaveFileDialog();
        fileDialog.Filters.Add(
	        new Tuple<string, string>(Language.GetString("FileFilters_Certificate"), "*.pem"));
        fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        fileDialog.FileName = kDefaultCertificateName;
        
        fileDialog.ShowDialog(
	        
	        (_result,_userData)=>
	        {
				string certFile = _result as string;
				
				bool res = PackageSigning.Generate_Certificate_PEM(certFile, _author, _password);
				if (res == false)
				{
					MessageDialog.ShowWarning("Dialog_Error", "Certificate_GenerateFailed", new string[]{certFile});
				}
				else
				{
					MessageDialog.ShowSuccess("Dialog_Success", "Certificate_GenerateSucceeded", new string[]{certFile});
					
					// On success the new path and password are copied into this panel and a value
					// change is raised so the host sees an edit; the generator dialog is then
					// closed.
					m_certFileSelect.Text = certFile;
					m_passwordBox.Text = _password;
					OnValueChanged.Throw("Create Certificate");
                    if (_dialog != null)
                    {
                        _dialog.Close(eWindowCloseReason.Cancel);
                    }
				}
				
				return; 
	        },
	        (a, s, ud) =>
	        {
		       
	        });
    }

    /// <summary>
    /// Builds the value the host stores. If the path differs from the loaded one, a fresh
    /// CertificateSettings replaces m_settings and the earlier object is left as it was. Either
    /// way, the box text is encrypted with the user's salt into the returned object.
    /// </summary>
    public object GetSettings()
    {
        // clear the existing password if the certificate has been changed!
        if (m_settings.CertificateFile != m_certFileSelect.Text)
        {
            m_settings = new CertificateSettings();
            m_settings.CertificateFile = m_certFileSelect.Text;
        }
        m_settings.CertificatePassword = EncryptionUtil.Encrypt(m_passwordBox.Text, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
        return m_settings;
    }

    public void UpdateValue(Preference _pref)
    {
    }
}
