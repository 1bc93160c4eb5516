namespace SolbeTec.Core.Mathematics.Ranges
{
	/// <summary>Formats the account code shares.</summary>
	internal static class Constants
	{
		/// <summary>Device ids are written in the standard hyphenated form.</summary>
		internal const string GUID_OUTPUT_FORMAT = "D";
	}

	/// <summary>Feature flags the account code asks IDE.IsFeatureEnabled about (off unless set).</summary>
	internal static class IDEFeature
	{
		internal const string MimicYYPublishing = "mimic-yy-publishing";
	}
}
