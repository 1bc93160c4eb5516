/*
 * Defines the Android build preferences: machine-level SDK, NDK and JDK paths, packaging and
 * debug-runner options, and a nested keystore description used for signing. Each property carries
 * a Prefs attribute that binds it to a preference key, a display label, a string id and an edit
 * type. DataContract and DataMember mark which properties are serialized. The constructors supply
 * defaults, with tool paths chosen per operating system. A legacy password property moves an old
 * plain-text keystore password into an encrypted preference when it is read in.
 */
using System.Runtime.Serialization;
using Core.CoreOS;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.MiscPlugins.Build;

/// <summary>
/// Keystore identity and signing details, shown as children of the parent's Keystore preference, so
/// the keys here are short names under that prefix.
/// </summary>
[DataContract]
internal class AndroidKeystore
{
	[DataMember,Prefs("filename", "Filename", "keystore_filename", ePrefType.text_string, "search:keystore_show_keyhash,keystore_generate_keyhash")]
	public string filename { get; set; }

	/// <summary>
	/// Takes in the old password entry only on load and hands it to the newer keystore_password
	/// preference.
	/// </summary>
	[DataMember, DeprecatedPref("password", "Password", "keystore_password", ePrefType.text_string)]
	public string password_old
	{
		// Returns empty so a save never writes the plain password back out under the old key.
		get { return ""; }
		set
		{
			// A null or empty legacy value has nothing to move, so preferences are left untouched.
			if (string.IsNullOrEmpty(value)) return;

			// Encrypted with the current user's salt, so the stored value is tied to that user.
			var encryptedValue = EncryptionUtil.Encrypt(value,eEncryptionApproach.Password,IDE.CurrentUser.EncryptionSalt);

			// The delete and the set sit inside one update, so the old key is removed and the new
			// one written together.
			PreferencesManager.UpdateBegin();
			PreferencesManager.Delete("machine.Platform Settings.Android.Keystore.password");
			if(!string.IsNullOrEmpty(encryptedValue))
				PreferencesManager.Set("machine.Platform Settings.Android.Keystore.keystore_password", encryptedValue);
			PreferencesManager.UpdateEnd();
			// Saved at once, so the move persists even if the surrounding load never saves.
			PreferencesManager.Save("${user_directory}",true);
		}
	}

	/// <summary>
	/// Uses the password edit type, unlike the older text_string entry it replaces.
	/// </summary>
	[DataMember, Prefs("keystore_password", "Password", "keystore_password",ePrefType.text_password)]
	public string password { get; set; }
	[DataMember, Prefs("alias", "Alias", "keystore_alias", ePrefType.text_string)]
	public string alias { get; set; }
	[DataMember, Prefs("keystore_alias_password", "Alias Password", "keystore_alias_password", ePrefType.text_string)]
	public string alias_password { get; set; }
	
	[DataMember, Prefs("common_name", "Common Name", "keystore_commonname", ePrefType.text_string)]
	public string common_name { get; set; }
	[DataMember, Prefs("organisational_unit", "Organisational Unit", "keystore_organisationalunit", ePrefType.text_string)]
	public string organisation_unit { get; set; }
	[DataMember, Prefs("organisation", "Organisation", "keystore_organisation", ePrefType.text_string)]
	public string organisation { get; set; }
	[DataMember, Prefs("location", "Location", "keystore_location", ePrefType.text_string)]
	public string location { get; set; }
	[DataMember, Prefs("country", "Country", "keystore_country", ePrefType.text_string)]
	public string country { get; set; }

	/// <summary>
	/// The defaults give a keystore that can be generated without the user filling in any field.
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
internal class AndroidPreferences
{
	/// <summary>
	/// Same key as jdk_location's Prefs attribute, exposed so other code can look up the JDK path.
	/// </summary>
	public const string JDKLocation = "machine.Platform Settings.Android.Paths.jdk_location";
	/// <summary>
	/// The attribute default is -1, but the constructor sets 2, so a fresh instance starts at 2.
	/// </summary>
	[DataMember,Prefs("machine.Platform Settings.Android.max_heap_size",-1,"JDK Max Heap Size", "android_maxheapsize", ePrefType.text_int, "tooltip:android_maxheapsize_tooltip")]
	public int max_heap_size { get; set; }

	[DataMember, Prefs("machine.Platform Settings.Android.Paths.sdk_location", "Android SDK Location", "Preferences_android_sdk_location",
		ePrefType.text_path, "${adb_exe_path}")]
	public string sdk_location { get; set; }

	[DataMember, Prefs("machine.Platform Settings.Android.Paths.ndk_location", "Android NDK Location", "Preferences_android_ndk_location",
		ePrefType.text_path, "dir:build", "dir:toolchains")]
	public string ndk_location { get; set; }
	
	[DataMember, Prefs("machine.Platform Settings.Android.Paths.jdk_location", "Java JDK location", "Preferences_android_jdk_location",
		ePrefType.text_path, "${java_exe_path}", "@android_currentjdk")]
	public string jdk_location { get; set; }

	[DataMember, Prefs("machine.Platform Settings.Android.Packaging.full_install", "Always do full install of APK", "android_fullinstall", ePrefType.boolean)]
	public bool full_install { get; set; }

	[DataMember, Prefs("machine.Platform Settings.Android.Keystore", "Create Keystore", "android_keystore", ePrefType.children)]
	public AndroidKeystore keystore { get; set; }

	[DataMember, Prefs("machine.Platform Settings.Android.debug.use_debug_runner", "Use Debug Runner", null, ePrefType.boolean)]
	public bool use_debug_runner { get; set; }
	
	[DataMember, Prefs("machine.Platform Settings.Android.debug.runner_path", "Runner Path",null, ePrefType.text_path,"selectFolder")]
	public string runner_path { get; set; }



	/// <summary>
	/// Chooses default tool paths by operating system; the other settings are the same on every
	/// platform.
	/// </summary>
	public AndroidPreferences()
	{
		switch (global::Core.CoreOS.System.Platform.OSType)
		{
			case (eOSType.Linux):
				sdk_location = MacroExpansion.Expand("${UserProfile}/Android/Sdk");
				// Built from sdk_location, so sdk_location must be assigned first in each case.
				ndk_location = RalvoVel.Combine(sdk_location, "ndk");
				jdk_location = MacroExpansion.Expand("${UserProfile}/android-studio/jre");
				break;
			case (eOSType.MacOS):
				sdk_location = MacroExpansion.Expand("${UserProfile}/Library/Android/sdk");
				ndk_location = RalvoVel.Combine(sdk_location, "ndk");
				jdk_location = MacroExpansion.Expand("${ProgramFiles}/Android Studio.app/Contents/jre/Contents/Home");
				break;
			case (eOSType.Windows):
			// Any OS other than Linux or macOS falls through to the Windows paths.
			default:
				sdk_location = MacroExpansion.Expand("${LocalApplicationData}\\Android\\Sdk");
				ndk_location = RalvoVel.Combine(sdk_location, "ndk");
				jdk_location = MacroExpansion.Expand("${ProgramFiles}\\Android\\Android Studio\\jre");
				break;
		}
		
		full_install = true;
		keystore = new AndroidKeystore();
		use_debug_runner = false;
		// Expanded here, so the runner path holds an absolute location rather than the macro text.
		runner_path = MacroExpansion.Expand("${runtimeLocation}/android/runner");

		max_heap_size = 2;
	}
}
