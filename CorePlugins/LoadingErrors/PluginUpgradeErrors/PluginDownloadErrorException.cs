/*
 * Exception that carries a PluginDownloadError. The constructors that take one use its
 * ErrorMessage as the exception message and store it in DownloadError; the others behave as plain
 * Exception constructors.
 */
using System;

namespace CorePlugins.LoadingErrors.PluginUpgradeErrors
{
	public class PluginDownloadErrorException : Exception
	{
		public PluginDownloadError DownloadError { get; set; }

		public PluginDownloadErrorException() : base() { }

		public PluginDownloadErrorException(string message) : base(message) { }

		public PluginDownloadErrorException(string message, Exception inner) : base(message, inner) { }

		/// <summary>
		/// The message is read before the constructor body runs, so a null downloadError throws
		/// NullReferenceException here.
		/// </summary>
		public PluginDownloadErrorException(PluginDownloadError downloadError) : base(downloadError.ErrorMessage)
		{
			DownloadError = downloadError;
		}

		public PluginDownloadErrorException(PluginDownloadError downloadError, Exception inner) : base(downloadError.ErrorMessage, inner)
		{
			DownloadError = downloadError;
		}
	}
}
