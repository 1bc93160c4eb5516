/*
 * Holds the Amazon Fire platform settings as a data contract. Each property carries a Prefs
 * attribute with a dotted key under "machine.Platform Settings.Amazon Fire", a label, a resource
 * name and, on most properties, an entry type and extra arguments. The constructor gives every one
 * of the nine properties a value, so a newly constructed instance is never left with null paths or
 * a null keystore.
 */
using System;
using System.Runtime.Serialization;
using SolbeTec.Core.NDK;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [DataContract]
    class AmazonFirePreferences
    {
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.sync_preferences", -5, "Sync Preferences", "Preferences_sync_amazon_android", ePrefType.SYNC_PREFERENCES)]
        public Boolean sync_preferences { get; set; } 

        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.max_heap_size", -1, "JDK Max Heap Size", "android_maxheapsize", ePrefType.text_int, "tooltip:android_maxheapsize_tooltip")]
        public int max_heap_size { get; set; }
        
        /// <summary>
        /// The SDK, NDK and JDK entries share the Paths sub-key and ePrefType.DIRECTORY, and each
        /// passes extra string arguments after the type.
        /// </summary>
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.Paths.sdk_location", "Android SDK Location", "Preferences_android_sdk_location", ePrefType.DIRECTORY, "${adb_exe_path}")]
        public String sdk_location { get; set; }
        
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.Paths.ndk_location", "Android NDK Location", "Preferences_android_ndk_location", ePrefType.DIRECTORY, "dir:platforms", "dir:toolchains")]
        public String ndk_location { get; set; }
        
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.Paths.jdk_location", "Java JDK location", "Preferences_android_jdk_location", ePrefType.DIRECTORY, "${java_exe_path}", "@amazonfire_currentjdk")]
        public String jdk_location { get; set; }
        
        /// <summary>
        /// Both packaging switches have no explicit entry type, unlike the other properties.
        /// </summary>
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.Packaging.full_install", "Always do full install of APK", "android_fullinstall")]
        public Boolean full_install { get; set; } 
        
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.Packaging.package_install", "Install on Package", "android_packageinstall")]
        public Boolean package_install { get; set; } 
        
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.Keystore", "Create Keystore", "android_keystore", ePrefType.button)]
        public AndroidKeystore keystore { get; set; } 


        /// <summary>
        /// Sits under the debug sub-key, uses ePrefType.PATH and passes null as its resource name.
        /// </summary>
        [DataMember]
        [Prefs("machine.Platform Settings.Amazon Fire.debug.runner_path", "Runner Path", null, ePrefType.PATH)]
        public String runner_path { get; set; } // This path needs to be preserved for the running process to use.
        
        /// <summary>
        /// Default Constructor
        /// </summary>
        public AmazonFirePreferences()
        {
            // Initialise default values.
            sync_preferences = false;


            // These defaults are fixed absolute Windows paths and are not checked for existence
            // here.
            sdk_location = @"C:\android-sdk";
            ndk_location = @"C:\android-ndk";
            jdk_location = @"C:\Program Files\Java\jdk1.8.0_05";

            full_install = true;
            package_install = true;

            // Each preferences object gets its own AndroidKeystore instance, so two instances
            // never share one keystore by default.
            keystore    = new AndroidKeystore();

            // Stores the string returned by MacroExpansion.Expand at construction time, not the
            // macro text itself.
            runner_path = MacroExpansion.Expand("${runtimeLocation}/amazonfire/runner");

            max_heap_size = 2;

        }
    }
}
