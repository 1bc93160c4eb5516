/*
 * Declares the delegates a web view registers for browser events, plus a session type for one
 * off-screen page. DemoCefApp keeps the delegates in static fields, one slot per event, so a later
 * registration replaces an earlier one. BrowserSession gives each page a process-wide unique
 * Identifier and records its size, address and zoom.
 */
using System;
using Xilium.CefGlue;
using SolbeTec.Core.Utils;

namespace SolbeTec
{
	// What CefWrapper hands the web view gadget: one callback per browser event, keyed by session.
	public delegate void OnPaintCallback(int _sessionHandle, IntPtr _buffer, int _width, int _height, irect _popup);
	public delegate void OnCursorChangeCallback(int _sessionHandle, IntPtr _cursor, CefCursorType _type);
	public delegate void OnLoadingCallback(int _sessionHandle, bool _loading, bool _canGoBack, bool _canGoForward);
	public delegate void OnLoadStartCallback(int _sessionHandle);
	public delegate void OnLoadErrorCallback(int _sessionHandle, CefFrame _frame, CefErrorCode _errorCode, string _errorText, string _errorUrl);
	public delegate void OnShowPopupCallback(int _sessionHandle, string _url, bool _show);
	public delegate void OnTooltipChangeCallback(int _sessionHandle, string _text);
	public delegate bool OnBeforePopupCallback(int _sessionHandle, string _url);
	public delegate bool OnCanProcessRequest(int _sessionHandle, string _url);
	public delegate int OnProcessRequest(int _sessionHandle, string _url);
	/// <summary>
	/// Unlike the other delegates, it carries no session handle; the host reports the chosen paths
	/// through _onComplete or signals failure through _onError.
	/// </summary>
	public delegate void OnFileDialogCallback(string _title, string _defaultFilePath, string[] _acceptFilters, int _selectedAcceptFilter, Action<string[]> _onComplete, Action _onError);
}

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// The browser application: holds the callbacks the web view registered. With no browser
	/// runtime present none of them is ever called.
	/// </summary>
	public class DemoCefApp : CefApp
	{
		/// <summary>
		/// Static, so every session in the process shares one registration per event.
		/// </summary>
		public static OnPaintCallback s_onPaintCallback;
		public static OnCursorChangeCallback s_onCursorChangeCallback;
		public static OnLoadingCallback s_onLoadingCallback;
		public static OnLoadStartCallback s_onLoadStartCallback;
		public static OnLoadErrorCallback s_onLoadErrorCallback;
		public static OnShowPopupCallback s_onShowPopupCallback;
		public static OnTooltipChangeCallback s_onTooltipChangeCallback;
		public static OnBeforePopupCallback s_onBeforePopupCallback;
		public static OnCanProcessRequest s_CanProcessRequestDelegate;
		public static OnProcessRequest s_ProcessRequestDelegate;
		public static OnFileDialogCallback s_onFileDialog;

		public class DemoCefSchemeHandlerFactory : CefSchemeHandlerFactory
		{
		}
	}

	/// <summary>
	/// One off-screen browser page: its size, address and zoom. Without the browser runtime it
	/// only keeps what it is told; navigation answers "cannot".
	/// </summary>
	public class BrowserSession : IDisposable
	{
		/// <summary>
		/// Incremented atomically, so sessions created on different threads never get the same
		/// Identifier; the first session gets 1.
		/// </summary>
		private static int ms_nextIdentifier;

		public readonly CefBrowser browser = new CefBrowser();
		public int Identifier { get; }
		public CefRectangle Rect { get; private set; }
		private string m_url = string.Empty;
		private double m_zoom = 1.0;

		public BrowserSession(int _width, int _height)
		{
			Identifier = System.Threading.Interlocked.Increment(ref ms_nextIdentifier);
			// The rectangle always starts at the origin; only the width and height vary, here and
			// in Resize.
			Rect = new CefRectangle(0, 0, _width, _height);
		}

		/// <summary>
		/// A null address is stored as empty, so GetURL never returns null.
		/// </summary>
		public void SetURL(string _url) => m_url = _url ?? string.Empty;
		public string GetURL() => m_url;
		public void Resize(int _width, int _height) => Rect = new CefRectangle(0, 0, _width, _height);
		/// <summary>
		/// The scale is stored as given, replacing the starting value of 1.0.
		/// </summary>
		public void Zoom(double _scale) => m_zoom = _scale;

		public void ExecuteJavaScript(string _code, string _url, int _startLine)
		{
		}

		public int Back() => 0;
		public int Forward() => 0;

		public void FocusChanged(bool _focus)
		{
		}

		public void MouseButtonEvent(float _x, float _y, uint _buttonFlags, bool _mouseUp, int _clickCount)
		{
		}

		public void MouseMoveEvent(float _x, float _y, uint _buttonFlags)
		{
		}

		public void MouseWheelEvent(float _x, float _y)
		{
		}

		public void KeyboardEvent(int _windowsKeyCode, int _nativeKeyCode, bool _systemKey, uint _flags)
		{
		}

		public void Dispose()
		{
		}
	}
}
