// Stand-in for Xilium.CefGlue: the members the program calls. There is no browser runtime, so
// CefRuntime.Initialize throws CefRuntimeException (the caller logs it and goes on without the
// web view); the other calls do nothing.
using System;

namespace Xilium.CefGlue
{
	public sealed class CefRuntimeException : Exception
	{
		public CefRuntimeException(string message) : base(message)
		{
		}
	}

	public enum CefRuntimePlatform
	{
		Windows,
		Linux,
		MacOSX,
	}

	public enum CefLogSeverity
	{
		Default,
		Verbose,
		Info,
		Warning,
		Error,
		Disable = 99,
	}

	public enum CefErrorCode
	{
		None = 0,
		Failed = -2,
		Aborted = -3,
	}

	public enum CefCursorType
	{
		Pointer,
		Cross,
		Hand,
		IBeam,
		Wait,
		Help,
	}

	public struct CefRectangle
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;

		public CefRectangle(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}
	}

	public sealed class CefMainArgs
	{
		public CefMainArgs(string[] args)
		{
		}
	}

	public abstract class CefApp
	{
	}

	public abstract class CefSchemeHandlerFactory
	{
	}

	public sealed class CefSettings
	{
		public string BrowserSubprocessPath { get; set; }
		public bool SingleProcess { get; set; }
		public bool WindowlessRenderingEnabled { get; set; }
		public bool MultiThreadedMessageLoop { get; set; }
		public bool CommandLineArgsDisabled { get; set; }
		public bool NoSandbox { get; set; }
		public int RemoteDebuggingPort { get; set; }
		public CefLogSeverity LogSeverity { get; set; }
		public string LogFile { get; set; }
	}

	public class CefFrame
	{
		public void Copy()
		{
		}

		public void Cut()
		{
		}

		public void Paste()
		{
		}

		// No browser runs: a page handed over as text is not shown.
		public void LoadString(string _html, string _url)
		{
		}
	}

	public class CefBrowser
	{
		private readonly CefFrame m_frame = new CefFrame();

		public CefFrame GetFocusedFrame() => m_frame;
	}

	public static class CefRuntime
	{
		public static CefRuntimePlatform Platform =>
			OperatingSystem.IsWindows() ? CefRuntimePlatform.Windows : OperatingSystem.IsMacOS() ? CefRuntimePlatform.MacOSX : CefRuntimePlatform.Linux;

		/// <summary>
		/// -1: this is the main process, not a browser sub-process.
		/// </summary>
		public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo) => -1;

		public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo)
		{
			throw new CefRuntimeException("The CEF browser runtime is not available in this build.");
		}

		public static void Shutdown()
		{
		}

		public static void DoMessageLoopWork()
		{
		}

		public static bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CefSchemeHandlerFactory factory) => false;
	}
}
