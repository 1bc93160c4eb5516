/*
 * Data contract for a marketplace error reply read from JSON, whose lowercase member names serve
 * as the JSON keys for status, message and identity fields.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolbeTec.User.Marketplace
{
	[DataContract]
	public class MarketplaceErrorResponse
	{
		[DataMember] 
		public string status { get; set;  }

		[DataMember] 
		public string message { get; set; }

		[DataMember] 
		public string email { get; set; }

		[DataMember]
		public string token { get; set; }

		[DataMember]
		public string signature { get; set; }

		[DataMember]
		public string public_key { get; set; }
	}
}
