using System;
using System.Runtime.Serialization;
using System.Runtime.Versioning;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
	/// <summary>
	/// Defines the metadata assosiated with a package.
	/// </summary>
	[DataContract]
	class PackageMetaData
	{
		/// <summary>
		/// The filename of the metadata file that is serialised.
		/// </summary>
		public const string Filename = "metadata.json";

		/// <summary>
		/// Package ID
		/// </summary>
		[DataMember]
		public string package_id { get; set; }

		/// <summary>
		/// Display Name
		/// </summary>
		[DataMember]
		public string display_name { get; set; }

		/// <summary>
		/// Version Number
		/// </summary>
		[DataMember]
		public string version { get; set; }

		/// <summary>
		/// Package Type
		/// </summary>
		[DataMember]
		public string package_type { get; set; }

		/// <summary>
		/// IDE Version it was created with.
		/// </summary>
		[DataMember]
		public string ide_version { get; set; }
	}
}
