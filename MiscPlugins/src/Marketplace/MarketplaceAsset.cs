/*
 * Serialisable record of one package's local download: its package name, installed version, local
 * file, cached icon path and downloaded flag, stored under short data-contract names.
 */
#region Using Statements
using System.Runtime.Serialization;
#endregion

namespace SolbeTec.Plugins.MiscPlugins.Marketplace
{
	[DataContract]
	internal class MarketplaceAsset
	{
		[DataMember( Name="package" )]
		public string PackageName { get; set; }

		[DataMember( Name="version" )]
		public string LocalVersion { get; set; }
		
		[DataMember( Name="filename" )]
		public string LocalFilename { get; set; }

		[DataMember( Name="icon" )]
		public string IconFilename { get; set; }

		[DataMember( Name="downloaded" )]
		public bool IsDownloaded { get; set; }

		/// <summary>
		/// IconFilename is left null and IsDownloaded false until they are set later.
		/// </summary>
		internal MarketplaceAsset( string _packageName, string _localVersionNumber, string _localFilename )
		{
			PackageName = _packageName;
			LocalVersion = _localVersionNumber;
			LocalFilename = _localFilename;
		}
	}
}
