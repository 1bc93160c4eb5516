/*
 * Runs SDL2 for the platform layer: Initialise starts video, events and, if possible, audio, and
 * Update must then be called each frame to drain SDL's queue and turn each event into a call on
 * one of the static delegates. CreateWindow pairs each SDL window with an FNA3D device sized to
 * it, and DestroyWindow releases both, device first. Two values persist between events: the list
 * of dropped files, built from a drop's begin event to its complete event, and the composing flag,
 * set by text-editing events, cleared by committed text and read by IsIMECandidateWindowOpen. The
 * remaining members are thin wrappers over SDL window, display, cursor, keyboard and audio calls.
 * Cursors and icons are built from ARGB byte arrays that stay pinned while SDL reads them.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;

using SDL2;

using Core.CoreOS.Graphics;
using Core.CoreOS.Input;

namespace Core.CoreOS.System;

/// <summary>
/// What the SDL2 layer holds for one window: the SDL window, the renderer device made for it, the
/// GL context (none with the renderer in use) and the native window info.
/// </summary>
internal sealed class SDL2WindowDetails
{
	public nint Window { get; set; }
	public nint Renderer { get; set; }
	public nint GLContext { get; set; }

	/// <summary>
	/// SDL_GetWindowWMInfo needs the version field filled first, which CreateWindow does with
	/// SDL_VERSION before the call.
	/// </summary>
	public SDL.SDL_SysWMinfo wminfo;
	/// <summary>
	/// Kept as a field because FNA3D_CreateDevice takes it by ref. It records the backbuffer size,
	/// format and window handle the device was made with.
	/// </summary>
	public FNA3D.FNA3D.FNA3D_PresentationParameters PresentationParameters;
}

/// <summary>
/// The SDL2 side of SystemPlatform and Windowing: windows, displays, cursors, IME, audio devices and
/// the event pump, which raises the SystemPlatform event delegates.
/// </summary>
public static class SystemPlatformSDL2
{
	// Event delegates, set through SystemPlatform's properties
	public static SystemPlatform.OnQuitDelegate OnQuit;
	public static SystemPlatform.OnMouseMotionDelegate OnMouseMotion;
	public static SystemPlatform.OnMouseButtonDownDelegate OnMouseButtonDown;
	public static SystemPlatform.OnMouseButtonUpDelegate OnMouseButtonUp;
	public static SystemPlatform.OnMouseWheelDelegate OnMouseWheel;
	public static SystemPlatform.OnMultiGestureDelegate OnMultiGesture;
	public static SystemPlatform.OnFingerDownDelegate OnFingerDown;
	public static SystemPlatform.OnFingerUpDelegate OnFingerUp;
	public static SystemPlatform.OnKeyboardDownDelegate OnKeyboardDown;
	public static SystemPlatform.OnKeyboardUpDelegate OnKeyboardUp;
	public static SystemPlatform.OnKeymapChangedDelegate OnKeymapChanged;
	public static SystemPlatform.OnWindowResizeDelegate OnWindowResize;
	public static SystemPlatform.OnWindowCloseDelegate OnWindowClose;
	public static SystemPlatform.OnWindowMovedDelegate OnWindowMoved;
	public static SystemPlatform.OnWindowFocusedChangeDelegate OnWindowFocusedChange;
	public static SystemPlatform.OnWindowDisplayChangedDelegate OnWindowDisplayChanged;
	public static SystemPlatform.OnWindowStateChangeDelegate OnWindowStateChange;
	public static SystemPlatform.OnTextInputDelegate OnTextInput;
	public static SystemPlatform.OnIMETextInputDelegate OnIMETextInput;
	public static SystemPlatform.OnDragDropDelegate OnDragDrop;
	public static SystemPlatform.OnAudioDeviceStateChangedDelegate OnAudioDeviceStateChanged;

	/// <summary>
	/// Used when the display index is negative, when SDL_GetDisplayDPI fails, or when it reports a
	/// DPI of zero or less.
	/// </summary>
	private const float DefaultDpi = 96.0f;

	// Files of the drag and drop under way, gathered until SDL says it is complete
	private static List<string> ms_dropFiles = null;
	// True while the IME shows a composition
	private static bool ms_imeComposing = false;

	#region Setup

	/// <summary>
	/// Must run before any other member. The IME hint asks SDL to hand the composition text to the
	/// program, which DispatchEvent forwards through OnIMETextInput.
	/// </summary>
	public static void Initialise()
	{
		SDL.SDL_SetHint(SDL.SDL_HINT_IME_INTERNAL_EDITING, "1");
		// Video and events are required, so a failure here throws with SDL's error text. Audio,
		// below, only logs.
		if (SDL.SDL_Init(SDL.SDL_INIT_VIDEO | SDL.SDL_INIT_EVENTS) != 0)
			throw new InvalidOperationException("SDL_Init failed: " + SDL.SDL_GetError());

		// No sound device is not fatal: the audio device list is then empty.
		if (SDL.SDL_InitSubSystem(SDL.SDL_INIT_AUDIO) != 0)
			SystemPlatform.Renderer_LogWarning?.Invoke("SDL audio unavailable: " + SDL.SDL_GetError());

		// All three drop events are enabled, so DispatchEvent sees the begin, file and complete
		// events it needs to collect a drop.
		SDL.SDL_EventState(SDL.SDL_EventType.SDL_DROPFILE, SDL.SDL_ENABLE);
		SDL.SDL_EventState(SDL.SDL_EventType.SDL_DROPBEGIN, SDL.SDL_ENABLE);
		SDL.SDL_EventState(SDL.SDL_EventType.SDL_DROPCOMPLETE, SDL.SDL_ENABLE);
		// Text input is on from the start, so TEXTINPUT and TEXTEDITING events arrive without any
		// call from the window code.
		SDL.SDL_StartTextInput();
	}

	public static void Shutdown()
	{
		// Only SDL is shut down here. FNA3D devices and windows are released per window through
		// DestroyWindow.
		SDL.SDL_Quit();
	}

	#endregion

	#region Event pump

	/// <summary>
	/// Drains every queued event before returning, so handlers run synchronously on the calling
	/// thread in SDL's order. An empty queue returns at once.
	/// </summary>
	public static void Update()
	{
		while (SDL.SDL_PollEvent(out SDL.SDL_Event e) != 0)
		{
			DispatchEvent(ref e);
		}
	}

	/// <summary>
	/// Event types with no case here are dropped. The method is unsafe because the text events
	/// carry fixed byte buffers that are read through pointers.
	/// </summary>
	private static unsafe void DispatchEvent(ref SDL.SDL_Event e)
	{
		switch (e.type)
		{
			case SDL.SDL_EventType.SDL_QUIT:
				OnQuit?.Invoke();
				break;

			case SDL.SDL_EventType.SDL_MOUSEMOTION:
				// Window IDs are SDL's uint IDs cast to int. GetWindowID gives the same number for
				// a window handle, so handlers can match events to windows.
				OnMouseMotion?.Invoke((int)e.motion.windowID, e.motion.x, e.motion.y);
				break;
			case SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN:
				OnMouseButtonDown?.Invoke((int)e.button.windowID, e.button.x, e.button.y, e.button.button);
				break;
			case SDL.SDL_EventType.SDL_MOUSEBUTTONUP:
				OnMouseButtonUp?.Invoke((int)e.button.windowID, e.button.x, e.button.y, e.button.button);
				break;
			case SDL.SDL_EventType.SDL_MOUSEWHEEL:
			{
				// Values of an inverted ("natural") wheel are flipped here, so handlers can ignore the direction.
				int flip = e.wheel.direction == (uint)SDL.SDL_MouseWheelDirection.SDL_MOUSEWHEEL_FLIPPED ? -1 : 1;
				// Example: with a flipped wheel and y = 1, the handler gets y = -1, and the raw
				// direction is still passed as its last argument.
				OnMouseWheel?.Invoke((int)e.wheel.windowID, e.wheel.x * flip, e.wheel.y * flip, (int)e.wheel.direction);
				break;
			}

			case SDL.SDL_EventType.SDL_MULTIGESTURE:
				OnMultiGesture?.Invoke(e.mgesture.x, e.mgesture.y, e.mgesture.dTheta, e.mgesture.dDist, e.mgesture.numFingers);
				break;
			case SDL.SDL_EventType.SDL_FINGERDOWN:
				// Finger events carry no touch position or id to their handlers.
				OnFingerDown?.Invoke();
				break;
			case SDL.SDL_EventType.SDL_FINGERUP:
				OnFingerUp?.Invoke();
				break;

			case SDL.SDL_EventType.SDL_KEYDOWN:
				// Modifier, scancode and keycode values are cast straight to the engine enums, so
				// those enums must use SDL's numeric values.
				OnKeyboardDown?.Invoke((int)e.key.windowID, (KeyModifiers)e.key.keysym.mod, (Scancode)e.key.keysym.scancode,
					(Key)e.key.keysym.sym, e.key.repeat != 0, e.key.keysym.unicode);
				break;
			case SDL.SDL_EventType.SDL_KEYUP:
				OnKeyboardUp?.Invoke((int)e.key.windowID, (KeyModifiers)e.key.keysym.mod, (Scancode)e.key.keysym.scancode,
					(Key)e.key.keysym.sym, e.key.repeat != 0, e.key.keysym.unicode);
				break;
			case SDL.SDL_EventType.SDL_KEYMAPCHANGED:
				OnKeymapChanged?.Invoke();
				break;

			case SDL.SDL_EventType.SDL_TEXTINPUT:
				// Committed text ends any composition, so the flag is cleared before handlers run.
				ms_imeComposing = false;
				// The buffer is pinned only for the Utf8 call, which copies the text into a
				// managed string.
				fixed (byte* text = e.text.text)
				{
					OnTextInput?.Invoke((int)e.text.windowID, (int)e.text.timestamp, Utf8(text, SDL.SDL_TEXTINPUTEVENT_TEXT_SIZE));
				}
				break;
			case SDL.SDL_EventType.SDL_TEXTEDITING:
				fixed (byte* text = e.edit.text)
				{
					string composition = Utf8(text, SDL.SDL_TEXTEDITINGEVENT_TEXT_SIZE);
					// Example: a composition "ni" sets the flag to true, and an empty composition,
					// sent when the IME finishes or cancels, sets it to false.
					ms_imeComposing = composition.Length > 0;
					OnIMETextInput?.Invoke((int)e.edit.windowID, (int)e.edit.timestamp, composition, e.edit.start, e.edit.length);
				}
				break;

			case SDL.SDL_EventType.SDL_WINDOWEVENT:
				DispatchWindowEvent(ref e.window);
				break;

			case SDL.SDL_EventType.SDL_DROPBEGIN:
				// Files arrive after the begin event, so the Enter event always carries an empty
				// array: RaiseDragDrop copies the list as it stands.
				ms_dropFiles = new List<string>();
				RaiseDragDrop((int)e.drop.windowID, eOSDndEventType.Enter, ms_dropFiles);
				break;
			case SDL.SDL_EventType.SDL_DROPFILE:
				// A file with no begin event before it still gets a list, so it is not lost.
				ms_dropFiles ??= new List<string>();
				// Passing true makes SDL2-CS free SDL's copy of the path after converting it.
				ms_dropFiles.Add(SDL.UTF8_ToManaged(e.drop.file, true));
				break;
			case SDL.SDL_EventType.SDL_DROPCOMPLETE:
				// A drop that ends with no files gives an empty array. The list is then cleared so
				// the next drop starts fresh.
				RaiseDragDrop((int)e.drop.windowID, eOSDndEventType.Drop, ms_dropFiles ?? new List<string>());
				ms_dropFiles = null;
				break;

			case SDL.SDL_EventType.SDL_AUDIODEVICEADDED:
			case SDL.SDL_EventType.SDL_AUDIODEVICEREMOVED:
			{
				// When a device is added, which is its index in SDL's device list, and the name
				// lookup uses that index together with the capture flag.
				bool added = e.type == SDL.SDL_EventType.SDL_AUDIODEVICEADDED;
				// A removed device is known by its id only; its name is gone with it.
				string name = added ? SDL.SDL_GetAudioDeviceName((int)e.adevice.which, e.adevice.iscapture) : null;
				// The last argument becomes true for recording devices and false for playback
				// devices.
				OnAudioDeviceStateChanged?.Invoke((int)e.adevice.timestamp, added, name, e.adevice.iscapture != 0);
				break;
			}
		}
	}

	private static void DispatchWindowEvent(ref SDL.SDL_WindowEvent w)
	{
		// data1 and data2 mean different things per event: width and height for a size change, x
		// and y for a move, and the display index for a display change.
		int window = (int)w.windowID;
		switch (w.windowEvent)
		{
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_SIZE_CHANGED:
				// SIZE_CHANGED is raised for every size change, including ones made through
				// SetWindowSize, not only those made by the user.
				OnWindowResize?.Invoke(window, w.data1, w.data2);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_CLOSE:
				OnWindowClose?.Invoke(window);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_MOVED:
				OnWindowMoved?.Invoke(window, w.data1, w.data2);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_FOCUS_GAINED:
				OnWindowFocusedChange?.Invoke(window, true);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_FOCUS_LOST:
				OnWindowFocusedChange?.Invoke(window, false);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_DISPLAY_CHANGED:
				OnWindowDisplayChanged?.Invoke(window, w.data1);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_MINIMIZED:
				OnWindowStateChange?.Invoke(window, WindowState.Minimized);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_MAXIMIZED:
				OnWindowStateChange?.Invoke(window, WindowState.Maximized);
				break;
			case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_RESTORED:
				// RESTORED covers leaving both the minimized and the maximized states, so both
				// report Normal.
				OnWindowStateChange?.Invoke(window, WindowState.Normal);
				break;
		}
	}

	private static void RaiseDragDrop(int window, eOSDndEventType type, List<string> files)
	{
		// With no handler there is nothing to do, so the mouse and window queries are skipped.
		if (OnDragDrop == null)
			return;
		// SDL gives no position with a drop: take the mouse's, relative to the window.
		SDL.SDL_GetGlobalMouseState(out int mx, out int my);
		// An unknown window ID gives a zero handle, and the position then stays in desktop
		// coordinates.
		nint sdlWindow = SDL.SDL_GetWindowFromID((uint)window);
		if (sdlWindow != IntPtr.Zero)
		{
			SDL.SDL_GetWindowPosition(sdlWindow, out int wx, out int wy);
			// Example: mouse at 500,300 on the desktop and window at 100,50 gives 400,250 inside
			// the window.
			mx -= wx;
			my -= wy;
		}
		// ToArray copies the files, so later changes to ms_dropFiles do not reach the event args.
		OnDragDrop(window, new OSDndEventArgs(type, mx, my, files.ToArray()));
	}

	/// <summary>
	/// Reads the bytes up to the first NUL. For example, bytes 'h','i',0 give "hi".
	/// </summary>
	private static unsafe string Utf8(byte* text, int maxLength)
	{
		int length = 0;
		// The scan stops at maxLength, so a buffer with no NUL is read to its end and no further.
		while (length < maxLength && text[length] != 0)
			length++;
		return Encoding.UTF8.GetString(text, length);
	}

	#endregion

	#region Keyboard

	/// <summary>
	/// The key the current keyboard layout puts at the scancode. Key and scancode values are SDL's,
	/// so the lookup is the same for key events and for labels.
	/// </summary>
	public static Key GetKeyFromScancode(Scancode scancode, bool isKeyEvent)
	{
		return (Key)SDL.SDL_GetKeyFromScancode((SDL.SDL_Scancode)scancode);
	}

	public static string GetKeyName(Key key)
	{
		return SDL.SDL_GetKeyName((SDL.SDL_Keycode)key);
	}

	#endregion

	#region Audio devices

	/// <summary>
	/// A non-zero isCapture counts recording devices, and zero counts playback devices.
	/// </summary>
	public static int GetNumAudioDevices(int isCapture)
	{
		return SDL.SDL_GetNumAudioDevices(isCapture);
	}

	public static string GetAudioDeviceName(int index)
	{
		// Always asks for playback devices, so index runs over the count from
		// GetNumAudioDevices(0).
		return SDL.SDL_GetAudioDeviceName(index, 0);
	}

	#endregion

	#region Windows

	public static uint GetWindowID(nint window)
	{
		// A zero handle gives 0 without calling SDL.
		return window == IntPtr.Zero ? 0 : SDL.SDL_GetWindowID(window);
	}

	internal static SDL2WindowDetails CreateWindow(string title, int x, int y, int width, int height, WindowState initialState)
	{
		// Every window is resizable and high-DPI aware. Normal adds no further flags.
		SDL.SDL_WindowFlags flags = SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE | SDL.SDL_WindowFlags.SDL_WINDOW_ALLOW_HIGHDPI;
		switch (initialState)
		{
			case WindowState.Minimized: flags |= SDL.SDL_WindowFlags.SDL_WINDOW_MINIMIZED; break;
			case WindowState.Maximized: flags |= SDL.SDL_WindowFlags.SDL_WINDOW_MAXIMIZED; break;
			// Desktop fullscreen keeps the desktop's display mode instead of switching modes.
			case WindowState.Fullscreen: flags |= SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN_DESKTOP; break;
		}

		nint window = SDL.SDL_CreateWindow(title, x, y, width, height, flags);
		if (window == IntPtr.Zero)
			throw new InvalidOperationException("SDL_CreateWindow failed: " + SDL.SDL_GetError());

		var details = new SDL2WindowDetails { Window = window };
		// SDL_GetWindowWMInfo fills wminfo only if its version was set first, so this order
		// matters.
		SDL.SDL_VERSION(out details.wminfo.version);
		SDL.SDL_GetWindowWMInfo(window, ref details.wminfo);

		SDL.SDL_GetWindowSize(window, out int w, out int h);
		// The backbuffer takes the size SDL actually gave the window, which can differ from the
		// request when the window starts maximized or fullscreen. VSync chooses between a present
		// interval of One and Immediate.
		details.PresentationParameters = new FNA3D.FNA3D.FNA3D_PresentationParameters
		{
			backBufferWidth = w,
			backBufferHeight = h,
			backBufferFormat = SystemPlatform.BackbufferFormat,
			multiSampleCount = 0,
			deviceWindowHandle = window,
			isFullScreen = 0,
			depthStencilFormat = FNA3D.DepthFormat.Depth24Stencil8,
			presentationInterval = SystemPlatform.VSync ? FNA3D.PresentInterval.One : FNA3D.PresentInterval.Immediate,
		};
		// The debug flag goes to FNA3D as a byte, 1 or 0.
		details.Renderer = FNA3D.FNA3D.FNA3D_CreateDevice(ref details.PresentationParameters, (byte)(SystemPlatform.DebugRenderer ? 1 : 0));
		return details;
	}

	public static void DestroyWindow(nint renderer, nint window)
	{
		// Either handle may be zero and is then skipped. The device is destroyed first, before the
		// window it draws into.
		if (renderer != IntPtr.Zero)
			FNA3D.FNA3D.FNA3D_DestroyDevice(renderer);
		if (window != IntPtr.Zero)
			SDL.SDL_DestroyWindow(window);
	}

	public static WindowState GetWindowState(nint window)
	{
		// The checks run in order: minimized before fullscreen, and fullscreen before maximized.
		// So a minimized fullscreen window reports Minimized.
		var flags = (SDL.SDL_WindowFlags)SDL.SDL_GetWindowFlags(window);
		if ((flags & SDL.SDL_WindowFlags.SDL_WINDOW_MINIMIZED) != 0)
			return WindowState.Minimized;
		// FULLSCREEN_DESKTOP includes the FULLSCREEN bit, so a window set to Fullscreen by
		// SetWindowState reads back as Fullscreen.
		if ((flags & SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN) != 0)
			return WindowState.Fullscreen;
		if ((flags & SDL.SDL_WindowFlags.SDL_WINDOW_MAXIMIZED) != 0)
			return WindowState.Maximized;
		return WindowState.Normal;
	}

	public static void SetWindowState(nint window, WindowState state)
	{
		switch (state)
		{
			case WindowState.Normal:
				// Fullscreen is cleared first so the window has its windowed frame again before it
				// is restored.
				SDL.SDL_SetWindowFullscreen(window, 0);
				SDL.SDL_RestoreWindow(window);
				break;
			case WindowState.Minimized:
				// Minimizing leaves the fullscreen flag alone, so a fullscreen window comes back
				// fullscreen.
				SDL.SDL_MinimizeWindow(window);
				break;
			case WindowState.Maximized:
				SDL.SDL_SetWindowFullscreen(window, 0);
				SDL.SDL_MaximizeWindow(window);
				break;
			case WindowState.Fullscreen:
				SDL.SDL_SetWindowFullscreen(window, (uint)SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN_DESKTOP);
				break;
		}
	}

	public static void SetWindowPosition(nint window, int x, int y)
	{
		SDL.SDL_SetWindowPosition(window, x, y);
	}

	public static void GetWindowPosition(nint window, out int x, out int y)
	{
		SDL.SDL_GetWindowPosition(window, out x, out y);
	}

	public static void SetWindowSize(nint window, int w, int h)
	{
		SDL.SDL_SetWindowSize(window, w, h);
	}

	public static void SetWindowMinimumSize(nint window, int w, int h)
	{
		SDL.SDL_SetWindowMinimumSize(window, w, h);
	}

	public static void GetWindowSize(nint window, out int w, out int h)
	{
		SDL.SDL_GetWindowSize(window, out w, out h);
	}

	public static bool GetWindowVisible(nint window)
	{
		// Reads only the SHOWN flag, so a window that is minimized but shown still counts as
		// visible.
		return (((SDL.SDL_WindowFlags)SDL.SDL_GetWindowFlags(window)) & SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN) != 0;
	}

	public static void SetWindowVisible(nint window, bool isShown)
	{
		if (isShown)
			SDL.SDL_ShowWindow(window);
		else
			SDL.SDL_HideWindow(window);
	}

	public static void SetWindowTitle(nint window, string title)
	{
		SDL.SDL_SetWindowTitle(window, title);
	}

	public static void RaiseWindow(nint window)
	{
		SDL.SDL_RaiseWindow(window);
	}

	/// <summary>
	/// DPI of the display the window is on; 96 where SDL cannot tell.
	/// </summary>
	public static void GetWindowDPI(nint window, out float horizontalDpi, out float verticalDpi)
	{
		// SDL_GetWindowDisplayIndex returns a negative index on failure, and GetDisplayDPI then
		// gives 96.
		GetDisplayDPI(SDL.SDL_GetWindowDisplayIndex(window), out horizontalDpi, out verticalDpi);
	}

	public static void GetDisplaySize(nint window, out int width, out int height)
	{
		width = 0;
		height = 0;
		// If SDL fails to get the bounds, the size stays 0 by 0.
		if (SDL.SDL_GetDisplayBounds(SDL.SDL_GetWindowDisplayIndex(window), out SDL.SDL_Rect bounds) == 0)
		{
			width = bounds.w;
			height = bounds.h;
		}
	}

	public static void SetIcon(nint window, byte[] imageBytes, int width, int height)
	{
		// The pixel array stays pinned until after the surface is freed, because the surface uses
		// the array's memory instead of its own copy.
		nint surface = CreateSurface(imageBytes, width, height, out GCHandle pin);
		try
		{
			if (surface != IntPtr.Zero)
			{
				// SDL keeps its own copy of the icon, so the surface can be freed right away.
				SDL.SDL_SetWindowIcon(window, surface);
				SDL.SDL_FreeSurface(surface);
			}
		}
		finally
		{
			pin.Free();
		}
	}

	#endregion

	#region Displays

	public static ImmutableArray<DisplayInfoAndDPI> GetDisplaysList()
	{
		// A negative count, which SDL returns on error, gives capacity 0 and skips the loop, so
		// the list comes back empty.
		int count = SDL.SDL_GetNumVideoDisplays();
		var builder = ImmutableArray.CreateBuilder<DisplayInfoAndDPI>(Math.Max(count, 0));
		for (int i = 0; i < count; i++)
		{
			// Displays whose bounds cannot be read are left out, so a list index may not equal the
			// SDL display index.
			if (SDL.SDL_GetDisplayBounds(i, out SDL.SDL_Rect bounds) != 0)
				continue;
			GetDisplayDPI(i, out float hdpi, out float vdpi);
			// DPI is truncated to an int. For example, 141.7 becomes 141.
			builder.Add(new DisplayInfoAndDPI(bounds.x, bounds.y, bounds.w, bounds.h, (int)hdpi, (int)vdpi));
		}
		return builder.ToImmutable();
	}

	private static void GetDisplayDPI(int displayIndex, out float horizontalDpi, out float verticalDpi)
	{
		// A negative index short-circuits past SDL. Any SDL values left by a failed or
		// non-positive result are overwritten with the default.
		if (displayIndex < 0 || SDL.SDL_GetDisplayDPI(displayIndex, out _, out horizontalDpi, out verticalDpi) != 0
			|| horizontalDpi <= 0 || verticalDpi <= 0)
		{
			horizontalDpi = DefaultDpi;
			verticalDpi = DefaultDpi;
		}
	}

	#endregion

	#region Cursors

	public static nint CreateSystemCursor(SDL.SDL_SystemCursor systemCursor)
	{
		return SDL.SDL_CreateSystemCursor(systemCursor);
	}

	/// <summary>
	/// A colour cursor from 32-bit ARGB pixels, width * height * 4 bytes.
	/// </summary>
	public static nint CreateCursor(byte[] colorData, int w, int h, int hotX, int hotY)
	{
		// The array must hold w * h * 4 bytes. For example, a 32 by 32 cursor needs 4096.
		nint surface = CreateSurface(colorData, w, h, out GCHandle pin);
		try
		{
			if (surface == IntPtr.Zero)
				return IntPtr.Zero;
			// The cursor keeps its own pixels, so the surface is freed at once. A zero result from
			// SDL is returned as it stands.
			nint cursor = SDL.SDL_CreateColorCursor(surface, hotX, hotY);
			SDL.SDL_FreeSurface(surface);
			return cursor;
		}
		finally
		{
			pin.Free();
		}
	}

	public static void FreeCursor(nint cursor)
	{
		if (cursor != IntPtr.Zero)
			SDL.SDL_FreeCursor(cursor);
	}

	public static void SetCursor(nint cursor)
	{
		// SDL does not take ownership of the cursor, so the caller releases it with FreeCursor
		// once it is no longer set.
		SDL.SDL_SetCursor(cursor);
	}

	/// <summary>
	/// Moves the mouse to x, y within the window, or on the desktop when no window is given.
	/// </summary>
	public static void SetCursorPosition(nint relativeToWindow, int x, int y)
	{
		if (relativeToWindow != IntPtr.Zero)
			SDL.SDL_WarpMouseInWindow(relativeToWindow, x, y);
		else
			SDL.SDL_WarpMouseGlobal(x, y);
	}

	public static void GetScreenMousePosition(out int x, out int y)
	{
		SDL.SDL_GetGlobalMouseState(out x, out y);
	}

	public static void SetGlobalMouseCapture(bool enabled)
	{
		// While capture is on, mouse events keep arriving when the pointer leaves the window, such
		// as during a drag.
		SDL.SDL_CaptureMouse(enabled ? SDL.SDL_bool.SDL_TRUE : SDL.SDL_bool.SDL_FALSE);
	}

	private static nint CreateSurface(byte[] argbData, int w, int h, out GCHandle pin)
	{
		// The handle is returned through out so the caller can free it in a finally, even when SDL
		// fails and the surface is zero. The pitch is w * 4 bytes; for example, 16 pixels wide
		// gives 64 bytes per row.
		pin = GCHandle.Alloc(argbData, GCHandleType.Pinned);
		return SDL.SDL_CreateRGBSurfaceWithFormatFrom(pin.AddrOfPinnedObject(), w, h, 32, w * 4, SDL.SDL_PIXELFORMAT_ARGB8888);
	}

	#endregion

	#region IME

	/// <summary>
	/// Puts the IME candidate window below a text line whose top left is x, y.
	/// </summary>
	public static void SetIMECandidateWindowPosition(int x, int y, int lineHeight)
	{
		// A one-pixel-wide rectangle the height of the text line, so SDL places the candidate
		// window under the line at x.
		var rect = new SDL.SDL_Rect { x = x, y = y, w = 1, h = lineHeight };
		SDL.SDL_SetTextInputRect(ref rect);
	}

	public static bool IsIMECandidateWindowOpen()
	{
		// Reflects only the text events Update has dispatched so far, not the IME's live state.
		return ms_imeComposing;
	}

	#endregion
}
