/*
 * Download failures during an upgrade, all built on PluginUpgradeError. Unlike the other reports,
 * none of these classes reads PluginWarningErrorCodeLookup. Each one declares ErrorCode,
 * ErrorMessage and ErrorArgs as get-only auto-properties, and PluginDownloadErrorException can
 * carry any of them.
 */
namespace CorePlugins.LoadingErrors.PluginUpgradeErrors
{
	public class PluginDownloadError : PluginUpgradeError
	{
		public override uint ErrorCode { get; }
		public override string ErrorMessage { get; }
		public override string[] ErrorArgs { get; }
	}

	public class BadDownloadURLError : PluginDownloadError
	{
		public override uint ErrorCode { get; }
		public override string ErrorMessage { get; }
		public override string[] ErrorArgs { get; }
	}

	public class BadDownloadLocationError : PluginDownloadError
	{
		public override uint ErrorCode { get; }
		public override string ErrorMessage { get; }
		public override string[] ErrorArgs { get; }
	}

	public class DownloadLocationPermissionError : PluginDownloadError
	{
		public override uint ErrorCode { get; }
		public override string ErrorMessage { get; }
		public override string[] ErrorArgs { get; }
	}

	public class DownloadProcessError : PluginDownloadError
	{
		public override uint ErrorCode { get; }
		public override string ErrorMessage { get; }
		public override string[] ErrorArgs { get; }
	}

	public class DownloadCorruptZipError : PluginDownloadError
	{
		public override uint ErrorCode { get; }
		public override string ErrorMessage { get; }
		public override string[] ErrorArgs { get; }
	}
}
