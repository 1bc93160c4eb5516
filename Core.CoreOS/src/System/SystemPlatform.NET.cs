/*
 * Static front door to the platform layer. Initialise does OS-specific process setup: on Linux it
 * renames the process with prctl, and on macOS it initialises Cocoa. InitialiseSDL2, Update and
 * Shutdown forward to SystemPlatformSDL2. Every event property stores its handler in the matching
 * SystemPlatformSDL2 field, so SystemPlatformSDL2 holds that state. The class also keeps logging
 * callbacks, renderer settings and simple key and audio lookups that are likewise answered by
 * SystemPlatformSDL2.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;


using Core.CoreOS.Input;
using Core.CoreOS.Graphics;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.System;

/// <summary>
/// Holds no instances, and nearly all of its state lives in SystemPlatformSDL2. The only state of
/// its own is the logging callbacks and the renderer settings, all of it static and shared by every
/// caller.
/// </summary>
public static class SystemPlatform
{
	// Syscall
	[DllImport("libc", EntryPoint = "prctl")]
	static extern int prctl(int option, byte[] arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);
	
	/// <summary>
	/// Linux prctl option that sets the name of the calling thread; the byte array passed as arg2
	/// carries the name.
	/// </summary>
	const int PR_SET_NAME = 15;



	// Logging
	
	internal static Renderer_LogErrorDelegate Renderer_LogError = null;
	/// <summary>
	/// These three fields start as null and stay null until SetLoggingFunctions assigns them.
	/// </summary>
	internal static Renderer_LogInfoDelegate Renderer_LogInfo = null;
	internal static Renderer_LogWarningDelegate Renderer_LogWarning = null;

	public delegate void Renderer_LogErrorDelegate(string _message);
	public delegate void Renderer_LogInfoDelegate(string _message);
	public delegate void Renderer_LogWarningDelegate(string _message);
	/// <summary>
	/// Replaces all three callbacks in one call, so a caller that wants to change one must pass the
	/// current values of the other two. A null argument clears that callback.
	/// </summary>
	public static void SetLoggingFunctions(Renderer_LogInfoDelegate _info, Renderer_LogWarningDelegate _warning, Renderer_LogErrorDelegate _error)
	{
		Renderer_LogInfo = _info;
		Renderer_LogWarning = _warning;
		Renderer_LogError = _error;
	}


	
	// Setup
	
	public static string ForceRenderer { get; set; } = null;
	public static bool DebugRenderer { get; set; } = false;
	public static bool VSync { get; set; } = true;



	/// <summary>
	/// Free-form renderer name, with no default value; RendererInfo reads it, while
	/// BackbufferFormat checks ForceRenderer instead.
	/// </summary>
	public static string Renderer { get; set; }

	/// <summary>
	/// The renderer as the about box shows it: the driver is the renderer's name; the renderer
	/// reports no adapter, vendor or version, which stay empty.
	/// </summary>
	public readonly record struct RendererDescription(string Driver, string Adapter, string Vendor, string Version);

	/// <summary>
	/// A new value is built on each read. For example, if Renderer is null the result has Driver
	/// set to an empty string, and Adapter, Vendor and Version are always empty.
	/// </summary>
	public static RendererDescription RendererInfo => new RendererDescription(Renderer ?? string.Empty, string.Empty, string.Empty, string.Empty);
    public static FNA3D.SurfaceFormat BackbufferFormat
    {
        get
        {
            // The comparison is ordinal and case-sensitive, so only the exact string "Vulkan"
            // selects the BGRA extension format. A null value, "vulkan" or any other name falls
            // through to the plain Color format.
            if (ForceRenderer == "Vulkan")
                return FNA3D.SurfaceFormat.ColorBgraEXT;
            else
                return FNA3D.SurfaceFormat.Color;
        }
    }


	public static bool D3D11Bitblt { get; set; } = false;
	
	public static void InitialiseSDL2()
	{
		SystemPlatformSDL2.Initialise();
	}
	
	// System Setup
	public static void Initialise()
	{
		// Setup X process name
		if (Platform.OSType == OSType.Linux)
		{
			// Encoding.ASCII turns any non-ASCII character into '?', and the array is passed with
			// no terminating zero byte.
			prctl(PR_SET_NAME, Encoding.ASCII.GetBytes("GameMakerStudio2"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		}
		
		// Setup macOS NSApplication/etc
		if (OSType.MacOS == Platform.OSType)
		{
			// Runs only on macOS; together with the Linux branch above, Initialise does nothing on
			// any other OS.
			Core.CoreOS.System.MacOS.Cocoa.Initialize();
		}
	}
	
	public static void Shutdown()
	{
		SystemPlatformSDL2.Shutdown();
	}
	
	// Periodic procedure
	public static void Update()
	{
		SystemPlatformSDL2.Update();
	}


	
	// Events
	
	public delegate void OnQuitDelegate();
	/// <summary>
	/// This property has no backing field of its own: both get and set go straight to
	/// SystemPlatformSDL2. Assigning with = therefore replaces any handler set there. Using +=
	/// reads the current delegate, combines it with the new one and writes the combined value back.
	/// The event properties below work the same way.
	/// </summary>
	public static OnQuitDelegate OnQuit { get { return SystemPlatformSDL2.OnQuit; } set { SystemPlatformSDL2.OnQuit = value; } }
	
	public delegate void OnMouseMotionDelegate(int _window, int _x, int _y);
	public static OnMouseMotionDelegate OnMouseMotion { get { return SystemPlatformSDL2.OnMouseMotion; } set { SystemPlatformSDL2.OnMouseMotion = value; } }
	
	public delegate void OnMouseButtonDownDelegate(int _window, int _x, int _y, int _button);
	public static OnMouseButtonDownDelegate OnMouseButtonDown { get { return SystemPlatformSDL2.OnMouseButtonDown; } set { SystemPlatformSDL2.OnMouseButtonDown = value; } }
	
	public delegate void OnMouseButtonUpDelegate(int _window, int _x, int _y, int _button);
	public static OnMouseButtonUpDelegate OnMouseButtonUp { get { return SystemPlatformSDL2.OnMouseButtonUp; } set { SystemPlatformSDL2.OnMouseButtonUp = value; } }
	
	public delegate void OnMouseWheelDelegate(int _window, int _x, int _y, int _direction);
	public static OnMouseWheelDelegate OnMouseWheel { get { return SystemPlatformSDL2.OnMouseWheel; } set { SystemPlatformSDL2.OnMouseWheel = value; } }

	/// <summary>
	/// The trackpad position, rotation and pinch arrive as floats, together with the number of
	/// fingers in the gesture.
	/// </summary>
	public delegate void OnMultiGestureDelegate(float _trackpadX, float _trackpadY, float _rotation, float _pinch, ushort _numFingers);
	public static OnMultiGestureDelegate OnMultiGesture { get { return SystemPlatformSDL2.OnMultiGesture; } set { SystemPlatformSDL2.OnMultiGesture = value; } }
	
	public delegate void OnFingerDownDelegate();
	public static OnFingerDownDelegate OnFingerDown { get { return SystemPlatformSDL2.OnFingerDown; } set { SystemPlatformSDL2.OnFingerDown = value; } }
	
	public delegate void OnFingerUpDelegate();
	public static OnFingerUpDelegate OnFingerUp { get { return SystemPlatformSDL2.OnFingerUp; } set { SystemPlatformSDL2.OnFingerUp = value; } }
	
	public delegate void OnKeyboardDownDelegate(int _window, KeyModifiers _mod, Scancode _scancode, Key _sym, bool _isRepeat, uint _unicode);
	public static OnKeyboardDownDelegate OnKeyboardDown { get { return SystemPlatformSDL2.OnKeyboardDown; } set { SystemPlatformSDL2.OnKeyboardDown = value; } }
	
	public delegate void OnKeyboardUpDelegate(int _window, KeyModifiers _mod, Scancode _scancode, Key _sym, bool _isRepeat, uint _unicode);
	public static OnKeyboardUpDelegate OnKeyboardUp { get { return SystemPlatformSDL2.OnKeyboardUp; } set { SystemPlatformSDL2.OnKeyboardUp = value; } }
	
	public delegate void OnKeymapChangedDelegate();
	public static OnKeymapChangedDelegate OnKeymapChanged { get { return SystemPlatformSDL2.OnKeymapChanged; } set { SystemPlatformSDL2.OnKeymapChanged = value; } }
	
	public delegate void OnWindowResizeDelegate(int _window, int _width, int _height);
	public static OnWindowResizeDelegate OnWindowResize { get { return SystemPlatformSDL2.OnWindowResize; } set { SystemPlatformSDL2.OnWindowResize = value; } }
	
	public delegate void OnWindowCloseDelegate(int _window);
	public static OnWindowCloseDelegate OnWindowClose { get { return SystemPlatformSDL2.OnWindowClose; } set { SystemPlatformSDL2.OnWindowClose = value; } }

	public delegate void OnWindowMovedDelegate(int _window, int _x, int _y);
	public static OnWindowMovedDelegate OnWindowMoved { get { return SystemPlatformSDL2.OnWindowMoved; } set { SystemPlatformSDL2.OnWindowMoved = value; } }

	public delegate void OnWindowFocusedChangeDelegate(int _window, bool isFocused);
	public static OnWindowFocusedChangeDelegate OnWindowFocusedChange { get { return SystemPlatformSDL2.OnWindowFocusedChange; } set { SystemPlatformSDL2.OnWindowFocusedChange = value; } }

    public delegate void OnWindowMouseHoverChangeDelegate(int _window, bool isHovering);

    public delegate void OnWindowDisplayChangedDelegate(int _window, int _displayId);
    public static OnWindowDisplayChangedDelegate OnWindowDisplayChanged { get { return SystemPlatformSDL2.OnWindowDisplayChanged; } set { SystemPlatformSDL2.OnWindowDisplayChanged = value; } }


    /// <summary>
    /// Fires when a window has changed state (minimized or, restored to a windowed state.)<br/>
    /// Does not fire when window is fullscreen'd, as that is just resizing of the window.
    /// </summary>
    public delegate void OnWindowStateChangeDelegate(int _window, WindowState newState);
	/// <summary>
	/// Forwards to the SystemPlatformSDL2 field in the same way as the other events; the note on
	/// the delegate above describes when it fires.
	/// </summary>
	public static OnWindowStateChangeDelegate OnWindowStateChange { get { return SystemPlatformSDL2.OnWindowStateChange; } set { SystemPlatformSDL2.OnWindowStateChange = value; } }

	public delegate void OnTextInputDelegate(int _window, int _timestamp, string _text);
	public static OnTextInputDelegate OnTextInput { get { return SystemPlatformSDL2.OnTextInput; } set { SystemPlatformSDL2.OnTextInput = value; } }
	
	/// <summary>
	/// _start is cursor position<br/>
	/// _length is current selection
	/// </summary>
	public delegate void OnIMETextInputDelegate(int _window, int _timestamp, string _text, int _start, int _length);
	/// <summary>
	/// The cursor position and selection length arrive as the _start and _length arguments,
	/// alongside the text being composed.
	/// </summary>
	public static OnIMETextInputDelegate OnIMETextInput { get { return SystemPlatformSDL2.OnIMETextInput; } set { SystemPlatformSDL2.OnIMETextInput = value; } }
	
	public delegate void OnDragDropDelegate(int window, OSDndEventArgs args);
	public static OnDragDropDelegate OnDragDrop { get { return SystemPlatformSDL2.OnDragDrop; } set { SystemPlatformSDL2.OnDragDrop = value; } }
	
	public delegate void OnAudioDeviceStateChangedDelegate(int _timestamp, bool _connectedDisconnected, string _deviceName, bool _isCapture);
	public static OnAudioDeviceStateChangedDelegate OnAudioDeviceStateChanged { get { return SystemPlatformSDL2.OnAudioDeviceStateChanged; } set { SystemPlatformSDL2.OnAudioDeviceStateChanged = value; } }
	
	/// <summary>
	/// Passes both arguments to SystemPlatformSDL2 without change, so any mapping that depends on
	/// isKeyEvent is decided there.
	/// </summary>
	public static Key GetKeyFromScancode(Scancode scancode, bool isKeyEvent)
	{
		return SystemPlatformSDL2.GetKeyFromScancode(scancode, isKeyEvent);
	}
	
	public static string GetKeyName(Key key)
	{
		return SystemPlatformSDL2.GetKeyName(key);
	}


	
	// Audio functions
	public static int GetNumAudioOutputs()
	{
		// Casts the AudioDeviceType.Output enum to int so that SystemPlatformSDL2 counts only
		// output devices.
		return SystemPlatformSDL2.GetNumAudioDevices((int)AudioDeviceType.Output);
	}
	
	public static string GetAudioOutputName(int id)
	{
		// Unlike the count call above, this passes id through with no device type attached.
		return SystemPlatformSDL2.GetAudioDeviceName(id);
	}
}

#pragma warning disable 0649 // Disable Unused Property Warning
/// <summary>
/// Describes one display: its global position, its size in pixels and its DPI on each axis. Being a
/// readonly record struct, it compares by value across all six fields and cannot be changed after
/// it is built.
/// </summary>
public readonly record struct DisplayInfoAndDPI(int GlobalX, int GlobalY, int Width, int Height, int DpiX, int DpiY);
#pragma warning restore 0649
