using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Maps the native library names the code imports (Windows-style, as the libraries ship there) to
/// the names they have on this OS. FNADllMap calls Initialize for every assembly as it loads.
/// </summary>
public static class FNADllMapper
{
	private static readonly Dictionary<string, string> ms_linuxNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{ "SDL2",         "libSDL2-2.0.so.0" },
		{ "libc",         "libc.so.6" },
		{ "yyal.dll",     "libyyal.so" },
		{ "yoga.dll",     "libyoga.so" },
		{ "IDENativeLib", "libIDENativeLib.so" },
	};

	private static readonly Dictionary<string, string> ms_macNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{ "SDL2",         "libSDL2-2.0.0.dylib" },
		{ "libc",         "libc.dylib" },
		{ "yyal.dll",     "libyyal.dylib" },
		{ "yoga.dll",     "libyoga.dylib" },
		{ "IDENativeLib", "libIDENativeLib.dylib" },
	};

	/// <summary>
	/// Sets the resolver for the assembly's imports. An assembly that already has one, or a
	/// dynamic one, is left as it is.
	/// </summary>
	public static void Initialize(Assembly _assembly)
	{
		if (_assembly == null || _assembly.IsDynamic || RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			return;
		try
		{
			NativeLibrary.SetDllImportResolver(_assembly, Resolve);
		}
		catch (InvalidOperationException)
		{
			// a resolver is already set for this assembly
		}
	}

	/// <summary>
	/// The name a library has on this OS, or null when the name is not one that needs mapping.
	/// </summary>
	private static string MapLibraryName(string _libraryName)
	{
		var names = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? ms_macNames : ms_linuxNames;
		return names.TryGetValue(_libraryName, out string mapped) ? mapped : null;
	}

	private static IntPtr Resolve(string _libraryName, Assembly _assembly, DllImportSearchPath? _searchPath)
	{
		string mapped = MapLibraryName(_libraryName);
		if (mapped != null && NativeLibrary.TryLoad(mapped, _assembly, _searchPath, out IntPtr handle))
			return handle;
		// Zero lets the runtime look the name up the usual way.
		return IntPtr.Zero;
	}
}
