using System;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System;

/// <summary>
/// The desktop's error sound: the X keyboard bell on Linux (nothing where there is no display).
/// </summary>
public static class SystemErrorSound
{
    private const string Lib = "libX11.so.6";

    [DllImport(Lib, EntryPoint = "XOpenDisplay")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport(Lib, EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(IntPtr display);

    public static void Play()
    {
        if (!OperatingSystem.IsLinux())
            return;
        try
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero)
                return;
            SystemXLib.XkbBell(display, IntPtr.Zero, 0, IntPtr.Zero);
            XCloseDisplay(display);
        }
        catch (DllNotFoundException)
        {
        }
    }
}
