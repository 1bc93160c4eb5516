/*
 * Errors raised when fetching a release, sharing an optional ReasonPhrase. The forbidden,
 * not-found and unexpected-response variants use codes 3100, 3110 and 3120, and each builds the
 * same arguments: the bundle metadata's name, followed by the reason phrase only when one is set.
 */
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors.PluginUpgradeErrors
{
    public abstract class GetReleaseError : BundleLoadError
    {
		public string ReasonPhrase { get; set; }
    }

	public class ForbiddenResponseError : GetReleaseError
	{
		public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(ForbiddenResponseError));
		public override string ErrorMessage => "PluginWarning_ForbiddenResponseError";

		public override string[] ErrorArgs
		{
			get
			{
				// Only null leaves out the second argument; an empty ReasonPhrase is still
				// included. For example, "Forbidden" yields two entries: the name, then
				// "Forbidden".
				if (ReasonPhrase != null)
					return new[] { Metadata.Name, ReasonPhrase };

				return new[] { Metadata.Name };
			}
		}
	}

	public class NotFoundResponseError : GetReleaseError
	{
		public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(NotFoundResponseError));
		public override string ErrorMessage => "PluginWarning_NotFoundResponseError";

		public override string[] ErrorArgs
		{
			get
			{
				if (ReasonPhrase != null)
					return new[] { Metadata.Name, ReasonPhrase };

				return new[] { Metadata.Name };
			}
		}
	}

	public class UnexpectedResponseError : GetReleaseError
	{
		public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(UnexpectedResponseError));
		public override string ErrorMessage => "PluginWarning_UnexpectedResponseError";

		public override string[] ErrorArgs
		{
			get
			{
				if (ReasonPhrase != null)
					return new[] { Metadata.Name, ReasonPhrase };

				return new[] { Metadata.Name };
			}
		}
	}
}
