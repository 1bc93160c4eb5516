using System;
using System.Linq;


namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// generic functions for various operating sytems
    /// </summary>
    public static class Platform
    {
        // constants
        public const string Windows = "win";
        public const string macOS = "mac";
        private const string Linux = "linux";

        // backing for OS property
        private static string m_osType = string.Empty;

      
        /// <summary>
        /// Cached after the first read; DetectPlatform runs only while the backing value is still
        /// empty.
        /// </summary>
        /// <summary>
        /// The same short name as OSType ("win", "mac" or "linux").
        /// </summary>
        public static string OSTypeName => OSType;

        public static string OSType
        {
            get
            {
                if ( string.IsNullOrEmpty(m_osType) )
                {
                    DetectPlatform();
                }

                return m_osType;
            }

            private set
            {
                m_osType = value;
            }
        }

        /// <summary>
        /// The values OSType takes, by name.
        /// </summary>
        public static class OSTypes
        {
            public const string Windows = Platform.Windows;
            public const string OSX = macOS;
            public const string Linux = Platform.Linux;
        }

        [System.Runtime.InteropServices.DllImport("ntdll.dll", EntryPoint = "wine_get_version")]
        static extern IntPtr wine_get_version();

        /// <summary>
        /// The WINE version when this Windows build runs under WINE, else an empty string.
        /// </summary>
        public static string CheckIfRunningOnWINE()
        {
            if (OSType != Windows)
                return string.Empty;
            try
            {
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(wine_get_version()) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int uname(IntPtr buf);

        private static void DetectPlatform()
        {
            PlatformID p = System.Environment.OSVersion.Platform;
            if ((p == PlatformID.MacOSX) )
            {
                OSType = macOS;
                return;
            }
             // Compared as raw numbers so the Unix values are caught whatever PlatformID names the
             // runtime defines.
             int pVal = (int)p;
            // are we unix platform ?
            if (pVal == 4 || pVal == 128)
            {
                // Mono can report macOS as Unix, so uname decides between mac and Linux.
                OSType = IsRunningOnMac() ? macOS : Linux;
                return;
            }

            OSType = Windows;
        }

        private static bool IsRunningOnMac()
        {
            IntPtr buf = IntPtr.Zero;
            try
            {
                // Generous buffer for the utsname struct, whose first field is the null-terminated
                // sysname read below.
                buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(8192);
                // This is a hacktastic way of getting sysname from uname () 
                if ((uname(buf) == 0) && (System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buf) == "Darwin"))
                    return true;
            }
            catch
            {
            }
            finally
            {
                // Freed on every path, including the early return true.
                if (buf != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
            }

            return false;
        }
    }
}
