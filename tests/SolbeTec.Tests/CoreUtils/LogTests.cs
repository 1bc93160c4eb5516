/*
 * Checks that, with no logger set, Log.WriteLine writes to the console with the channel name in
 * front of the message.
 */
using System;
using System.IO;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	[Collection("CoreUtilsMacros")]
	public class LogTests
	{
		[Fact]
		public void ALineWithoutALoggerNamesItsChannel()
		{
			ILog logger = Log.Logger;
			TextWriter console = Console.Out;
			var text = new StringWriter();
			Log.Logger = null;
			Console.SetOut(text);
			try
			{
				Log.WriteLine(eLog.Developer, "plugins loaded");
				Log.WriteLine(eLog.Critical, "no project");
			}
			finally
			{
				// The console and the logger are restored even if writing throws.
				Console.SetOut(console);
				Log.Logger = logger;
			}
			Assert.Contains("Developer: plugins loaded", text.ToString());
			Assert.Contains("Critical: no project", text.ToString());
		}
	}
}
