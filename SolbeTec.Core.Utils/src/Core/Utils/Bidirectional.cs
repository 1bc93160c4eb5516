namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// The Unicode bidirectional class of a character (UAX #9), used while reordering mixed
	/// left-to-right and right-to-left text. Unknown until the class is looked up.
	/// </summary>
	public enum eBidirectionalData
	{
		Unknown,
		L, R, AL,
		EN, ES, ET, AN, CS, NSM, BN,
		B, S, WS, ON,
		LRE, LRO, RLE, RLO, PDF,
		LRI, RLI, FSI, PDI,
	}

	/// <summary>
	/// A call kept in DelegateCache under a 64-bit key.
	/// </summary>
	public delegate object evdaren_generic_delegate(params object[] _args);

	public interface INsLookupOutputReader
	{
		string GetIpFrom(string nsLookupOutput);
	}

	public interface IDnsIpFinder
	{
		bool UsedFallbackDns { get; }
		string FindIp(string domainName);
	}

	public interface IDnsAnalyzer
	{
		string UriWithIp { get; }
		string Host { get; }
		bool Succeed { get; }
		bool UsedFallbackDns { get; }
		void Analyze(string url);
	}
}
