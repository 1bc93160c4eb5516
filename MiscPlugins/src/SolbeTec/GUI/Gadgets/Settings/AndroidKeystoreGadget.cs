/*
 * Edits an Android signing keystore's settings and drives the JDK keytool and openssl to generate
 * a keystore, read its details back and show its key hashes. Initialise loads an AndroidKeystore
 * preference object, then the layout-created handler finds the text boxes, wires the three buttons
 * and copies the settings into the fields. GetSettings copies the fields back, encrypting both
 * passwords with the current user's salt, and ApplySettings decrypts them again. The show-hash,
 * generate and import actions run external processes and capture their text through temporary
 * StudioConsole.OnWrite handlers (ReadKey, ReadSha1, ReadImport), which fill the read-only hash
 * fields or the distinguished-name fields.
 */
using Core.CoreOS;
using Core.CoreOS.FileAPI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.MiscPlugins.Build;
using SolbeTec.Resources;
using static SolbeTec.GUI.Layout.LayoutManager;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// Android keystore
    /// </summary>
    [SettingsGadget(ePrefType.children, typeof(AndroidKeystore))]
    public class AndroidKeystoreGadget : SolbeTec.GUI.Gadgets.StackPanel, ISettingsGadget
    {
        // Callback for value changes
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        /// <summary>
        /// Returned by ref so subscribers register on the stored struct itself; a by-value property
        /// would hand back a copy and their registration would be lost.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

        // Callback for save value changes
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

        /// <summary>
        /// Shared settings object from the preference; it is written both by GetSettings and by
        /// UpdateValue, and ApplySettings reads it back into the fields.
        /// </summary>
        private AndroidKeystore m_settings;

        // Components to manipulate
        private FileInputGadget m_filename;
        private TextBox m_password;
        private TextBox m_alias;
        private TextBox m_alias_password;
        private TextBox m_common_name;
        private TextBox m_organisational_unit;
        private TextBox m_organisation;
        private TextBox m_location;
        private TextBox m_country;
        private TextBox m_keyhash;
        private TextBox m_keyhash_sha1;
        private Button m_import;
        private Button m_showhash;
        private Button m_generatehash;

        public AndroidKeystoreGadget()
        {
        }

        public void Initialise(Core.Utils.Preferences.Preference _pref, GMOptionsBase _optionsResourceID)
        {
            // Our style
            StyleName = "androidkeystore_style";

            // Both hooks are registered before the layout is added and LayoutCreated() is called,
            // so the field lookup handler is already in place when the layout is built.
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(AndroidKeystore_LayoutCreated);
            
            // The passwords are then overwritten from their own preference keys, "<pref
            // name>.keystore_password" and "<pref name>.keystore_alias_password", rather than
            // taken from the value object.
            m_settings = (AndroidKeystore)_pref.value;
            m_settings.password = PreferencesManager.Get<string>(_pref.name + ".keystore_password", false);
            m_settings.alias_password = PreferencesManager.Get<string>(_pref.name + ".keystore_alias_password", false);

            var layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_androidkeystore"));
            AddLayout(layout);

            LayoutCreated();
        }

        /// <summary>
        /// Allowed characters for the alias and the name fields: letters, digits, space and
        /// !._@()-+ only. There is no comma, '=' or double quote, so a field cannot break the ",
        /// "-separated -dname string or its quoting.
        /// </summary>
        private static readonly string s_validChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 !._@()-+";
        /// <summary>
        /// Allowed password characters add more punctuation, including comma and '=', but still no
        /// double quote or backslash, so a valid password cannot end a quoted argument.
        /// </summary>
        private static readonly string s_validPass = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 ':;!£$%^&*()_-+={[}]@~#<,>.?/";

        private void AndroidKeystore_LayoutCreated()
        {
            m_filename = FindGadget<FileInputGadget>("filename");
            m_password = FindGadget<TextBox>("password");
            m_alias = FindGadget<TextBox>("alias");
            m_alias_password = FindGadget<TextBox>("alias_password");
            m_common_name = FindGadget<TextBox>("common_name");
            m_organisational_unit = FindGadget<TextBox>("organisational_unit");
            m_organisation = FindGadget<TextBox>("organisation");
            m_location = FindGadget<TextBox>("location");
            m_country = FindGadget<TextBox>("country");
            m_keyhash = FindGadget<TextBox>("keyhash");
            m_keyhash_sha1 = FindGadget<TextBox>("keyhash_sha1");
            m_import = FindGadget<Button>("import");
            m_showhash = FindGadget<Button>("show_keyhash");
            m_generatehash = FindGadget<Button>("generate_keyhash");

            // The hash boxes are filled only by ReadKey and ReadSha1, never by the user.
            m_keyhash.ReadOnly = true;
            m_keyhash_sha1.ReadOnly = true;

            m_showhash.OnButtonClick.DoEveryTime(OnShowHash);
            m_generatehash.OnButtonClick.DoEveryTime(OnGenerateHash);
            m_import.OnButtonClick.DoEveryTime(OnImport);

            // ApplySettings writes to every text box without null checks, so it depends on the
            // layout providing all of them.
            if (m_settings != null)
                ApplySettings();

            // Text-change listeners are wired only if someone was already subscribed when the
            // layout was created; later subscribers get no per-field notices.
            if (OnValueChanged.HasListeners)
            {
                // A single forwarding lambda serves every field, so a text change in any box
                // raises OnValueChanged with that box's new value.
                InputValueChanged changedCallback = (value) => OnValueChanged.Throw(value);
                if (m_filename != null)     m_filename.OnTextChanged.DoEveryTime(changedCallback);
                if (m_password != null)     m_password.OnTextChanged.DoEveryTime(changedCallback);
                if (m_alias != null)        m_alias.OnTextChanged.DoEveryTime(changedCallback);
                if (m_alias_password != null) m_alias_password.OnTextChanged.DoEveryTime(changedCallback);
                if (m_common_name != null)  m_common_name.OnTextChanged.DoEveryTime(changedCallback);
                if (m_organisational_unit != null) m_organisational_unit.OnTextChanged.DoEveryTime(changedCallback);
                if (m_organisation != null) m_organisation.OnTextChanged.DoEveryTime(changedCallback);
                if (m_location != null)     m_location.OnTextChanged.DoEveryTime(changedCallback);
                if (m_country != null)      m_country.OnTextChanged.DoEveryTime(changedCallback);
                    }
        }
        
		/// <summary>
		/// Applies the settings.
		/// </summary>
        private void ApplySettings()
        {
            // Both stored passwords are encrypted; each is decrypted with the
            // eEncryptionApproach.Password approach and the current user's salt that GetSettings
            // used to encrypt it.
            m_filename.Text = m_settings.filename;

            string str = m_settings.password;
            m_password.Text = Core.Utils.EncryptionUtil.Decrypt(str, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            m_alias.Text = m_settings.alias;

            str = m_settings.alias_password;
            m_alias_password.Text = Core.Utils.EncryptionUtil.Decrypt(str, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            // An empty stored alias password falls back to the store password, so the alias
            // password box shows the store password. GetSettings then saves that text as the alias
            // password, and the fallback stops applying after the next save.
            if (string.IsNullOrEmpty(m_settings.alias_password))
            {
                m_alias_password.Text = Core.Utils.EncryptionUtil.Decrypt(m_settings.password, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }

            m_common_name.Text = m_settings.common_name;
            m_organisational_unit.Text = m_settings.organisation_unit;
            m_organisation.Text = m_settings.organisation;
            m_location.Text = m_settings.location;
            m_country.Text = m_settings.country;
        }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <returns>The settings object</returns>
        public object GetSettings()
        {
            m_settings.filename = m_filename.Text;
            // Encrypted with the same approach and salt that ApplySettings uses to decrypt, so a
            // save followed by a reload brings back the typed text.
            m_settings.password = Core.Utils.EncryptionUtil.Encrypt(m_password.Text, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            m_settings.alias_password = Core.Utils.EncryptionUtil.Encrypt(m_alias_password.Text, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            m_settings.alias = m_alias.Text;
			m_settings.common_name = m_common_name.Text;
            m_settings.organisation_unit = m_organisational_unit.Text;
            m_settings.organisation = m_organisation.Text;
            m_settings.location = m_location.Text;
            m_settings.country = m_country.Text;
            // The same instance held in m_settings is returned, not a copy.
            return m_settings;
        }

        public void UpdateValue(Core.Utils.Preferences.Preference _pref)
        {
            // Get the name of the preference
            var split = _pref.name.Split('.');
            // Only the last dotted segment is matched. For example, "a.b.alias" gives "alias".
            string name = split[split.Length - 1];

            // Scans the public properties of AndroidKeystore for the one whose Prefs attribute has
            // that full_name. Only the first match is updated, because of the break.
            var props = typeof(AndroidKeystore).GetProperties();
            foreach (var info in props)
            {
                var prefs = info.GetCustomAttribute<Prefs>();
                if (prefs != null && prefs.full_name.Equals(name))
                {
                    // The incoming value, the settings object and the matched property are passed
                    // to PreferencesManager.SetValue, which places the value on m_settings.
                    PreferencesManager.SetValue(_pref.value, m_settings, info);
                    break;
                }
            }

            // Runs even when no property matched, so every field is refreshed from m_settings
            // either way.
            ApplySettings();
        }

        /// <summary>
        /// Escapes a value placed inside a quoted command line argument.
        /// </summary>
        private static string EscapeArg(string _value)
        {
            // Null becomes an empty string and each double quote gets a backslash, so ab"c becomes
            // ab\"c inside a quoted argument.
            return (_value ?? "").Replace("\"", "\\\"");
        }

        private void OnShowHash()
        {
            // Any nonzero result from the existence check ends the method silently, with no
            // dialog.
            if (FileSystem.FileExists(FileSystem.PlatformSafePath(m_filename.Text)).wait() != 0)
            {
                return;
            }

            // Get the current jdk
            string javaHome = PreferencesManager.Get<string>("machine.Platform Settings.Android.Paths.jdk_location", false);
            // javaHome always ends up equal to Preferences.android_jdk. The value read from
            // preferences survives only when it already matches.
            if (Preferences.android_jdk != javaHome)
            {
                javaHome = Preferences.android_jdk;
            }

            // The keytool executable
            string keytoolExe = RalvoVel.Combine(javaHome, MacroExpansion.Expand("${keytool_exe_path}"));
            // Both the java executable and keytool must exist under javaHome; if either is
            // missing, the JDK error dialog is shown.
            if (!File.Exists(Path.Combine(javaHome, MacroExpansion.Expand("${java_exe_path}"))) || !File.Exists(keytoolExe))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
                return;
            }

            // The openssl executable
            string opensslExe = RalvoVel.Combine("${runtimeLocation}", MacroExpansion.Expand("${openssl_exe_path}"));
            
            // Let's use openssl installed on Mac/Linux, as the one provided in our runtime isn't capable of accessing a keystore file.
            if (global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS ||
                global::Core.CoreOS.System.Platform.OSType == eOSType.Linux)
            {
                // On macOS and Linux a bare "openssl" is used, resolved by the process launcher
                // rather than from the runtime folder.
                opensslExe = "openssl";
            }
            
            // One environment dictionary is shared by all four processes below. OPENSSL_CONF is
            // added to it after the first run, so only the openssl runs and the final keytool run
            // see it.
            var environOverride = new Dictionary<string, string>();
            environOverride["JAVA_HOME"] = javaHome;

            // Output binary file.
            string outbin = RalvoVel.Combine(MacroExpansion.Expand("${temp_directory}"), "keybin");

            // Output sha1 of the binary file.
            string outsha = RalvoVel.Combine(MacroExpansion.Expand("${temp_directory}"), "keysha");

            // First export the cert
            string parms = $"-exportcert -alias \"{EscapeArg(m_alias.Text)}\" -keystore \"{EscapeArg(m_filename.Text)}\" -storepass \"{EscapeArg(m_password.Text)}\" -file \"{outbin}\"";

            // The preference both opens the output panel and is passed to each process as its
            // show-commands flag.
            bool bShowCommands = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
            if (bShowCommands)
            {
                Plugins.Command.execute("open_output_panel");   //JIC they closed the output window
            }

            CmdProcess process = new CmdProcess(keytoolExe, parms, eOutputStream.Output, bShowCommands, environOverride);
            // A nonzero exit code from keytool's certificate export stops the chain with a
            // warning, before openssl is run on a missing file.
            int result = process.Run(true);
            if (result != 0)
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_show_error");
                return;
            }

            // Point openssl at the runtime's configuration file.
            if (Environment.OSVersion.Platform != PlatformID.MacOSX)
            {
                // Set on every platform that .NET reports as something other than MacOSX.
                environOverride["OPENSSL_CONF"] = RalvoVel.Combine(MacroExpansion.Expand("${runtimeLocation}"), "bin", "openssl.cnf");
            }

            // Now hash it
            parms = $"sha1 -binary -out \"{outsha}\" \"{outbin}\" ";
            if (bShowCommands)
            {
                Plugins.Command.execute("open_output_panel");   //JIC they closed the output window
            }

            // Writes the raw SHA-1 digest of the exported certificate to outsha. A SHA-1 digest is
            // 20 bytes, so the base64 text made from it in the next step is 28 characters long and
            // ends in one '='.
            process = new CmdProcess(opensslExe, parms, eOutputStream.Output, bShowCommands, environOverride);
            result = process.Run(true);
            if (result != 0)
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_show_error");
                return;
            }

            // Now turn it into base64 and read it as text
            parms = $"base64 -in \"{outsha}\"";
            if (bShowCommands)
            {
                Plugins.Command.execute("open_output_panel");   //JIC they closed the output window
            }

            process = new CmdProcess(opensslExe, parms, eOutputStream.Output, bShowCommands, environOverride);
            // ReadKey must be subscribed before the run so that it sees the base64 output as
            // openssl writes it.
            StudioConsole.OnWrite.DoEveryTime(ReadKey);

            // Cleared before the run because ReadKey fills the box only while it is empty;
            // leftover text would block the capture.
            m_keyhash.Text = "";
            result = process.Run(true);
            if (result != 0)
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_show_error");
                return;
            }

            // Also get the sha1
            parms = $"-keystore \"{EscapeArg(m_filename.Text)}\" -alias \"{EscapeArg(m_alias.Text)}\" -storepass \"{EscapeArg(m_password.Text)}\" -list -v ";
            if (bShowCommands)
            {
                Plugins.Command.execute("open_output_panel");   //JIC they closed the output window
            }

            // ReadSha1 is added while ReadKey is still subscribed. ReadKey ignores this output
            // only if m_keyhash already has text from the previous step.
            process = new CmdProcess(keytoolExe, parms, eOutputStream.Output, bShowCommands, environOverride);
            StudioConsole.OnWrite.DoEveryTime(ReadSha1);

            // Cleared for the same reason as m_keyhash: ReadSha1 stops reading as soon as the box
            // holds text.
            m_keyhash_sha1.Text = "";
            result = process.Run(true);

            // The handlers are removed on the window manager's post-input event, not here, so both
            // readers stay attached until then. Each call registers another such cleanup lambda.
            WindowManager.OnPostInput.DoEveryTime( () =>
                 {
                     StudioConsole.OnWrite.Remove(ReadKey);
                     StudioConsole.OnWrite.Remove(ReadSha1);
                 }
            );

            if (result != 0)
            {
                // A failed listing shows the JDK error message rather than the show-hash message
                // used by the earlier steps.
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
                return;
            }
        }

        private void OnGenerateHash()
        {
            // The checks run in a fixed order, and only the first failure is reported, each with
            // its own message key.
            if (!ValidateText(m_alias.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_alias");
                return;
            }
            if (!ValidatePassword(m_password.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_password");
                return;
            }
            if (!ValidatePassword(m_alias_password.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_alias_password");
                return;
            }
            if (!ValidateText(m_common_name.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_commonname");
                return;
            }
            if (!ValidateText(m_organisational_unit.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_orgunit");
                return;
            }
            if (!ValidateText(m_organisation.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_org");
                return;
            }
            if (!ValidateText(m_location.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_location");
                return;
            }
            if (!ValidateText(m_country.Text))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_invalid_country");
                return;
            }
            // Length is checked only after the character checks. For example, "abc12" has valid
            // characters but is 5 long and fails here.
            if (6 > m_password.Text.Length)
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_small_pass");
                return;
            }
            if (6 > m_alias_password.Text.Length)
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_small_alias");
                return;
            }

            // Get the current jdk
            string javaHome = PreferencesManager.Get<string>("machine.Platform Settings.Android.Paths.jdk_location", false);
            if (Preferences.android_jdk != javaHome)
            {
                javaHome = Preferences.android_jdk;
            }

            // The keytool executable
            string keytoolExe = RalvoVel.Combine(javaHome, MacroExpansion.Expand("${keytool_exe_path}"));
            if (!File.Exists(Path.Combine(javaHome, MacroExpansion.Expand("${java_exe_path}"))) || !File.Exists(keytoolExe))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
                return;
            }

            // Let's now get the filename.
            ISaveFileDialog sfd = FileSystem.SaveFileDialog();
            // The filter label comes from the language table, and the pattern limits the dialog to
            // *.keystore files.
            sfd.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "Android Keystore"), "*.keystore"));
            sfd.FileName = Common.ProjectName;
            // The first callback receives the chosen path as its first argument; the second
            // callback runs on cancel and only logs.
            sfd.ShowDialog((_a, _b) =>
            {
                string filename = (string)_a;

                // A result of 0 from the existence check means the file exists, so the old file is
                // deleted first and keytool writes to an empty path rather than an existing store.
                if (FileSystem.FileExists(FileSystem.PlatformSafePath(filename)).wait() == 0)
                {
                    // Delete the existing keystore.
                    FileSystem.DeleteFile(filename).wait();
                }

                // This is safe to join with ", " because ValidateText admits no comma or '=', so
                // each field stays one name=value pair. ReadImport depends on the same format when
                // it splits the Owner line.
                string dnameParams = $"CN={m_common_name.Text}, OU={m_organisational_unit.Text}, O={m_organisation.Text}, L={m_location.Text}, C={m_country.Text}";

                // Let's now get creating.
                string parms = $"-genkey -v -keystore \"{EscapeArg(filename)}\" -alias \"{m_alias.Text}\" -keyalg RSA -validity 10000 -keypass \"{m_alias_password.Text}\" -storepass \"{m_password.Text}\" -dname \"{dnameParams}\"";
                var environOverride = new Dictionary<string, string>();
                environOverride["JAVA_HOME"] = javaHome;
                // Unlike OnShowHash, generation always opens the output panel and shows its
                // command, whatever the show-commands preference says.
                Plugins.Command.execute("open_output_panel");   //JIC they closed the output window
                CmdProcess process = new CmdProcess(keytoolExe, parms, eOutputStream.Output, true, environOverride);
                // The exit code is not checked. If no keystore was written, OnShowHash below finds
                // no file and returns silently.
                process.Run(true);

                m_filename.Text = filename;
                // Hashing reuses the alias and store password fields, which now describe the
                // keystore just created.
                OnShowHash();           // Create the hash and get the sha1
            }, (_a, _c, _b) =>
            {
                // Cancelled by the user
                Log.WriteLine(eLog.Default, "Keystore Generation Cancelled");
            });
        }

        private void OnImport()
        {
            // Get the current jdk
            string javaHome = PreferencesManager.Get<string>("machine.Platform Settings.Android.Paths.jdk_location", false);
            if (Preferences.android_jdk != javaHome)
            {
                javaHome = Preferences.android_jdk;
            }

            // The keytool executable
            string keytoolExe = RalvoVel.Combine(javaHome, MacroExpansion.Expand("${keytool_exe_path}"));
            if (!File.Exists(Path.Combine(javaHome, MacroExpansion.Expand("${java_exe_path}"))) || !File.Exists(keytoolExe))
            {
                GUI.Gadgets.MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
                return;
            }

            // The existence check is asynchronous, and the callback decides what happens next: a
            // found file is listed, a missing file opens the browser, and any other error does
            // nothing.
            FileSystem.FileExists(m_filename.Text, (_res, _ud) =>
            {
                if ((FileError)_res == FileError.OK)
                {
                    var environOverride = new Dictionary<string, string>();
                    environOverride["JAVA_HOME"] = javaHome;

                    // List the keystore contents.
                    string parms = $"-keystore \"{EscapeArg(m_filename.Text)}\" -alias \"{EscapeArg(m_alias.Text)}\" -storepass \"{EscapeArg(m_password.Text)}\" -list -v ";

                    Plugins.Command.execute("open_output_panel");   //JIC they closed the output window
                    CmdProcess process = new CmdProcess(keytoolExe, parms, eOutputStream.Output, true, environOverride);

                    // The name fields are cleared before the run so that only values parsed by
                    // ReadImport from this listing remain.
                    m_common_name.Text = "";
                    m_country.Text = "";
                    m_location.Text = "";
                    m_organisation.Text = "";
                    m_organisational_unit.Text = "";
                    // Subscribed before Run so the listing text reaches ReadImport; it is removed
                    // later on the next post-input event.
                    StudioConsole.OnWrite.DoEveryTime(ReadImport);
                    process.Run(true);

                    WindowManager.OnPostInput.DoEveryTime(
                        () =>
                        {
                            StudioConsole.OnWrite.Remove(ReadImport);
                        }
                    );
                    return;
                }

                if ((int)_res == (int)FileError.FileNotFound)
                {
                    // When the keystore path does not exist, the file picker is opened instead of
                    // the listing.
                    m_filename.Browse();
                }
            }, null);
        }

        private bool ValidateText(string _text)
        {
            // Empty and null text both fail, so every validated field is required.
            if (string.IsNullOrEmpty(_text))
                return false;

            foreach(char c in _text)
            {
                // Each character is checked one at a time against the allowed set; one character
                // outside it rejects the whole string.
                if (!s_validChars.Contains(c))
                    return false;
            }
            return true;
        }

        private bool ValidatePassword(string _text)
        {
            if (string.IsNullOrEmpty(_text))
                return false;

            foreach(char c in _text)
            {
                if (!s_validPass.Contains(c))
                    return false;
            }
            return true;
        }

        private void ReadSha1(eOutputType _WriteType, eOutputStream _stream, Guid _key, object _obj)
        {
            // Ignore messy
            if (_stream != eOutputStream.Output)
                return;

            // Already read the hash
            if (!string.IsNullOrEmpty(m_keyhash_sha1.Text))
                return;

            // Discard nulls
            if (_obj is string input)
            {
                // Output is split first on CRLF and then on LF, so both Windows and Unix line
                // endings give single lines.
                foreach (string part in input.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    foreach (string entry in part.Split(new string[] { "\n" }, StringSplitOptions.None))
                    {
                        if (entry.Contains("SHA1:"))
                        {
                            var splitParts = entry.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // For a line shaped like "<tab> SHA1: 12:AB:...", splitting on spaces
                            // leaves the tab, the label and the digest, so index 2 is the digest.
                            m_keyhash_sha1.Text = splitParts[2];
                            return;
                        }
                    }
                }
            }
        }

        private void ReadKey(eOutputType _WriteType, eOutputStream _stream, Guid _key, object _obj)
        {
            // Ignore messy
            if (_stream != eOutputStream.Output)
                return;

            // Discard nulls
            if (_obj is string input)
            {
                // Only the first non-empty Output write after the box was cleared is kept, as
                // written, including any line ending in that write.
                if (string.IsNullOrEmpty(m_keyhash.Text))
                {
                    m_keyhash.Text = input;
                }
            }
        }

        private void ReadImport(eOutputType _WriteType, eOutputStream _stream, Guid _key, object _obj)
        {
            // Ignore messy
            if (_stream != eOutputStream.Output)
                return;

            // Discard nulls
            if (_obj is string input)
            {
                // The same CRLF-then-LF split as ReadSha1. Only the first line containing "Owner:"
                // is parsed, and then the method returns.
                foreach (string part in input.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    foreach (string entry in part.Split(new string[] { "\n" }, StringSplitOptions.None))
                    {
                        if (entry.Contains("Owner:"))
                        {
                            // For example, "Owner: CN=Test, OU=Dev, O=Org, L=Town, C=GB" splits
                            // into "Owner: CN=Test", "OU=Dev", "O=Org", "L=Town" and "C=GB", and
                            // each part then fills the matching field with the text after its key.
                            var splitParts = entry.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                            string Name, uName;
                            foreach (string part2 in splitParts)
                            {
                                if (part2.Contains("CN="))
                                {
                                    // Index 1 is the text after the key; for the first part, the
                                    // "Owner: " prefix lies before "CN=" and is dropped.
                                    Name = part2.Split(new string[] { "CN=" }, StringSplitOptions.None)[1];
                                    m_common_name.Text = Name;
                                }
                                else if (part2.Contains("OU="))
                                {
                                    uName = part2.Split(new string[] { "OU=" }, StringSplitOptions.None)[1];
                                    m_organisational_unit.Text = uName;
                                }
                                else if (part2.Contains("O="))
                                {
                                    Name = part2.Split(new string[] { "O=" }, StringSplitOptions.None)[1];
                                    m_organisation.Text = Name;
                                }
                                else if (part2.Contains("L="))
                                {
                                    Name = part2.Split(new string[] { "L=" }, StringSplitOptions.None)[1];
                                    m_location.Text = Name;
                                }
                                else if (part2.Contains("C="))
                                {
                                    Name = part2.Split(new string[] { "C=" }, StringSplitOptions.None)[1];
                                    m_country.Text = Name;
                                }
                            }
                            return;
                        }
                    }
                }

            }
        }
    }
}
