/*
 * Makes the server exit when the process that launched it goes away, choosing a strategy from the
 * OS platform reported at startup. On Windows it reads the parent's process id from the kernel and
 * subscribes to that process's exit event; on Unix and macOS a background thread polls the parent
 * id. On other platforms nothing is watched. Either path ends with Environment.Exit(0).
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GameMakerLanguageServer.Utility {
    static class ParentProcessMonitor {
        public static void Initialize() {
            IParentMonitor? platformSpecificMonitor = Environment.OSVersion.Platform switch {
                PlatformID.Win32S or PlatformID.Win32Windows or PlatformID.Win32NT or PlatformID.WinCE => new WindowsMonitor(),
                PlatformID.Unix or PlatformID.MacOSX => new UnixMonitor(),
                _ => null,
            };

            if (platformSpecificMonitor is null) {
                return;
            }

            platformSpecificMonitor.Initialize();
        }

        interface IParentMonitor {
            void Initialize();
        }

        sealed class WindowsMonitor : IParentMonitor {
            public void Initialize() {
                // Null when the query fails or the parent has already exited, in which case
                // nothing is watched.
                Process? parentProcess = ParentProcessUtilities.GetParentProcess();
                if (parentProcess is null) {
                    return;
                }

                // Exited only fires once raising events is switched on.
                parentProcess.EnableRaisingEvents = true;
                parentProcess.Exited += (_, _) => Environment.Exit(0);
            }

            /// <summary>
            /// Sequential layout lets the native call fill the fields in place; Marshal.SizeOf
            /// passes its size as the buffer length.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct ParentProcessUtilities {
                // These members must match PROCESS_BASIC_INFORMATION
                public nint Reserved1;
                public nint PebBaseAddress;
                public nint Reserved2_0;
                public nint Reserved2_1;
                public nint UniqueProcessId;
                public nint InheritedFromUniqueProcessId;

                [DllImport("ntdll.dll")]
                static extern int NtQueryInformationProcess(nint processHandle, int processInformationClass, ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

                /// Gets the parent process of the current process.
                public static Process? GetParentProcess() {
                    return GetParentProcess(Process.GetCurrentProcess().Handle);
                }

                /// Gets the parent process of specified process.
                static Process? GetParentProcess(nint handle) {
                    ParentProcessUtilities pbi = new();
                    // Information class 0 is ProcessBasicInformation; any nonzero NTSTATUS counts
                    // as failure.
                    int status = NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out _);
                    if (status != 0) {
                        return null;
                    }

                    try {
                        // GetProcessById throws when no process has that id, for example if the
                        // parent already exited, and that becomes null.
                        return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
                    }
                    catch {
                        return null;
                    }
                }
            }
        }

        sealed class UnixMonitor : IParentMonitor {
            [DllImport("libc")]
            static extern int getppid();

            public void Initialize() {
                // The kernel's parent-death signal follows the thread that started this process, not
                // the editor, so the editor's process id is watched instead: once the editor exits,
                // this process is handed to another parent and the server exits.
                int parent = getppid();
                // Background so the polling thread never keeps the process alive; the one-second
                // sleep means exit can lag the editor by about that long.
                new Thread(() => {
                    while (getppid() == parent) {
                        Thread.Sleep(1000);
                    }
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }
        }
    }
}
