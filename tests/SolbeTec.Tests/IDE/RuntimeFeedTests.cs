/*
 * Writes a feed list file and sets the runtime macros for a temp folder, loads the named feed URLs
 * into RuntimeFeedManager, then hands it runtime lists and checks what it keeps. The manager's
 * dictionaries are static, so each test replaces them before LoadFeedData. The class belongs to a
 * named xUnit collection, so its tests do not run in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Runtime;
using Xunit;

namespace SolbeTec.Tests.IDE
{
	/// <summary>
	/// The runtime feeds named in the saved feed list, and a feed's items read from the local copy
	/// the downloader keeps, as they reach the runtime list.
	/// </summary>
	[Collection("CoreUtilsMacros")]
	public class RuntimeFeedTests : IDisposable
	{
		private const string BetaUrl = "http://127.0.0.1:1/beta.rss";
		/// <summary>
		/// Each test writes into the folder from IdeSetUp.Start, and Dispose deletes it, ignoring
		/// an IOException.
		/// </summary>
		private readonly string m_dir = IdeSetUp.Start("solbetec-feed-");

		public void Dispose()
		{
			try { Directory.Delete(m_dir, true); } catch (IOException) { }
		}

		/// <summary>
		/// Builds one RSS item whose title carries the version and whose enclosure gives the
		/// download location.
		/// </summary>
		private static string Item(string _version, string _date) =>
			$"<item><title>Runtime v{_version}</title><pubDate>{_date}</pubDate><enclosure url=\"http://127.0.0.1:1/runtime-{_version}.zip\" /></item>";

		[Fact]
		public void FeedFromALocalFileFillsTheRuntimeList()
		{
			MacroExpansion.Add("runtimeURI", "http://127.0.0.1:1/master.rss");
			MacroExpansion.Add("runtimeBaseLocation", Path.Combine(m_dir, "Runtimes"));
			// The file's "stale" Master entry loses to the runtimeURI macro, as the second
			// assertion below shows.
			File.WriteAllText(Path.Combine(m_dir, "runtime_feeds.json"), "{ \"Beta\": \"" + BetaUrl + "\", \"Master\": \"stale\" }");

			RuntimeFeedManager.RuntimeFeeds = new Dictionary<string, List<RuntimeEntry>>();
			RuntimeFeedManager.RuntimeFeedURLs = new Dictionary<string, string>();
			RuntimeFeedManager.LoadFeedData();
			Assert.Equal(BetaUrl, RuntimeFeedManager.GetRuntimeURL("Beta"));
			Assert.Equal("http://127.0.0.1:1/master.rss", RuntimeFeedManager.GetRuntimeURL("Master"));

			string cache = Path.Combine(m_dir, "beta.rss");
			File.WriteAllText(cache, "<rss><channel>"
				+ Item("2.1.0.5", "Tue, 02 Mar 2021 10:00:00 GMT")
				+ "<item><title>Release notes</title></item>"
				+ Item("2.0.9.1", "Mon, 01 Feb 2021 10:00:00 GMT")
				+ "</channel></rss>");
			string heard = null;
			// The listener records the name under which the update is reported, and the finally
			// block removes it so it does not stay attached after this test.
			RuntimeFeedManager.OnFeedUpdatedCallback listener = (_name, _list) => heard = _name;
			RuntimeFeedManager.OnFeedUpdated.DoEveryTime(listener);
			try
			{
				using (var stream = new MemoryStream(File.ReadAllBytes(cache)))
					RuntimeFeedManager.SetRuntimeList(BetaUrl, RuntimeEntry.LoadRuntimeRSS(stream, BetaUrl));
			}
			finally { RuntimeFeedManager.OnFeedUpdated.Remove(listener); }

			Assert.Equal("Beta", heard);
			List<RuntimeEntry> beta = RuntimeFeedManager.GetRuntimeList("Beta");
			// The "Release notes" item has no version and is left out, and the two runtimes come
			// back oldest first even though the feed lists the newest first.
			Assert.Equal(new[] { new Version(2, 0, 9, 1), new Version(2, 1, 0, 5) }, beta.Select(_r => _r.Version));
			Assert.Equal("http://127.0.0.1:1/runtime-2.1.0.5.zip", beta[1].Location);
			Assert.Empty(RuntimeFeedManager.GetRuntimeList("Master"));
		}

		[Fact]
		public void UnreadableFeedListKeepsMasterAndOldRuntimesAreDropped()
		{
			MacroExpansion.Add("runtimeURI", "http://127.0.0.1:1/master.rss");
			MacroExpansion.Add("runtimeBaseLocation", Path.Combine(m_dir, "Runtimes"));
			File.WriteAllText(Path.Combine(m_dir, "runtime_feeds.json"), "{ not json");
			RuntimeFeedManager.RuntimeFeeds = new Dictionary<string, List<RuntimeEntry>>();
			RuntimeFeedManager.RuntimeFeedURLs = new Dictionary<string, string>();
			RuntimeFeedManager.LoadFeedData();
			// With the feed list unreadable, only the Master URL from runtimeURI is left.
			Assert.Equal(new[] { "http://127.0.0.1:1/master.rss" }, RuntimeFeedManager.GetRuntimeURLS());

			// At or below the IDE's minimum a runtime is kept only when it is installed.
			Directory.CreateDirectory(Path.Combine(m_dir, "Runtimes", "runtime-2.0.0.1"));
			// The minimum is static, so it is saved here and put back in finally.
			Version minimum = SolbeTec.IDE.MinimumRuntimeVersion;
			SolbeTec.IDE.MinimumRuntimeVersion = new Version(2, 1);
			try
			{
				var list = new List<RuntimeEntry> { new RuntimeEntry { Version = new Version(2, 0, 0, 1) }, new RuntimeEntry { Version = new Version(2, 0, 5, 0) }, new RuntimeEntry { Version = new Version(2, 1, 0, 1) } };
				RuntimeFeedManager.SetRuntimeList("http://127.0.0.1:1/master.rss", list);
			}
			finally { SolbeTec.IDE.MinimumRuntimeVersion = minimum; }
			Assert.Equal(new[] { new Version(2, 0, 0, 1), new Version(2, 1, 0, 1) }, RuntimeFeedManager.GetRuntimeList("Master").Select(_r => _r.Version));
		}
	}
}
