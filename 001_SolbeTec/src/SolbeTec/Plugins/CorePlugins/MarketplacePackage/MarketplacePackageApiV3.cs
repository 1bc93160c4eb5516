/*
 * Describes two marketplace data shapes. One is a nested response for an asset version, with its
 * attributes and a relationship that points back to the owning asset by id and type. The other is
 * a data-contract class holding the metadata stored in internally exported packages.
 */
using SolbeTec.User.Marketplace;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins.MarketplacePackage
{
	class AssetVersionResponse
	{
		public Data data { get; set; }
		public class Data
		{
			public string id { get; set; }
			public string type { get; set; }
			public class Attributes
			{
				/// <summary>
				/// Every attribute, including the timestamps, is kept as a raw string, so nothing
				/// here parses or checks these values.
				/// </summary>
				public string version_number { get; set; }
				public string changelist { get; set; }
				public string created_at { get; set; }
				public string updated_at { get; set; }
			}
			public Attributes attributes { get; set; }

			public class Relationships
			{
				public class Asset
				{
					public class AssetData
					{
						public string id { get; set; }
						public string type { get; set; }
					}
					public AssetData data { get; set; }
				}
				public Asset asset { get; set; }
			}
			public Relationships relationships { get; set; }
		}
	}

	/// <summary>
	/// Extra metadata that is included in packages when they are exported internally
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	class PackageMetaData
	{
		public const string Filename = "metadata.json";

		/// <summary>
		/// With no Name given on DataMember, the property name itself is the serialized member
		/// name, so renaming any of these properties changes the stored metadata keys.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public string package_id { get; set; }

		[System.Runtime.Serialization.DataMember]
		public string display_name { get; set; }

		[System.Runtime.Serialization.DataMember]
		public string version { get; set; }

		[System.Runtime.Serialization.DataMember]
		public string package_type { get; set; }

		/// <summary>
		/// The IDE version stays a string, so this class does no version parsing or comparison.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public string ide_version { get; set; } // e.g "1.8.123.4567"
	}
}
