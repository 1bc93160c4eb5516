/*
 * Data contracts for a marketplace package manifest and its resource entries, serialised as JSON
 * through DataContract members. An AssetPackage carries identity, version, publisher, type fields
 * and a list of ResourceItem, each pairing a resource path, a view path, a type string and a Guid.
 * The constructors fill only identity fields; packageType, projectType and resources stay null
 * until they are set elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
    [DataContract]
    class AssetPackage
    {
        [DataMember]
        public string name;
        [DataMember]
        public string version;
        [DataMember]
        public string packageID;
        [DataMember]
        public string publisherName;
        [DataMember]
        public string packageType;
        [DataMember]
        public string projectType;
        [DataMember]
        public List<ResourceItem> resources;

        public AssetPackage(string _id, string _name, string _version, string _publisherName)
        {
            this.packageID = _id;
            this.name = _name;
            this.version = _version;

            // A null publisher is stored as an empty string, so serialised packages always carry a
            // publisherName string.
            publisherName = _publisherName == null ? string.Empty : _publisherName;
        }
    }

    [DataContract]
    class ResourceItem
    {
        [DataMember]
        public string resourcePath;
        [DataMember]
        public string viewPath;
        [DataMember]
        public string resourceType;
        [DataMember]
        public Guid id;

        public ResourceItem(string _type, string _resPath, string _viewPath, Guid _id)
        {
            resourcePath = _resPath;
            viewPath = _viewPath;
            resourceType = _type;
            id = _id;
        }
    }
}
