/*
 * Edits Android keystore signing settings in a settings panel, and runs JDK keytool and openssl to
 * create a keystore, read back its owner name and show its key hashes. Initialise takes the
 * AndroidKeystore value from the preference and adds the layout. The layout handler then finds the
 * named boxes, hooks the three buttons and fills the boxes through ApplySettings. ApplySettings
 * and GetSettings move data between the shared m_settings object and the boxes, decrypting
 * passwords on the way in and encrypting them on the way out with the current user's salt. The
 * button handlers start external processes with JAVA_HOME set, and StudioConsole.OnWrite handlers
 * parse the text written during those runs into the boxes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using Core.CoreOS.FileAPI;

namespace SolbeTec.GUI.Gadgets.Settings
{
   /// <summary>
   /// Binds the gadget to JSON preferences of the AndroidKeystore type, the type whose properties
   /// UpdateValue scans and whose instance m_settings holds.
   /// </summary>
   [SettingsGadget(SolbeTec.Core.Utils.Preferences.ePrefType.JSON, typeof(SolbeTec.Plugins.CorePlugins.Build.AndroidKeystore))]
   public class AndroidKeystoreGadget : StackPanel, ISettingsGadget
   {
      /// <summary>
      /// Raised with the new text of any editable box, but only if it was assigned before the
      /// layout handler ran; the two hash boxes never raise it.
      /// </summary>
      public SolbeTec.Core.Utils.WeakEvent<InputValueChanged> OnValueChanged { get; set; }
      public SolbeTec.Core.Utils.WeakEvent<InputValueChanged> OnForceSave { get; set; }

      public AndroidKeystoreGadget() : base()
      {
      }

      /// <summary>
      /// Hooks the render and layout handlers before AddLayout, so they are in place when
      /// LayoutCreated runs. The settings object's two password fields are overwritten with values
      /// kept under their own keys: for a preference named p.ks these are p.ks.keystore_password
      /// and p.ks.keystore_alias_password.
      /// </summary>
      public void Initialise(SolbeTec.Core.Utils.Preferences.Preference _pref, SolbeTec.Resources.GMOptionsBase _optionsResourceID)
      {
         StyleName = "androidkeystore_style";

         OnRender += RenderContent;
         OnLayoutCreated += AndroidKeystore_LayoutCreated;

         // The cast throws if the value is another type; this same object is later changed in
         // place by UpdateValue and GetSettings.
         m_settings = (SolbeTec.Plugins.CorePlugins.Build.AndroidKeystore)_pref.value;
         m_settings.password = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>(_pref.name + ".keystore_password", false);
         m_settings.alias_password = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>(_pref.name + ".keystore_alias_password", false);

         this.AddLayout(SolbeTec.GUI.Layout.LayoutManager.RetrieveLayout(GUI.Layout.LayoutManager.RetrieveLayoutID("settings_layout_androidkeystore")), null);
         LayoutCreated();
      }

      /// <summary>
      /// Finds each box by its name in settings_layout_androidkeystore, so renaming an element
      /// there needs the string here changed too; the m_ fields stay unset until this runs.
      /// </summary>
      void AndroidKeystore_LayoutCreated()
      {
         OnLayoutCreated.RemoveThis();

         m_filename = FindGadget<FileInputGadget>("filename", true);
         m_password = FindGadget<TextBox>("password", true);
         m_alias = FindGadget<TextBox>("alias", true);
         m_alias_password = FindGadget<TextBox>("alias_password", true);
         m_common_name = FindGadget<TextBox>("common_name", true);
         m_organisational_unit = FindGadget<TextBox>("organisational_unit", true);
         m_organisation = FindGadget<TextBox>("organisation", true);
         m_location = FindGadget<TextBox>("location", true);
         m_country = FindGadget<TextBox>("country", true);
         m_keyhash = FindGadget<TextBox>("keyhash", true);
         m_keyhash_sha1 = FindGadget<TextBox>("keyhash_sha1", true);
         m_import = FindGadget<Button>("import", true);
         m_showhash = FindGadget<Button>("show_keyhash", true);
         m_generatehash = FindGadget<Button>("generate_keyhash", true);

         // Both hash boxes are filled only from tool output by ReadKey and ReadSha1.
         m_keyhash.ReadOnly = true;
         m_keyhash_sha1.ReadOnly = true;

         m_showhash.OnButtonClick += OnShowHash;
         m_generatehash.OnButtonClick += OnGenerateHash;
         m_import.OnButtonClick += OnImport;

         if (m_settings != null)
         {
            ApplySettings();
         }

         // Change events are wired only when a listener is already set at this point.
         if (OnValueChanged != null)
         {
            if (m_filename != null)
               m_filename.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_password != null)
               m_password.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_alias != null)
               m_alias.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_alias_password != null)
               m_alias_password.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_common_name != null)
               m_common_name.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_organisational_unit != null)
               m_organisational_unit.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_organisation != null)
               m_organisation.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_location != null)
               m_location.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
            if (m_country != null)
               m_country.OnTextChanged += (value) => { OnValueChanged.Throw(value); };
         }
      }

      /// <summary>
      /// Inverse of GetSettings: copies m_settings into the boxes and decrypts both passwords with
      /// the current user's salt, so every box must already have been found.
      /// </summary>
      void ApplySettings()
      {
         m_filename.Text = m_settings.filename;
         m_password.Text = Core.Utils.EncryptionUtil.Decrypt(m_settings.password, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
         m_alias.Text = m_settings.alias;
         m_alias_password.Text = Core.Utils.EncryptionUtil.Decrypt(m_settings.alias_password, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
         // With no stored alias password, the alias password box shows the decrypted store
         // password instead, replacing the value set two lines up.
         if (String.IsNullOrEmpty(m_settings.alias_password))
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
      /// Writes every box back into m_settings, encrypting the two passwords, and returns that same
      /// object rather than a new one.
      /// </summary>
      public object GetSettings()
      {
         m_settings.filename = m_filename.Text;
         m_settings.password = Core.Utils.EncryptionUtil.Encrypt(m_password.Text, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
         m_settings.alias_password = Core.Utils.EncryptionUtil.Encrypt(m_alias_password.Text, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
         m_settings.alias = m_alias.Text;
         m_settings.common_name = m_common_name.Text;
         m_settings.organisation_unit = m_organisational_unit.Text;
         m_settings.organisation = m_organisation.Text;
         m_settings.location = m_location.Text;
         m_settings.country = m_country.Text;
         return m_settings;
      }

      /// <summary>
      /// Applies one changed preference to m_settings by taking the last dot-separated segment of
      /// its name and matching it against the full_name of each Prefs attribute on
      /// AndroidKeystore's properties. For example, a.b.alias gives alias, and the first property
      /// whose attribute full_name is alias receives _pref.value. Properties without the attribute
      /// are skipped.
      /// </summary>
      public void UpdateValue(SolbeTec.Core.Utils.Preferences.Preference _pref)
      {
         //Are we set a link to a property?
         string[] _name = _pref.name.Split('.');
         string _property = _name[_name.Length - 1];
         var PropInfos = typeof(SolbeTec.Plugins.CorePlugins.Build.AndroidKeystore).GetProperties();
         foreach (var PropInfo in PropInfos)
         {
            Core.Utils.Preferences.Prefs prefs = (Core.Utils.Preferences.Prefs)PropInfo.GetCustomAttribute(typeof(Core.Utils.Preferences.Prefs));
            if (prefs != null && prefs.full_name.Equals(_property))
            {
               SolbeTec.Core.Utils.Preferences.PreferencesManager.SetValue(_pref.value, m_settings, PropInfo);
               break;
            }
         }

         // Runs even when nothing matched, so the boxes are always rewritten from m_settings.
         ApplySettings();
      }

      /// <summary>
      /// Prepares text for use inside double quotes on a command line. Backslashes before a quote
      /// are doubled and the quote is escaped. Trailing backslashes are then doubled so they cannot
      /// escape the closing quote that the caller adds. Null or empty text gives an empty string.
      /// </summary>
      private static string EscapeArgument(string _text)
      {
         if (String.IsNullOrEmpty(_text))
            return "";
         // For example, a"b becomes a\"b, and a\"b becomes a\\\"b.
         string escaped = System.Text.RegularExpressions.Regex.Replace(_text, @"(\\*)""", @"$1$1\""");
         // For example, dir\ becomes dir\\, so after the caller's closing quote it reads as one
         // literal backslash.
         return System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
      }

      /// <summary>
      /// Fills both hash boxes from the keystore named in m_filename, using the alias and store
      /// password from the boxes. Keytool first exports the certificate to a temp file. Openssl
      /// then writes its binary SHA1 to a second temp file and prints that as base64 for ReadKey.
      /// Finally keytool -list -v prints the fingerprint for ReadSha1. Each step needs the previous
      /// one's file, so a non-zero exit stops the chain with a warning.
      /// </summary>
      private void OnShowHash()
      {
         // A missing keystore file ends the call without a warning.
         if (SolbeTec.FileAPI.FileSystem.FileExists(SolbeTec.FileAPI.FileSystem.PlatformSafePath(m_filename.Text), null, null).wait() != FileError.OK)
         {
            return;
         }

         string java_home = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Platform Settings.Android.Paths.jdk_location", false);
         // Both branches leave java_home equal to Build.Preferences.android_jdk.
         if (SolbeTec.Plugins.CorePlugins.Build.Preferences.android_jdk != java_home)
         {
            java_home = SolbeTec.Plugins.CorePlugins.Build.Preferences.android_jdk;
         }

         var keytool = SolbeTec.Core.Utils.RalvoVel.Combine(java_home, SolbeTec.Core.Utils.MacroExpansion.Expand("${keytool_exe_path}"));

         // Both the java executable and keytool must exist under the JDK folder; otherwise a JDK
         // warning is shown and nothing runs.
         if (!System.IO.File.Exists(System.IO.Path.Combine(java_home, SolbeTec.Core.Utils.MacroExpansion.Expand("${java_exe_path}"))) ||
             !System.IO.File.Exists(keytool))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
            return;
         }

         var openssl = SolbeTec.Core.Utils.RalvoVel.Combine("${runtimeLocation}", SolbeTec.Core.Utils.MacroExpansion.Expand("${openssl_exe_path}"));

         if (global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.OS.OSType.Windows ||
             global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.OS.OSType.Win32S)
         {
            //For windows we need to check it is installed. 
            openssl = "openssl";
         }

         Dictionary<string, string> wd = new Dictionary<string, string> { { "JAVA_HOME", java_home } };

         string tmp_key_bin = SolbeTec.Core.Utils.RalvoVel.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${temp_directory}"), "keybin");
         string tmp_sha1_hash = SolbeTec.Core.Utils.RalvoVel.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${temp_directory}"), "keysha");

         string args_key = "-exportcert -alias \"" + EscapeArgument(m_alias.Text) + "\" -keystore \"" + EscapeArgument(m_filename.Text) + "\" -storepass \"" + EscapeArgument(m_password.Text) + "\" -file \"" + tmp_key_bin + "\"";

         //This must be before because sha1 needs the bin
         bool show_commands = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
         // When this preference is set, the output panel is opened before each process, and the
         // same flag is passed to each CmdProcess.
         if (show_commands)
         {
            SolbeTec.Plugins.Command.execute("open_output_panel");
         }
         Core.Utils.CmdProcess key_cmd = new Core.Utils.CmdProcess(keytool, args_key, Core.Utils.eOutputStream.STD_OUT, show_commands, wd);
         int exit_key = key_cmd.Run(true);
         if (exit_key != 0)
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_show_error");
            return;
         }

         //Mac's use a different openssl cnf file
         if (Environment.OSVersion.Platform != PlatformID.MacOSX)
         {
            // wd is built fresh in each call, so Add cannot meet a duplicate key; OPENSSL_CONF
            // then applies to both openssl runs and the final keytool run.
            wd.Add("OPENSSL_CONF", SolbeTec.Core.Utils.RalvoVel.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${runtimeLocation}"), "bin", "openssl.cnf"));
         }

         string args_sha1 = "sha1 -binary -out \"" + tmp_sha1_hash + "\" \"" + tmp_key_bin + "\" ";


         if (show_commands)
         {
            SolbeTec.Plugins.Command.execute("open_output_panel");
         }
         Core.Utils.CmdProcess sha1_cmd = new Core.Utils.CmdProcess(openssl, args_sha1, Core.Utils.eOutputStream.STD_OUT, show_commands, wd);
         int exit_sha1 = sha1_cmd.Run(true);
         if (exit_sha1 != 0)
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_show_error");
            return;        
         }
         string args_base64 = "base64 -in \"" + tmp_sha1_hash + "\"";

         if (show_commands)
         {
            SolbeTec.Plugins.Command.execute("open_output_panel");
         }
         Core.Utils.CmdProcess base_cmd = new Core.Utils.CmdProcess(openssl, args_base64, Core.Utils.eOutputStream.STD_OUT, show_commands, wd);
         // ReadKey keeps the first standard-output text it sees while m_keyhash is empty, which is
         // why the box is cleared just before this run.
         Core.Utils.StudioConsole.OnWrite += ReadKey;

         m_keyhash.Text = "";
         int exit_base = base_cmd.Run(true);
         if (exit_base != 0)
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_show_error");
            return;
         }
         string SHA1_args = "-keystore \"" + EscapeArgument(m_filename.Text) + "\" -alias \"" + EscapeArgument(m_alias.Text) + "\" -storepass \"" + EscapeArgument(m_password.Text) + "\" -list -v ";

         if (show_commands)
         {
            SolbeTec.Plugins.Command.execute("open_output_panel");
         }
         Core.Utils.CmdProcess SHA1_cmd = new Core.Utils.CmdProcess(keytool, SHA1_args, Core.Utils.eOutputStream.STD_OUT, show_commands, wd);

         Core.Utils.StudioConsole.OnWrite += ReadSha1;
         // Cleared because ReadSha1 ignores all output once this box holds text.
         m_keyhash_sha1.Text = "";
         int exit_sha2 = SHA1_cmd.Run(true);
         // The console handlers are removed in a WindowManager.OnPostInput callback rather than
         // here, so they stay subscribed until that event fires.
         GUI.WindowManager.OnPostInput += () =>
         {
            Core.Utils.StudioConsole.OnWrite -= ReadKey;
            Core.Utils.StudioConsole.OnWrite -= ReadSha1;
         };

         if (exit_sha2 != 0)
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
            return;
         }

      }

      /// <summary>
      /// Checks the fields in a fixed order and shows the warning for the first failure only. It
      /// then asks for a save path, runs keytool -genkey to put a new RSA key in that file and
      /// refreshes the hash boxes from it.
      /// </summary>
      private void OnGenerateHash()
      {
         //Do some validation first
         if (!ValidateText(m_alias.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_alias");
            return;
         }

         if (!ValidatePassword(m_password.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_password");
            return;
         }
         if (!ValidatePassword(m_alias_password.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_alias_password");
            return;
         }
         if (!ValidateText(m_common_name.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_commonname");
            return;
         }
         if (!ValidateText(m_organisational_unit.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_orgunit");
            return;
         }
         if (!ValidateText(m_organisation.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_org");
            return;
         }
         if (!ValidateText(m_location.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_location");
            return;
         }
         if (!ValidateText(m_country.Text))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_invalid_country");
            return;
         }
         // Length is checked after the character checks, so a password like abc passes
         // ValidatePassword and is then rejected here for being shorter than 6.
         if (m_password.Text.Length < 6)
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_small_pass");
            return;
         }
         if (m_alias_password.Text.Length < 6)
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_small_alias");
            return;
         }
         string java_home = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Platform Settings.Android.Paths.jdk_location", false);
         if (SolbeTec.Plugins.CorePlugins.Build.Preferences.android_jdk != java_home)
         {
            java_home = SolbeTec.Plugins.CorePlugins.Build.Preferences.android_jdk;
         }

         var keytool = SolbeTec.Core.Utils.RalvoVel.Combine(java_home, SolbeTec.Core.Utils.MacroExpansion.Expand("${keytool_exe_path}"));

         if (!System.IO.File.Exists(System.IO.Path.Combine(java_home, SolbeTec.Core.Utils.MacroExpansion.Expand("${java_exe_path}"))) ||
             !System.IO.File.Exists(keytool))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
            return;
         }

         // The chosen path arrives in the first callback; cancelling only logs a line.
         global::Core.CoreOS.FileAPI.ISaveFileDialog dialog = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
         dialog.Filters.Add(new Tuple<string, string>(SolbeTec.Core.Utils.Language.GetString("FileFilters_Info", new object[] { "Android Keystore" }), "*.keystore"));
         dialog.FileName = SolbeTec.Plugins.CorePlugins.Build.Common.ProjectName;
         dialog.ShowDialog((_a, _b) =>
         {
            string file = (string)_a;
            // Any file already at the chosen path is deleted first, so keytool writes a new file.
            if (SolbeTec.FileAPI.FileSystem.FileExists(SolbeTec.FileAPI.FileSystem.PlatformSafePath(file), null, null).wait() == FileError.OK)
            {
               SolbeTec.FileAPI.FileSystem.DeleteFile(file).wait();
            }

            // ValidateText rejects commas, equals signs and quotes, so each field stays one
            // component of this name, e.g. CN=Test, OU=Dev, O=Acme, L=York, C=UK.
            string dname = "CN=" + m_common_name.Text + ", OU=" + m_organisational_unit.Text + ", O=" + m_organisation.Text + ", L=" + m_location.Text + ", C=" + m_country.Text;
            // -validity is given in days; the alias password becomes -keypass and the store
            // password -storepass.
            string args = "-genkey -v -keystore \"" + EscapeArgument(file) + "\" -alias \"" + EscapeArgument(m_alias.Text) + "\" -keyalg RSA -validity 10000 -keypass \"" + EscapeArgument(m_alias_password.Text) + "\" -storepass \"" + EscapeArgument(m_password.Text) + "\" -dname \"" + EscapeArgument(dname) + "\"";

            Dictionary<string, string> wd = new Dictionary<string, string> { { "JAVA_HOME", java_home } };

            SolbeTec.Plugins.Command.execute("open_output_panel");
            Core.Utils.CmdProcess cmd = new Core.Utils.CmdProcess(keytool, args, Core.Utils.eOutputStream.STD_OUT,  true, wd);
            cmd.Run(true);

            // The new path goes into m_filename, which OnShowHash reads, so the hash boxes come
            // from the generated keystore.
            m_filename.Text = file;
            OnShowHash();
         },
         (_a, _c, _b) =>
         {
            Core.Utils.Log.WriteLine(Core.Utils.eLog.Default, "Keystore Generation Cancelled");
         });
         return;
      }

      /// <summary>
      /// Reads the alias's owner name from an existing keystore into the five name boxes; the file
      /// check is asynchronous and all further work happens in its callback.
      /// </summary>
      private void OnImport()
      {
         string java_home = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Platform Settings.Android.Paths.jdk_location", false);
         if (SolbeTec.Plugins.CorePlugins.Build.Preferences.android_jdk != java_home)
         {
            java_home = SolbeTec.Plugins.CorePlugins.Build.Preferences.android_jdk;
         }

         var keytool = SolbeTec.Core.Utils.RalvoVel.Combine(java_home, SolbeTec.Core.Utils.MacroExpansion.Expand("${keytool_exe_path}"));

         if (!System.IO.File.Exists(System.IO.Path.Combine(java_home, SolbeTec.Core.Utils.MacroExpansion.Expand("${java_exe_path}"))) ||
             !System.IO.File.Exists(keytool))
         {
            MessageDialog.ShowWarning("keystore_error", "keystore_jdk_error");
            return;
         }

         SolbeTec.FileAPI.FileSystem.FileExists(m_filename.Text, (_res, _ud) =>
         {
            // A result of OK runs keytool -list -v, -1 opens the file browser on m_filename, and
            // any other result does nothing.
            if ((FileError)_res == FileError.OK)
            {
               Dictionary<string, string> wd = new Dictionary<string, string> { { "JAVA_HOME", java_home } };

               string args_list = "-keystore \"" + EscapeArgument(m_filename.Text) + "\" -alias \"" + EscapeArgument(m_alias.Text) + "\" -storepass \"" + EscapeArgument(m_password.Text) + "\" -list -v ";

               SolbeTec.Plugins.Command.execute("open_output_panel");
               Core.Utils.CmdProcess cmd_list = new Core.Utils.CmdProcess(keytool, args_list, Core.Utils.eOutputStream.STD_OUT, true, wd);

               // Cleared first so a part missing from the Owner line stays empty instead of
               // keeping an old value.
               m_common_name.Text = "";
               m_country.Text = "";
               m_location.Text = "";
               m_organisation.Text = "";
               m_organisational_unit.Text = "";
               Core.Utils.StudioConsole.OnWrite += ReadImport;
               cmd_list.Run(true);
               GUI.WindowManager.OnPostInput += () =>
               {
                  Core.Utils.StudioConsole.OnWrite -= ReadImport;
               };
            }
            else if ((int)_res == -1)
            {
               m_filename.Browse();
            }
         },
         null);
      }

      /// <summary>
      /// ValidateText allows only letters, digits, space and ! . _ @ ( ) - +, with no comma, equals
      /// sign or quote.
      /// </summary>
      static string s_validChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 !._@()-+";
      /// <summary>
      /// ValidatePassword's set is wider than s_validChars but still has no double quote or
      /// backslash.
      /// </summary>
      static string s_validPass = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 ':;!£$%^&*()_-+={[}]@~#<,>.?/";

      /// <summary>
      /// True only for non-empty text whose every character is in s_validChars; ValidatePassword
      /// does the same with s_validPass.
      /// </summary>
      private bool ValidateText(string _text)
      {
         if (String.IsNullOrEmpty(_text))
            return false;
         foreach (char _c in _text)
         {
            if (!s_validChars.Contains(_c))
               return false;
         }
         return true;
      }

      private bool ValidatePassword(string _text)
      {
         if (String.IsNullOrEmpty(_text))
            return false;
         foreach (char _c in _text)
         {
            if (!s_validPass.Contains(_c))
               return false;
         }
         return true;
      }

      /// <summary>
      /// Takes the SHA1 fingerprint from keytool -list -v output. It reads only standard-output
      /// text, and only while m_keyhash_sha1 is empty, so the first matching line wins.
      /// </summary>
      void ReadSha1(Core.Utils.eOutputType _WriteType, Core.Utils.eOutputStream _stream, Guid _key, object _obj)
      {
         if (_stream != Core.Utils.eOutputStream.STD_OUT)
            return;

         if (!String.IsNullOrEmpty(m_keyhash_sha1.Text))
            return;

         string blob = _obj as string;
         if (blob != null)
         {
            // Splitting on CRLF and then on LF handles output with either line ending.
            foreach (string chunk in blob.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
               foreach (string line in chunk.Split(new string[] { "\n" }, StringSplitOptions.None))
               {
                  if (line.Contains("SHA1:"))
                  {
                     // For a line \t SHA1: AB:CD the split gives \t, SHA1: and AB:CD, so index 2
                     // is the fingerprint.
                     string[] chunks = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                     m_keyhash_sha1.Text = chunks[2];
                     return;
                  }
               }
            }
         }

      }
      /// <summary>
      /// Takes the whole of the first standard-output text seen while m_keyhash is empty; later
      /// writes, including the following keytool run's, are then ignored.
      /// </summary>
      void ReadKey(Core.Utils.eOutputType _WriteType, Core.Utils.eOutputStream _stream, Guid _key, object _obj)
      {
         if (_stream != Core.Utils.eOutputStream.STD_OUT)
            return;

         string blob = _obj as string;
         if (blob != null && String.IsNullOrEmpty(m_keyhash.Text))
         {
            m_keyhash.Text = blob;
         }
      }

      /// <summary>
      /// Fills the name boxes from the first line containing Owner: and then stops.
      /// </summary>
      void ReadImport(Core.Utils.eOutputType _WriteType, Core.Utils.eOutputStream _stream, Guid _key, object _obj)
      {
         if (_stream != Core.Utils.eOutputStream.STD_OUT)
            return;

         string blob = _obj as string;
         if (blob != null)
         {
            foreach (string chunk in blob.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
               foreach (string line in chunk.Split(new string[] { "\n" }, StringSplitOptions.None))
               {
                  if (line.Contains("Owner:"))
                  {
                     // For Owner: CN=Test, OU=Dev, O=Acme, L=York, C=UK the parts are Owner:
                     // CN=Test, OU=Dev and so on. Splitting each part on its key and taking index
                     // 1 gives Test, Dev, Acme, York and UK. Parts matching no key are ignored.
                     foreach (string chunk2 in line.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
                     {
                        if (chunk2.Contains("CN="))
                        {
                           m_common_name.Text = chunk2.Split(new string[] { "CN=" }, StringSplitOptions.None)[1];
                        }
                        else if (chunk2.Contains("OU="))
                        {
                           m_organisational_unit.Text = chunk2.Split(new string[] { "OU=" }, StringSplitOptions.None)[1];
                        }
                        else if (chunk2.Contains("O="))
                        {
                           m_organisation.Text = chunk2.Split(new string[] { "O=" }, StringSplitOptions.None)[1];
                        }
                        else if (chunk2.Contains("L="))
                        {
                           m_location.Text = chunk2.Split(new string[] { "L=" }, StringSplitOptions.None)[1];
                        }
                        else if (chunk2.Contains("C="))
                        {
                           m_country.Text = chunk2.Split(new string[] { "C=" }, StringSplitOptions.None)[1];
                        }
                     }
                     return;
                  }
               }
            }
         }

      }

      /// <summary>
      /// Settings object shared by ApplySettings, GetSettings and UpdateValue, taken from the
      /// preference value in Initialise.
      /// </summary>
      private SolbeTec.Plugins.CorePlugins.Build.AndroidKeystore m_settings;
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
   }
}
