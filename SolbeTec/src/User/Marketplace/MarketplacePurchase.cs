// Stand-in for the marketplace store's purchase service: it buys nothing. Every purchase answers
// "not bought" (no response, and a message saying the store is not available), so the callers run
// their own unpaid path. There is no switch that makes it answer otherwise.
using System.Runtime.Serialization;

namespace SolbeTec.User.Marketplace
{
	/// <summary>
	/// The store's answer to a purchase: where the bought asset is downloaded from. The member
	/// names match the JSON keys.
	/// </summary>
	[DataContract]
	public class MarketplacePurchaseResponse
	{
		[DataMember]
		public string DownloadURL { get; set; }
	}

	/// <summary>
	/// Buys a marketplace asset for the signed-in user. The callback gets the store's response
	/// (null when the asset was not bought) and, when not bought, the reason.
	/// </summary>
	public static class MarketplacePurchase
	{
		public delegate void PurchaseResult(MarketplacePurchaseResponse _result, string _errorMsg);

		/// <summary>Message given with every refused purchase.</summary>
		public const string NotAvailableMessage = "The marketplace store is not available: the asset was not bought.";

		/// <summary>
		/// Asks the store to buy _assetId. The store is not available, so the asset is never
		/// bought: _onResult gets a null response and NotAvailableMessage.
		/// </summary>
		public static void PurchaseAsset(string _assetId, PurchaseResult _onResult)
		{
			_onResult?.Invoke(null, NotAvailableMessage);
		}
	}
}
