using Core.CoreOS.System;
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using SDL2;

namespace Core.CoreOS.Graphics
{
	/// <summary>
	/// Provides access to the bounds and video capabilities of the desktop display.
	/// Resolution change, mode set and other OS-controlled graphics subsystems are not implemented.
	/// </summary>
	public static class DisplayDevice
	{
		// Field
		// NOTE: Do not export this via any other API.
		private static readonly IDisplayDpi display;

		// Properties

		// Desktop Resolution
		public static int Width {
			get { return display.Width; }
		}

		public static int Height {
			get { return display.Height; }
		}

		public static int NativeDpiX {
			get { return display.NativeDpiX; }
		}

		public static int NativeDpiY {
			get { return display.NativeDpiY; }
		}

		// Constructor
		static DisplayDevice()
		{
			try {
				// Any exception from the Windows constructor, such as a missing shcore.dll entry
				// point, falls back to the SDL query.
				display = Platform.OSType == OSType.Windows ? new WindowsDisplayDpi() : new SDLDisplayDPI();
			} catch {
				display = new SDLDisplayDPI();
			}
		}
	}


	/// <summary>
	/// Provides access to native windows DPI functions for Windows OS platforms
	/// </summary>
	internal sealed class WindowsDisplayDpi : IDisplayDpi
	{
		// Windows specific structs/enums
		/// <summary>
		/// The POINT structure defines the x- and y- coordinates of a point.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct POINT
		{
			// Public Fields
			/// <summary>
			/// Specifies the x-coordinate of the point.
			/// </summary>
			public int X;

			/// <summary>
			/// Specifies the y-coordinate of the point.
			/// </summary>
			public int Y;

			// Constructor
			/// <summary>
			/// Constructor of <see cref="WindowsDisplayDpi.POINT"/> to initialize the <paramref name="x"/> and <paramref name="y"/> fields in the POINT structure.
			/// </summary>
			/// <param name="x">Initial value for the x-coordinate of the POINT.</param>
			/// <param name="y">Initial value for the y-coordinate of the POINT.</param>
			public POINT(int x, int y)
			{
				X = x;
				Y = y;
			}
		}

		/// <summary>
		/// Defines the Monitors for Generic Calls.
		/// Options are: MONITOR_DEFAULTTONULL, MONITOR_DEFAULTTOPRIMARY, and MONITOR_DEFAULTTONEAREST.
		/// </summary>
		private enum MonitorOptions : uint
		{
			/// <summary>
			/// If the point is not on any monitor, return NULL. 
			/// http://msdn.microsoft.com/en-us/library/windows/desktop/dd145064(v=vs.85).aspx
			/// </summary>
			MONITOR_DEFAULTTONULL = 0x00000000,

			/// <summary>
			/// If the point is not on any monitor, return the primary display monitor.
			/// http://msdn.microsoft.com/en-us/library/windows/desktop/dd145064(v=vs.85).aspx
			/// </summary>
			MONITOR_DEFAULTTOPRIMARY = 0x00000001,

			/// <summary>
			/// If the point is not on any monitor, return the monitor closest to the point.
			/// http://msdn.microsoft.com/en-us/library/windows/desktop/dd145064(v=vs.85).aspx
			/// </summary>
			MONITOR_DEFAULTTONEAREST = 0x00000002
		}

		/// <summary>
		/// Describes the type of DPI that a monitor will return.
		/// </summary>
		private enum MonitorDpiType
		{
			MDT_EFFECTIVE_DPI = 0,
			MDT_ANGULAR_DPI = 1,
			MDT_RAW_DPI = 2,
		}

		/// <summary>
		/// Defines the Monitors for Generic Calls.
		/// Options are: MONITOR_DEFAULTTONULL, MONITOR_DEFAULTTOPRIMARY, and MONITOR_DEFAULTTONEAREST.
		/// </summary>
		private enum MonitorOpts : uint
		{
			/// <summary>
			/// If the point is not on any monitor, return NULL. 
			/// http://msdn.microsoft.com/en-us/library/windows/desktop/dd145064(v=vs.85).aspx
			/// </summary>
			MONITOR_DEFAULTTONULL = 0x00000000,

			/// <summary>
			/// If the point is not on any monitor, return the primary display monitor.
			/// http://msdn.microsoft.com/en-us/library/windows/desktop/dd145064(v=vs.85).aspx
			/// </summary>
			MONITOR_DEFAULTTOPRIMARY = 0x00000001,

			/// <summary>
			/// If the point is not on any monitor, return the monitor closest to the point.
			/// http://msdn.microsoft.com/en-us/library/windows/desktop/dd145064(v=vs.85).aspx
			/// </summary>
			MONITOR_DEFAULTTONEAREST = 0x00000002
		}

		// Actual OS-Specific DPI Queries
		/// <summary>
		/// The MonitorFromPoint function retrieves a handle to the display monitor that is nearest to a specified point.
		/// </summary>
		/// <param name="pt">A 'POINT' structure that specifies the point of interest in virtual-screen coordinates.</param>
		/// <param name="dwFlags">
		/// Determines the function's return value if the point is not contained within any display monitor.
		/// <c>MONITOR_DEFAULTTONULL</c>
		/// <c>MONITOR_DEFAULTTOPRIMARY</c>
		/// <c>MONITOR_DEFAULTTONEAREST</c>
		/// </param>
		/// <returns>
		/// If the point is contained by a display monitor, the return value is an HMONITOR handle to that display monitor.
		/// If the point is not contained by a display monitor, the return value depends on the value of dwFlags.
		/// </returns>
		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr MonitorFromPoint(POINT pt, MonitorOptions dwFlags);

