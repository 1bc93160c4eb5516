using System.Runtime.InteropServices;

namespace Core.CoreOS.System
{
	/// <summary>
	/// The operating system the program runs on. Windows is 0 and macOS 1, the numbers callers
	/// compare Platform.OSType with.
	/// </summary>
	public enum OSType
	{
		Windows = 0,
		MacOS = 1,
		Linux = 2,
	}

	/// <summary>
	/// Which operating system this is, found once from the runtime.
	/// </summary>
	public static class Platform
	{
		private static readonly OSType ms_osType = DetectOSType();

		public static OSType OSType => ms_osType;

		/// <summary>
		/// Short name used in macro prefixes and compiler configs: "win", "mac" or "linux".
		/// </summary>
		public static string OSTypeName
		{
			get
			{
				switch (OSType)
				{
					case OSType.MacOS: return "mac";
					case OSType.Linux: return "linux";
					default: return "win";
				}
			}
		}

		public static string OSTypeFullName
		{
			get
			{
				switch (OSType)
				{
					case OSType.MacOS: return "macOS";
					case OSType.Linux: return "Linux";
					default: return "Windows";
				}
			}
		}

		public static string OSVersionNumber => Environment.OSVersion.Version.ToString();

		public static IPlatformProvider PlatformProvider { get; } = new RuntimePlatformProvider();

		[DllImport("ntdll.dll", EntryPoint = "wine_get_version", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr wine_get_version();

		/// <summary>
		/// Returns "Wine" and its version when a Windows build runs under Wine, else null.
		/// </summary>
		public static string CheckIfRunningOnWINE()
		{
			if (OSType != OSType.Windows)
				return null;
			try
			{
				IntPtr version = wine_get_version();
				return version == IntPtr.Zero ? null : "Wine " + Marshal.PtrToStringAnsi(version);
			}
			catch (Exception)
			{
				// ntdll without wine_get_version: running natively
				return null;
			}
		}

		private static OSType DetectOSType()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				return OSType.Windows;
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
				return OSType.MacOS;
			return OSType.Linux;
		}

		private sealed class RuntimePlatformProvider : IPlatformProvider
		{
			public int OSType => (int)Platform.OSType;
			public string OSVersionNumber => Platform.OSVersionNumber;
			public string OSTypeName => Platform.OSTypeName;
			public string OSTypeFullName => Platform.OSTypeFullName;
		}
	}
}
