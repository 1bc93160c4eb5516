using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolbeTec.User.Marketplace
{
	/// <summary>
	/// One of the signed-in user's publisher accounts on the marketplace, as the publisher API
	/// lists them.
	/// </summary>
	public class PublisherAccountItem
	{
		[JsonProperty("id")]
		public int id { get; set; }

		[JsonProperty("name")]
		public string name { get; set; }
	}

	/// <summary>
	/// One package a publisher has on the marketplace: its package id, display name and latest
	/// version, with the asset and publisher account it belongs to.
	/// </summary>
	public class PublisherPackageItem
	{
		[JsonProperty("package_id")]
		public string PackageID { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("version")]
		public string Version { get; set; }

		[JsonProperty("asset_id")]
		public int AssetId { get; set; }

		[JsonProperty("publisher_id")]
		public int PublisherId { get; set; }

		public PublisherPackageItem()
		{
		}

		public PublisherPackageItem(string _packageId, string _name, string _version)
		{
			PackageID = _packageId;
			Name = _name;
			Version = _version;
		}
	}

	/// <summary>
	/// The signed-in user as a marketplace publisher: made from their publisher accounts, and
	/// absent (null) while they have none. "!publisher" reads "is not a publisher".
	/// </summary>
	public class Publisher
	{
		public readonly List<PublisherAccountItem> Accounts;

		public Publisher(List<PublisherAccountItem> _accounts)
		{
			Accounts = _accounts;
		}

		public static bool operator !(Publisher _publisher) => _publisher is null;
	}
}
