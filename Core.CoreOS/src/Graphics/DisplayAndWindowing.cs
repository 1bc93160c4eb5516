/*
 * Wraps SDL2 windowing, display, cursor, IME and icon calls behind a platform-neutral API.
 * WindowDetails holds an SDL2WindowDetails and reads the Window, Renderer and GLContext handles
 * through it on every access, while the window id is taken once at construction. Windowing's
 * static methods take a WindowDetails and mostly pass its Window handle on to SystemPlatformSDL2.
 * On macOS, reading and setting the window state goes through an NSWindow built from the Cocoa
 * handle in the SDL window info instead. Destroying a window calls the native destroy first and
 * then clears the wrapped handle.
 */
using System.Collections.Immutable;

using SDL2;

using Core.CoreOS.Library;
using Core.CoreOS.System;
using Core.CoreOS.System.MacOS;
using static Core.CoreOS.System.SystemPlatformSDL2;

namespace Core.CoreOS.Graphics;

#region Instance Management

//
// It is marked sealed to hopefully allows the compiler to hint at optimized code
// when used anywhere in client code.
//
public sealed class WindowDetails
{
    /// <summary>
    /// Read live from Details, so when DestroyWindow zeroes Details.Window, this property returns
    /// zero as well.
    /// </summary>
    public nint Window      => Details.Window;
    public uint WindowId    { get; }
    public nint Renderer    => Details.Renderer;
    public nint GLContext   => Details.GLContext;
    /// <summary>
    /// True only when an OpenGL context handle is present.
    /// </summary>
    public bool IsOpenGLWindow => GLContext != IntPtr.Zero;

    internal SDL2WindowDetails Details { get; }

    // this internal ctor is tricky because we want the WindowDetails object to know about
    // window details being streamed from unmanaged code; however its only ref to the
    // window itself is via the wrapped SDL2WindowDetails instance
    internal WindowDetails( SDL2WindowDetails details )
    {
        if (details == null)
            throw new ArgumentNullException( nameof(details));

        this.Details = details;
        // The id is taken once from the wrapped window, so Details must already hold a valid
        // Window; later changes to the handle do not refresh it.
        this.WindowId = SystemPlatformSDL2.GetWindowID( Window );
    }

    /// <summary>
    /// Only zeroes the handle in Details and releases nothing natively; WindowId keeps its old
    /// value.
    /// </summary>
    public void DestroyWindow()
    {
        Details.Window = IntPtr.Zero;
    }
}

public static class Windowing
{
    /// <summary>
    /// A shared slot for the main window; nothing here assigns it, including CreateWindow.
    /// </summary>
    public static WindowDetails PrimaryWindowDetails { get; set; }

    public static WindowDetails CreateWindow( string _title, int _x, int _y, int _width, int _height, WindowState initialState )
    {
        return new WindowDetails( SystemPlatformSDL2.CreateWindow( _title, _x, _y, _width, _height, initialState ) );
    }

    public static void DestroyWindow( WindowDetails _details )
    {
        // Runs before the handles are cleared, because the native destroy needs both Renderer and
        // Window.
        SystemPlatformSDL2.DestroyWindow( _details.Renderer, _details.Window );
        _details.DestroyWindow();
    }
    #endregion
    #region Geometry & Platform-specific concerns

    public static WindowState GetWindowState( WindowDetails details )
    {
        if (Platform.OSType == OSType.MacOS)
        {
            // on MacOS, SDL_GetWindowsFlags() can't deal with NSWindow fullscreen (as opposed to SDL_WINDOW_FULLSCREEN_DESKTOP being set)
            var window = new NSWindow( details.Details.wminfo.info.cocoa.window );
            // NSWindow's State reports native fullscreen, which SDL's flags miss on macOS.
            return window.State;
        }
        return SystemPlatformSDL2.GetWindowState( details.Window );
    }

    public static void SetWindowState( WindowDetails details, WindowState state )
    {
        // Minimizing skips the NSWindow path and goes through SDL even on macOS.
        if (Platform.OSType == OSType.MacOS && state != WindowState.Minimized)
        {
            // on MacOS, SDL_SetWindowFullscreen() can't deal with NSWindow fullscreen (as opposed to SDL_WINDOW_FULLSCREEN_DESKTOP being set)
            var window = new NSWindow( details.Details.wminfo.info.cocoa.window );
            window.State = state;
            return;
        }
        SystemPlatformSDL2.SetWindowState( details.Window, state );
    }

    public static void SetPosition( WindowDetails _details, int _x, int _y )
    {
        SystemPlatformSDL2.SetWindowPosition( _details.Window, _x, _y );
    }

    public static void GetPosition( WindowDetails details, out int x, out int y )
    {
        SystemPlatformSDL2.GetWindowPosition( details.Window, out x, out y );
    }

    public static void SetSize( WindowDetails _details, int _w, int _h )
    {
        SystemPlatformSDL2.SetWindowSize( _details.Window, _w, _h );
    }

    public static void SetMinimumSize( WindowDetails _details, int _w, int _h )
    {
        SystemPlatformSDL2.SetWindowMinimumSize( _details.Window, _w, _h );
    }

