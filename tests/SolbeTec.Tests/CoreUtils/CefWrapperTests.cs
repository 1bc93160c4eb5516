/*
 * Checks that CefWrapper survives a failed browser initialisation: the initialised event stays
 * silent, yet sessions still store a URL and a view size, and they answer an empty URL once
 * closed.
 */
using System;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class CefWrapperTests
	{
		[Fact]
		public void BrowserInitFailureIsHandledAndSessionsStillAnswer()
		{
			bool initialised = false;
			Action onInitialised = () => initialised = true;
			CefWrapper.OnInitialised = new WeakEvent<Action>();
			CefWrapper.OnInitialised.DoEveryTime(onInitialised);

			CefWrapper.WindowlessInit("");

			Assert.False(initialised);
			int session = CefWrapper.NewSession(320, 200);
			CefWrapper.SetURL(session, "http://127.0.0.1/start");
			Assert.Equal("http://127.0.0.1/start", CefWrapper.GetURL(session));
			Assert.Equal(320, CefWrapper.GetViewRect(session).Width);
			CefWrapper.CloseSession(session);
			Assert.Equal(string.Empty, CefWrapper.GetURL(session));
			CefWrapper.Shutdown();
			// Keeps the listener reachable to this point, so a weakly held delegate cannot be
			// collected in the middle of the test.
			GC.KeepAlive(onInitialised);
		}
	}
}
