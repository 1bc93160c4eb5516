/*
 * Defines the Android platform settings and the keystore settings nested inside them, as data
 * contracts whose properties carry Prefs attributes that tie each one to a preference key.
 * AndroidPreferences fills in default tool paths for the current OS in its constructor and creates
 * a fresh AndroidKeystore. The keystore's password_old property only takes a value in: its setter
 * encrypts the value, moves it under the keystore_password key and saves the user preferences, and
 * its getter always returns an empty string.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [DataContract]
    class AndroidKeystore
    {
        [DataMember][Prefs( "filename", "Filename", "keystore_filename", ePrefType.PREFTYPE_STRING, "search:keystore_show_keyhash,keystore_generate_keyhash")]
        public string filename { get; set; }

        /// <summary>
        /// Marked with DeprecatedPref under the old "password" key; setting it moves an old stored
        /// password to the newer keystore_password entry.
        /// </summary>
        [DataMember]
        [DeprecatedPref("password", "Password", "keystore_password", ePrefType.PREFTYPE_STRING)]
        public string password_old
        {
            get { return ""; }
            set
            {
                // A null or empty value does nothing, so the empty string this getter returns
                // never starts a move or a save when it is set back.
                if (!String.IsNullOrEmpty(value))
                {
                    // The encryption takes the current user's salt, so the stored value depends on
                    // that user.
                    string encryptedPassword = EncryptionUtil.Encrypt(value, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                    // The delete and the set sit between UpdateBegin and UpdateEnd, and the save
                    // only runs after UpdateEnd has closed the batch.
                    PreferencesManager.UpdateBegin();
                    {
                        PreferencesManager.Delete("machine.Platform Settings.Android.Keystore.password");

                        // If encryption gives null or empty, the old key is still deleted but no
                        // new key is written.
                        if (!String.IsNullOrEmpty(encryptedPassword))
                        {
                            PreferencesManager.Set("machine.Platform Settings.Android.Keystore.keystore_password", encryptedPassword);
                        }
                    }
                    PreferencesManager.UpdateEnd();
                    PreferencesManager.Save("${user_directory}", true);
                }
            }
        }

        /// <summary>
        /// Unlike password_old, this is a PREFTYPE_PASSWORD entry stored under the
        /// keystore_password key, the same key the migration setter writes to.
        /// </summary>
        [DataMember][Prefs("keystore_password", "Password", "keystore_password", ePrefType.PREFTYPE_PASSWORD)]
        public string password { get; set; }

        [DataMember][Prefs("alias", "Alias", "keystore_alias", ePrefType.PREFTYPE_STRING)]
        public string alias { get; set; }

        [DataMember][Prefs("keystore_alias_password", "Alias Password", "keystore_alias_password", ePrefType.PREFTYPE_PASSWORD)]
        public string alias_password { get; set; }

        [DataMember][Prefs("common_name", "Common Name", "keystore_commonname", ePrefType.PREFTYPE_STRING)]
        public string common_name { get; set; }

        [DataMember][Prefs("organisational_unit", "Organisational Unit", "keystore_organisationalunit", ePrefType.PREFTYPE_STRING)]
        public string organisation_unit { get; set; }

        [DataMember][Prefs("organisation", "Organisation", "keystore_organisation", ePrefType.PREFTYPE_STRING)]
        public string organisation { get; set; }

        [DataMember][Prefs("location", "Location", "keystore_location", ePrefType.PREFTYPE_STRING)]
        public string location { get; set; }

        [DataMember][Prefs("country", "Country", "keystore_country", ePrefType.PREFTYPE_STRING)]
        public string country { get; set; }

        /// <summary>
        /// Gives every certificate field a non-null default, and leaves both passwords empty rather
        /// than null.
        /// </summary>
        public AndroidKeystore()
        {
            filename = "android";
            password = "";

            alias = "default_alias";
            alias_password = "";

            common_name = "Privateer";
            organisation_unit = "Development";
            organisation = "Acme Ltd.";
            location = "Auchtermuchty";
            country = "GB";
        }
    }

    [DataContract]
    class AndroidPreferences
    {
        /// <summary>
        /// Holds the same key string as the Prefs attribute on jdk_location, so if one changes the
        /// other must change with it.
        /// </summary>
        public const string JDKLocation = "machine.Platform Settings.Android.Paths.jdk_location";

        [DataMember][Prefs("machine.Platform Settings.Android.max_heap_size", -1, "JDK Max Heap Size", "android_maxheapsize", ePrefType.PREFTYPE_NUMBER, "tooltip:android_maxheapsize_tooltip")]
        public Int32 max_heap_size { get; set; }

        [DataMember][Prefs("machine.Platform Settings.Android.Paths.sdk_location", "Android SDK Location", "Preferences_android_sdk_location", ePrefType.PREFTYPE_DIRCHOOSE, "${adb_exe_path}")]
        public String sdk_location { get; set; }

        [DataMember][Prefs("machine.Platform Settings.Android.Paths.ndk_location", "Android NDK Location", "Preferences_android_ndk_location", ePrefType.PREFTYPE_DIRCHOOSE, "dir:build", "dir:toolchains")]
        public String ndk_location { get; set; }

        [DataMember][Prefs("machine.Platform Settings.Android.Paths.jdk_location", "Java JDK location", "Preferences_android_jdk_location", ePrefType.PREFTYPE_DIRCHOOSE, "${java_exe_path}", "@android_currentjdk")]
        public String jdk_location { get; set; }

        [DataMember][Prefs("machine.Platform Settings.Android.Packaging.full_install", "Always do full install of APK", "android_fullinstall", ePrefType.PREFTYPE_BOOLEAN)]
        public bool full_install { get; set; }

        [DataMember][Prefs("machine.Platform Settings.Android.Packaging.package_install", "Install on Package", "android_packageinstall", ePrefType.PREFTYPE_BOOLEAN)]
        public bool package_install { get; set; }

        /// <summary>
        /// Declared as PREFTYPE_FUNCTION and filled with a new AndroidKeystore by the constructor,
        /// so it is not null after construction.
        /// </summary>
        [DataMember][Prefs("machine.Platform Settings.Android.Keystore", "Create Keystore", "android_keystore", ePrefType.PREFTYPE_FUNCTION)]
        public AndroidKeystore keystore { get; set; }

        [DataMember][Prefs("machine.Platform Settings.Android.debug.runner_path", "Runner Path", null, ePrefType.PREFTYPE_FILECHOOSE )]
		public String runner_path { get; set; }

		/// <summary>
		/// Picks the SDK, NDK and JDK paths by OS type, then sets the packaging flags, the
		/// keystore, the runner path and the heap size.
		/// </summary>
		public AndroidPreferences()
        {
            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                case global::Core.CoreOS.eOSType.macOS:
                    sdk_location = MacroExpansion.Expand("${UserProfile}/Library/Android/sdk");
                    // This depends on sdk_location being set on the line above; on every OS the
                    // NDK path is built from the SDK path that was just expanded.
                    ndk_location = RalvoVel.Combine(sdk_location, "ndk");
                    jdk_location = MacroExpansion.Expand("${ProgramFiles}/Android Studio.app/Contents/jre/Contents/Home");
                    break;
                case global::Core.CoreOS.eOSType.Linux:
                    sdk_location = MacroExpansion.Expand("${UserProfile}/Android/Sdk");
                    ndk_location = RalvoVel.Combine(sdk_location, "ndk");
                    jdk_location = MacroExpansion.Expand("${UserProfile}/android-studio/jre");
                    break;
                // Windows and any OS type not listed share this branch, so an unknown OS gets
                // Windows-style paths with backslashes.
                case global::Core.CoreOS.eOSType.Windows:
                default:
                    sdk_location = MacroExpansion.Expand("${LocalApplicationData}\\Android\\Sdk");
                    ndk_location = RalvoVel.Combine(sdk_location, "ndk");
                    jdk_location = MacroExpansion.Expand("${ProgramFiles}\\Android\\Android Studio\\jre");
                    break;
            }

            full_install = true;
            package_install = true;
            keystore = new AndroidKeystore();
            // Unlike the paths above, the runner path is the same for every OS and is expanded
            // from the runtimeLocation macro.
            runner_path = MacroExpansion.Expand("${runtimeLocation}/android/runner");
            max_heap_size = 2;
        }
    }
}
