/*
 * Declares P/Invoke bindings for a few libX11 calls, plus the XClassHint layout that XSetClassHint
 * reads.
 */
using System;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System;

public struct XClassHint
{
    public IntPtr res_name;
    public IntPtr res_class;
}

public static class SystemXLib
{
    private const string Lib = "libX11.so.6";

    /// <summary>
    /// cls points to an XClassHint whose two fields are C strings.
    /// </summary>
    [DllImport(Lib, EntryPoint = "XSetClassHint")]
    public static extern void XSetClassHint(IntPtr display, IntPtr window, IntPtr cls);

    [DllImport(Lib, EntryPoint = "XkbBell")]
    public static extern void XkbBell(IntPtr display, IntPtr window, int percent, IntPtr name);

    [DllImport(Lib, EntryPoint = "XFree")]
    public static extern void XFree(IntPtr data);
}
