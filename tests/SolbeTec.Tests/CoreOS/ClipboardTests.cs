/*
 * Checks that text put on the clipboard from the GTK thread reads back unchanged on that thread.
 * The check mark is non-ASCII, so the test also checks that the text survives the UTF-8 read. The
 * test waits for the callback, then shuts GTK down, and asserts last.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Core.CoreOS.System;
using Xunit;

namespace SolbeTec.Tests.CoreOS
{
	[Collection("CoreOS SDL")]
	public class ClipboardTests
	{
		[Fact]
		public void ClipboardText_SetOnTheGtkThread_IsReadBack()
		{
			Gtk.Initialize();
			string readBack = null;
			using var done = new ManualResetEventSlim();

			Gtk.InvokeOnGtkThread(() =>
			{
				IntPtr clipboard = Gtk.ClipboardGet(Gtk.GTK_SELECTION_CLIPBOARD);
				Gtk.ClipboardSetText(clipboard, "clip ✓", -1);
				IntPtr text = Gtk.ClipboardWaitForText(clipboard);
				readBack = Marshal.PtrToStringUTF8(text);
				done.Set();
			});

			// This waits at most ten seconds. On a timeout, finished is false and the assertion
			// below fails, so the test does not hang.
			bool finished = done.Wait(10000);
			// the pump must stop before the display goes away with the fixture
			Gtk.Shutdown();
			Thread.Sleep(100);

			Assert.True(finished);
			Assert.Equal("clip ✓", readBack);
		}
	}
}
