/*
 * Exercises window and display calls through SDL. A window resize must come back as an
 * OnWindowResize event while SystemPlatform.Update pumps events, and the display queries must
 * report sizes, DPI and a point lookup that agree with the display list.
 */
using System.Diagnostics;
using Core.CoreOS.Graphics;
using Core.CoreOS.System;
using Xunit;

namespace SolbeTec.Tests.CoreOS
{
	[Collection("CoreOS SDL")]
	public class WindowingTests
	{
		[Fact]
		public void WindowResize_IsReadBackThroughTheEventPump()
		{
			var window = Windowing.CreateWindow("test", 10, 10, 320, 240, WindowState.Normal);
			int resizedId = -1, resizedW = 0, resizedH = 0;
			SystemPlatform.OnWindowResizeDelegate onResize = (id, w, h) => { resizedId = id; resizedW = w; resizedH = h; };
			SystemPlatform.OnWindowResize += onResize;
			try
			{
				Assert.NotEqual(0, window.Window);
				Assert.NotEqual(0, window.Renderer);
				Windowing.SetSize(window, 400, 300);
				var clock = Stopwatch.StartNew();
				// Pumps events until the resize handler has run or five seconds have passed;
				// resizedId stays -1 until the handler runs.
				while (resizedId < 0 && clock.ElapsedMilliseconds < 5000)
					SystemPlatform.Update();

				Assert.Equal((int)window.WindowId, resizedId);
				Assert.Equal((400, 300), (resizedW, resizedH));
				Windowing.GetSize(window, out int width, out int height);
				Assert.Equal((400, 300), (width, height));
			}
			finally
			{
				SystemPlatform.OnWindowResize -= onResize;
				Windowing.DestroyWindow(window);
			}
			// Checked after finally: DestroyWindow clears the window handle.
			Assert.Equal(0, window.Window);
		}

		[Fact]
		public void Displays_AreListedWithTheirDpi()
		{
			var displays = Windowing.GetDisplaysList();

			Assert.NotEmpty(displays);
			var first = displays[0];
			Assert.True(first.Width > 0 && first.Height > 0);
			Assert.True(first.DpiX > 0 && first.DpiY > 0);
			// A display's own top-left point must map back to that display.
			Assert.Equal(first, Windowing.GetDisplayInfoAndDPIFromPoint(first.GlobalX, first.GlobalY));
			// right and bottom edges belong to no display when there is only one
			if (displays.Length == 1)
				Assert.Null(Windowing.GetDisplayInfoAndDPIFromPoint(first.GlobalX + first.Width, first.GlobalY));
		}
	}
}
