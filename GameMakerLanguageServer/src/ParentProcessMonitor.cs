/*
 * Ends this server when the process that started it goes away. Initialize picks a Windows or Unix
 * monitor from the OS platform. The Windows monitor finds the parent through
 * NtQueryInformationProcess and exits when its Exited event fires. The Unix monitor asks the
 * kernel, through prctl, to signal this process when its parent dies.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GameMakerLanguageServer
{
    static class ParentProcessMonitor
    {
        public static void Initialize()
        {
            // Any platform not listed, such as Xbox or Other, maps to null.
            IParentMonitor parentMonitor = Environment.OSVersion.Platform switch
            {
                PlatformID.Win32S => new WindowsMonitor(),
                PlatformID.Win32Windows => new WindowsMonitor(),
                PlatformID.Win32NT => new WindowsMonitor(),
                PlatformID.WinCE => new WindowsMonitor(),
                PlatformID.Unix => new UnixMonitor(),
                PlatformID.MacOSX => new UnixMonitor(),
                _ => null
            };

            // With no monitor nothing is set up, and the server keeps running after its parent is
            // gone.
            parentMonitor?.Initialize();
        }

        #region Windows Native API
        /// <summary>
        /// The field order and sizes follow the Windows PROCESS_BASIC_INFORMATION layout, so the
        /// native call fills InheritedFromUniqueProcessId with the parent's process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ParentProcessUtilities
        {
            public nint Reserved1;
            public nint PebBaseAddress;
            public nint Reserved2_0;
            public nint Reserved2_1;
            public nint UniqueProcessId;
            public nint InheritedFromUniqueProcessId;

            [DllImport("ntdll.dll", PreserveSig = true)]
            private static extern int NtQueryInformationProcess(
                nint processHandle,
                int processInformationClass,
                ref ParentProcessUtilities processInformation,
                int processInformationLength,
                out int returnLength);

            public static Process GetParentProcess()
            {
                return GetParentProcess(Process.GetCurrentProcess().Handle);
            }

            private static Process GetParentProcess(nint handle)
            {
                var processInformation = new ParentProcessUtilities();
                // Information class 0 is ProcessBasicInformation. A nonzero NTSTATUS means the
                // query failed, and no parent is returned.
                var status = NtQueryInformationProcess(handle, 0, ref processInformation, Marshal.SizeOf(processInformation), out _);
                if (status != 0)
                    return null;

                try
                {
                    // GetProcessById throws if no process with that id is running, for example
                    // because the parent has already exited. That case also yields null.
                    return Process.GetProcessById(processInformation.InheritedFromUniqueProcessId.ToInt32());
                }
                catch
                {
                    return null;
                }
            }
        }
        #endregion

        private sealed class WindowsMonitor : IParentMonitor
        {
            public void Initialize()
            {
                var parentProcess = ParentProcessUtilities.GetParentProcess();
                if (parentProcess == null)
                    return;

                // Exited fires only once EnableRaisingEvents is set.
                parentProcess.EnableRaisingEvents = true;
                parentProcess.Exited += (_, _) =>
                {
                    // The server exits with code 0 as soon as the parent ends.
                    Environment.Exit(0);
                };
            }
        }

        #region Unix Native API
        private sealed class UnixMonitor : IParentMonitor
        {
            /// <summary>
            /// With PR_SET_PDEATHSIG the kernel sends the chosen signal, SIGHUP here, to this
            /// process when its parent dies.
            /// </summary>
            private const int PR_SET_PDEATHSIG = 1;
            private const int SIGHUP = 1;

            [DllImport("libc")]
            private static extern int prctl(int option, nint arg2, nint arg3, nint arg4, nint arg5);

            public void Initialize()
            {
                // The prctl result is discarded, so a failed call leaves the server unmonitored.
                _ = prctl(PR_SET_PDEATHSIG, SIGHUP, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
        }
        #endregion

        private interface IParentMonitor
        {
            void Initialize();
        }
    }
}
