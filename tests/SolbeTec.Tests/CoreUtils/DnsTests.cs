/*
 * Checks the DNS helpers. An nslookup transcript is parsed for the answer's address, and
 * DnsAnalyzer rewrites a URL's host to the address its finder gives, or fails when that address is
 * empty.
 */
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class DnsTests
	{
		/// <summary>
		/// Returns the address it was given, without any lookup.
		/// </summary>
		private class FixedFinder : IDnsIpFinder
		{
			public string Ip;
			public bool UsedFallbackDns { get; set; }
			public string FindIp(string domainName) => Ip;
		}

		[Fact]
		public void NsLookupAnswerGivesTheAddressAndTheUrlIsRewrittenToIt()
		{
			// The server's own Address line comes first, so the reader must take the address under
			// the answer instead.
			string output = "Server:\t\t127.0.0.53\nAddress:\t127.0.0.53#53\n\nNon-authoritative answer:\nName:\tfeeds.example.test\nAddress: 127.0.0.9\n";
			string ip = new NsLookupOutputReaderUnix().GetIpFrom(output);
			Assert.Equal("127.0.0.9", ip);

			var analyzer = new DnsAnalyzer(new FixedFinder { Ip = ip });
			analyzer.Analyze("http://feeds.example.test/path?q=1");
			Assert.True(analyzer.Succeed);
			Assert.Equal("http://127.0.0.9/path?q=1", analyzer.UriWithIp);

			var failing = new DnsAnalyzer(new FixedFinder { Ip = "", UsedFallbackDns = true });
			failing.Analyze("http://feeds.example.test/");
			Assert.False(failing.Succeed);
			Assert.True(failing.UsedFallbackDns);
			Assert.Null(failing.UriWithIp);
		}
	}
}
