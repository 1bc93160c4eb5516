/*
 * Data contract for one locally tracked marketplace package, serialized under the short names
 * package, version, filename, icon and downloaded; list rows treat an empty LocalFilename as not
 * downloaded and compare LocalVersion with the store version.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Plugins.CorePlugins.Marketplace
{
    [DataContract]
    class MarketplaceAsset
    {
        [DataMember(Name = "package")]
        public string PackageName { get; set; }
        [DataMember(Name = "version")]
        public string LocalVersion { get; set; }
        [DataMember(Name = "filename")]
        public string LocalFilename { get; set; }
        [DataMember( Name = "icon" )]
        public string IconFilename { get; set; }
        [DataMember( Name = "downloaded" )]
        public bool IsDownloaded { get; set; }

        internal MarketplaceAsset(string _packageName, string _localVersionNumber, string _localFilename)
        {
            PackageName = _packageName;
            LocalVersion = _localVersionNumber;
            LocalFilename = _localFilename;
        }
    }
}
