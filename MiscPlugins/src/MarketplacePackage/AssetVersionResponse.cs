/*
 * Nested classes shaped like a JSON document describing one asset version: its id and type, its
 * attributes (version number, changelist and timestamps) and a relationship naming the asset it
 * belongs to. Property names are lowercase with underscores so they line up with the JSON keys as
 * written.
 */
using SolbeTec.Core;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.Marketplace;

using Core.CoreOS.FileAPI;

using Newtonsoft.Json;

using global::SolbeTec.Dialogs;
using global::SolbeTec.Utils;
using global::SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
	class AssetVersionResponse
	{
		public Data data { get; set; }

		public class Data
		{
			public string id { get; set; }
			public string type { get; set; }
			public Attributes attributes { get; set; }
			public Relationships relationships { get; set; }

			public class Attributes
			{
				public string version_number { get; set; }
				public string changelist { get; set; }
				/// <summary>
				/// Timestamps stay raw strings, so no date parsing or time-zone handling happens
				/// when the object is filled.
				/// </summary>
				public string created_at { get; set; }
				public string updated_at { get; set; }
			}

			public class Relationships
			{
				public Asset asset { get; set; }

				public class Asset
				{
					/// <summary>
					/// Only the related asset's id and type are carried here, not its other fields.
					/// </summary>
					public AssetData data { get; set; }

					public class AssetData
					{
						public string id { get; set; }
						public string type { get; set; }
					}
				}
			}
		}
	}
}