		[DllImport("user32.dll")]
		private static extern IntPtr GetDesktopWindow();

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

		[DllImport("shcore.dll")]
		private static extern uint GetDpiForMonitor(IntPtr hmonitor, MonitorDpiType dpiType, out uint dpiX, out uint dpiY);

		// Win32 Rect (Not the same as XNA Rect
		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int Left;        // x position of upper-left corner
			public int Top;         // y position of upper-left corner
			public int Right;       // x position of lower-right corner
			public int Bottom;      // y position of lower-right corner

			public int X {
				get { return Left; }
				// Moving X keeps the width fixed: Left 10, Right 30, X=15 gives Left 15, Right 35.
				set { Right -= (Left - value); Left = value; }
			}

			public int Y {
				get { return Top; }
				set { Bottom -= (Top - value); Top = value; }
			}

			public int Height {
				get { return Bottom - Top; }
				// Setting Height keeps Top and moves Bottom, e.g. Top 5, Height 20 gives Bottom
				// 25.
				set { Bottom = value + Top; }
			}

			public int Width {
				get { return Right - Left; }
				set { Right = value + Left; }
			}

			public static bool operator ==(RECT r1, RECT r2)
			{
				return r1.Equals(r2);
			}

			public static bool operator !=(RECT r1, RECT r2)
			{
				return !r1.Equals(r2);
			}

			/// <summary>
			/// Determines whether the specified RECT is equal to this RECT.
			/// </summary>
			public bool Equals(RECT r)
			{
				return r.Left == Left && r.Top == Top && r.Right == Right && r.Bottom == Bottom;
			}

			// Constructor
			public RECT(int left, int top, int right, int bottom)
			{
				Left = left;
				Top = top;
				Right = right;
				Bottom = bottom;
			}
		}

		private readonly uint nativeDpiX;
		private readonly uint nativeDpiY;

		// Properties
		public int Width {
			get;
		}

		public int Height {
			get;
		}

		public int NativeDpiX {
			get { return (int)nativeDpiX; }
		}

		public int NativeDpiY {
			get { return (int)nativeDpiY; }
		}
		// Constructor
		public WindowsDisplayDpi()
		{
			// Get the HMONITOR of the primary display
			var hmonitor = MonitorFromPoint(new POINT(0, 0), MonitorOptions.MONITOR_DEFAULTTOPRIMARY);
			// Get the Real Desktop Width/Height in non-DPI Scaled (Display Sizes)
			GetWindowRect(GetDesktopWindow(), out var desktop);
			Width = desktop.Width;      // Actual Display Size so we only need single pixel precision
			Height = desktop.Height;
			// Get the Raw DPI (not scaled) - A Scaled DPI would be the same as the DPI value in the Control Panel but the Raw Value is The Actual Hardware DPI of the Panel & System
			GetDpiForMonitor(hmonitor, MonitorDpiType.MDT_RAW_DPI, out nativeDpiX, out nativeDpiY);
		}
	}

	internal sealed class SDLDisplayDPI : IDisplayDpi
	{
		// Windows defaults
		public int Width { get; } = 1920;
		public int Height { get; } = 1080;
		public int NativeDpiX { get; } = 96;
		public int NativeDpiY { get; } = 96;
		// Constructor
		public SDLDisplayDPI()
		{
			try {
				// Requires the primary window to exist already; if the lookup throws, the catch
				// below leaves every default in place.
				int displayIndex = SDL.SDL_GetWindowDisplayIndex(Windowing.PrimaryWindowDetails.Window);
				SDL.SDL_Rect sdlBounds;
				// Get Display Resolution
				if (SDL.SDL_GetDisplayBounds(displayIndex, out sdlBounds) == 0) {
					Width = sdlBounds.w;
					Height = sdlBounds.h;
				}
				// Get DPI
				if (SDL.SDL_GetDisplayDPI(displayIndex, out _, out var hdpi, out var vdpi) == 0) {
					// SDL reports DPI as float; the cast truncates, so 95.9 becomes 95.
					NativeDpiX = (int)hdpi;
					NativeDpiY = (int)vdpi;
				}
				// Blind guess based on typical VGA->HDTV age bracket (probably safe to use these guesstimates 25+ years later)...
				else {
					var defaultResult = 96;
					NativeDpiX = defaultResult;
					NativeDpiY = defaultResult;
					Trace.WriteLine($"SDL_GetDisplayDPI failed to get DPI factors for displayIndex={displayIndex} defaulting to {defaultResult}dpi");
				}
			} catch {
				// Ignore SDL Wrapper errors as windows defaults are presumed acceptable fallback
			}
		}
	}

	internal sealed class NullDisplayDpi : IDisplayDpi
	{
		// Windows defaults
		public int Width => 1920;
		public int Height => 1080;
		public int NativeDpiX => 96;
		public int NativeDpiY => 96;
		// Constructor
		public NullDisplayDpi()
		{ }
	}
}
