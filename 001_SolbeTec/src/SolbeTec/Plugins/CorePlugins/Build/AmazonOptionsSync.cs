/*
 * Declares two data-contract classes with the same shape: each has two boolean SYNC-type
 * preferences, keyed sync_to_android and sync_to_amazon, and a constructor that sets both to
 * false.
 */
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [DataContract]
    class AmazonPreferencesSync
    {

        [DataMember]
        [Prefs("sync_to_android", "Android Sync", "amazonsync_android", ePrefType.SYNC)]
        public bool sync_to_android { get; set; }

        [DataMember]
        [Prefs("sync_to_amazon", "Amazon Sync", "amazonsync_amazon", ePrefType.SYNC)]
        public bool sync_to_amazon { get; set; }

        public AmazonPreferencesSync()
        {
            sync_to_android = false;
            sync_to_amazon = false;
        }

    }

    /// <summary>
    /// Repeats the keys, labels and resource names of AmazonPreferencesSync, so an edit to one
    /// class's attributes must be copied to the other to keep them matching.
    /// </summary>
    [DataContract]
    class AmazonOptionsSync
    {
        [DataMember]
        [Prefs("sync_to_android", "Android Sync", "amazonsync_android", ePrefType.SYNC)]
        public bool sync_to_android { get; set; }

        [DataMember]
        [Prefs("sync_to_amazon", "Amazon Sync", "amazonsync_amazon", ePrefType.SYNC)]
        public bool sync_to_amazon { get; set; }

        public AmazonOptionsSync()
        {
            sync_to_android = false;
            sync_to_amazon = false;
        }
    }


}