    public static void GetSize( WindowDetails details, out int w, out int h )
    {
        SystemPlatformSDL2.GetWindowSize( details.Window, out w, out h );
    }

    public static bool GetWindowVisible( WindowDetails details )
    {
        return SystemPlatformSDL2.GetWindowVisible( details.Window );
    }

    public static void SetWindowVisible( WindowDetails details, bool isShown )
    {
        SystemPlatformSDL2.SetWindowVisible( details.Window, isShown );
    }

    /// <summary>
    /// Gets k to convert from apparent to actual pixel size
    /// </summary>
    public static void GetWindowDisplayScalingFactors( WindowDetails details, out float pointsToPixelsScaleFactor, out int nativeDpiNormalizedTo96 )
    {
        // Only the horizontal DPI is used; the vertical value is discarded.
        SystemPlatformSDL2.GetWindowDPI( details.Window, out var horzDpi, out var _ );
        if (Platform.OSType == OSType.MacOS) 
        {
            // On macOS the factor is DPI over 96, so 192 DPI gives 2.0; on other platforms the
            // factor stays 1.0, and the DPI is passed through as an int in both cases.
            pointsToPixelsScaleFactor = horzDpi / 96.0f;
            nativeDpiNormalizedTo96   = (int)horzDpi;
        }
        else
        {
            pointsToPixelsScaleFactor = 1.0f;
            nativeDpiNormalizedTo96   = (int)horzDpi;
        }
    }

    public static void GetDisplaySize( WindowDetails details, out int width, out int height )
    {
        SystemPlatformSDL2.GetDisplaySize( details.Window, out width, out height );
    }

    public static void SetTitle( WindowDetails _details, string _title )
    {
        SystemPlatformSDL2.SetWindowTitle( _details.Window, _title );
    }

    public static void RaiseWindow( WindowDetails details )
    {
        SystemPlatformSDL2.RaiseWindow( details.Window );
    }

    #endregion
    #region Display Management

    /// <summary>
    /// Returns the first display in list order whose bounds contain the point, or null when none
    /// does. Left and top edges count as inside and right and bottom edges do not: a display at
    /// GlobalX 0 with width 1920 contains x = 1919 but not x = 1920.
    /// </summary>
    public static DisplayInfoAndDPI? GetDisplayInfoAndDPIFromPoint( int x, int y )
    {
        var list = SystemPlatformSDL2.GetDisplaysList();
        for (int i = 0; i < list.Length; i++)
        {
            var display = list[i];
            if (x >= display.GlobalX && 
                x <  display.GlobalX + display.Width && 
                y >= display.GlobalY && 
                y <  display.GlobalY + display.Height)
                return display;
        }

        return null;
    }

    public static ImmutableArray<DisplayInfoAndDPI> GetDisplaysList()
    {
        return SystemPlatformSDL2.GetDisplaysList();
    }

    #endregion
    #region Cursor Management

    // NOTE: s/b safe to cast this as 'readonly SDL_Cursor*'
    public static nint CreateCursor( byte[] colorData, int w, int h, int hotX, int hotY )
    {
        // Returns the native cursor handle from SystemPlatformSDL2; FreeCursor and SetCursor take
        // such a handle.
        return  SystemPlatformSDL2.CreateCursor( colorData, w, h, hotX, hotY );
    }

    public static void FreeCursor( nint cursor )
    {
        SystemPlatformSDL2.FreeCursor( cursor );
    }

    public static void SetCursor( nint cursor )
    {
        SystemPlatformSDL2.SetCursor( cursor );
    }

    /// <summary>
    /// Takes a raw window handle rather than a WindowDetails; the coordinates are relative to that
    /// window.
    /// </summary>
    public static void SetCursorPosition( nint relativeToWindow, int x, int y )
    {
        SystemPlatformSDL2.SetCursorPosition( relativeToWindow, x, y );
    }

    public static void GetScreenMousePosition( out int x, out int y )
    {
        SystemPlatformSDL2.GetScreenMousePosition( out x, out y );
    }

    public static void SetGlobalMouseCapture( bool enabled )
    {
        SystemPlatformSDL2.SetGlobalMouseCapture( enabled );
    }

    #endregion
    #region IME Management

    public static void SetIMECandidateWindowPosition( int x, int y, int lineHeight )
    {
        SystemPlatformSDL2.SetIMECandidateWindowPosition( x, y, lineHeight );
    }

    public static bool IsIMECandidateWindowOpen()
    {
        return SystemPlatformSDL2.IsIMECandidateWindowOpen();
    }

    /// <summary>
    /// Unlike the other methods, this calls SDL directly to clear the current composition.
    /// </summary>
    public static void DismissIME()
    {
        // send empty IME to dismiss candidate window (if user had opted to use IME via trackpad)
        SDL.SDL_ClearComposition();
    }
    #endregion
    #region App Icon Management

    // width s/b 128 and height s/b 128 at 96 dpi
    public static void SetIcon( nint window, byte[] imageBytes, int width, int height )
    {
        // Takes a raw window handle and the image bytes with their width and height, and passes
        // them unchanged to SystemPlatformSDL2.
        SystemPlatformSDL2.SetIcon( window, imageBytes, width, height );
    }
    #endregion
}
