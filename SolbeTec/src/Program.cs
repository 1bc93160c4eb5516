/*
 * Process entry point for the IDE on Windows, Linux and macOS. On Windows, Main may first relaunch
 * the process with .NET minidump environment variables set and then exit, leaving the child to
 * run. Otherwise it bootstraps SDL, captures the mouse position, prepares macro expansion and a
 * crash-dump PID marker, and configures TLS and code-page encodings; on Windows it also parses
 * --minidump and checks the font library. It then pins the current directory to the entry
 * assembly's folder, installs process-wide exception logging, wires the platform file dialogs and
 * the macOS menu and open-file delegate around IDE.Bootstrap, and runs IDE.Execute. On Windows it
 * finally shows the log on failure and releases the timer resolution.
 */
using System;
using System.Linq;

using Core.CoreOS.Graphics;
using System.IO;
using System.Diagnostics;
using SolbeTec;
using SolbeTec.Core.Utils;
using System.Reflection;
using System.Net;
using System.Text;
using System.Security;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Mac;
using SolbeTec.Utils;
using Core.CoreOS.System.MacOS;
using SolbeTec.KeyboardShortcuts;
using Core.CoreOS.Audio;
using Core.CoreOS.System;
using Platform = Core.CoreOS.System.Platform;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using ILog = SolbeTec.Core.Utils.ILog;
using Core.CoreOS.Input;

namespace SolbeTec
{    
    public class Program
    {
        enum MiniDumpType
        {
            kMinimal,
            kFull
        };
        /// <summary>
        /// Starts as kMinimal, the enum's zero value, and changes only through a --minidump
        /// argument on Windows.
        /// </summary>
        static MiniDumpType m_minidumpType;

        /// <summary>
        /// The .NET runtime replaces %p with the process ID, and Relaunch compares this file name
        /// against DOTNET_DbgMiniDumpName to detect that the dump environment is already set.
        /// </summary>
        const string kDumpFilename = "gmdump.%p.dmp";

#region Methods

        /// <summary>
        /// Win32 call that records a reason text against the given window while the system is
        /// shutting down, reached only through ShutdownBlockCreate.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShutdownBlockReasonCreate")]
        public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] string pwszReason);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShutdownBlockReasonDestroy")]
        public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

        /// <summary>
        /// Relaunch to enable minidumps on unhandled exceptions
        /// </summary>
        /// <returns>true if relaunched</returns>
        static bool Relaunch(string[] _args)
        {
            // Don't relaunch for the debugger
            if (Debugger.IsAttached)
            {
                return false;
            }

            // Relaunch only implemented on Windows
            if (Platform.OSType != OSType.Windows)
            {
                return false;
            }

            try
            {
                string dotnet_dbg_enabled = System.Environment.GetEnvironmentVariable("DOTNET_DbgEnableMiniDump");
                string dotnet_dbg_name = System.Environment.GetEnvironmentVariable("DOTNET_DbgMiniDumpName");
                string dotnet_dbg_type = System.Environment.GetEnvironmentVariable("DOTNET_DbgMiniDumpType");

                Console.WriteLine("DOTNET_DbgEnableMiniDump: {0}", dotnet_dbg_enabled);
                Console.WriteLine("DOTNET_DbgMiniDumpName: {0}", dotnet_dbg_name);
                Console.WriteLine("DOTNET_DbgMiniDumpType: {0}", dotnet_dbg_type);

                Console.WriteLine("StartArgs:{0}", String.Join(" ", _args));

                // If we've already relaunched we shouldn't recurse any further
                if (_args.FirstOrDefault(_arg => _arg == "--relaunch") != null)
                {
                    // The marker argument appended below stops a relaunched process from
                    // relaunching again.
                    Console.WriteLine("******** Already relaunched!");
                    return false;
                }

                // The dump environment is already set up
                if (Path.GetFileName(dotnet_dbg_name) == kDumpFilename)
                {
                    // Matches when this process was started with the dump name Relaunch sets
                    // below, so a dump-enabled process continues normally.
                    Console.WriteLine("******** Dump env is set!");

                    return false;
                }

                Console.WriteLine("Relaunching...");

                // Initialised here because Relaunch runs before Main's own call to
                // MacroExpansion.Initialise.
                MacroExpansion.Initialise();
                string dumps_path = Path.Combine(Path.Combine(MacroExpansion.Expand("${CommonApplicationData}"), "GameMakerStudio2"), "Dumps");
                string dumps_filename = Path.Combine(dumps_path, kDumpFilename);

                // Make anyway
                try
                {
                    // A failure to create the directory is only reported, and the relaunch
                    // continues with the dump path set.
                    Directory.CreateDirectory(dumps_path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to create Dumps directory:{0} {1}", dumps_path, ex.Message);
                }

                // Set before SpawnNewIDE so the values already exist when the new process is
                // created.
                Environment.SetEnvironmentVariable("DOTNET_DbgEnableMiniDump", "1");
                Environment.SetEnvironmentVariable("DOTNET_DbgMiniDumpName", dumps_filename);

                if (string.IsNullOrWhiteSpace(dotnet_dbg_type))
                {
                    // The dump type is defaulted only when none was set, so an existing choice is
                    // kept.
                    Environment.SetEnvironmentVariable("DOTNET_DbgMiniDumpType", "1");
                }

                // Attempt to prevent recursive relaunch
                _args = _args.Concat(new string[] { "--relaunch" }).ToArray();

                // Restart in a sub-process
                IDE.SpawnNewIDE(_args);
            }
            catch (Exception ex)
            {
                // Any failure falls back to running the IDE in this process without the dump
                // setup.
                Console.WriteLine("Relaunch exception: {0}", ex.ToString());
                return false;
            }
            // True tells Main to return at once, leaving the spawned process to run the IDE.
            return true;
        }

        static void CrashDumpInit()
        {
            // Linux doesn't do this as we must do it ourselves.
            if (Platform.OSType == OSType.Linux)
                return;

            try
            {
                // On Windows dumps go to the shared application-data folder that Relaunch uses.
                // Elsewhere the folder of DOTNET_DbgMiniDumpName is used, which is null when that
                // variable is unset.
                string dotnet_dbg_name = Environment.GetEnvironmentVariable("DOTNET_DbgMiniDumpName");

                string basePathForDumps;
                if (global::Core.CoreOS.System.Platform.OSType == OSType.Windows)
                {
                    basePathForDumps = Path.Combine(Path.Combine(MacroExpansion.Expand("${CommonApplicationData}"), "GameMakerStudio2"), "Dumps");
                }
                else
                {
                    basePathForDumps = Path.GetDirectoryName(dotnet_dbg_name);
                }

                // Process ID added to name by windows
                int pid = Process.GetCurrentProcess().Id;

                // A null or empty folder skips creation, and the marker is then written as a
                // relative dump_pid. That path resolves against the launch directory because Main
                // has not yet changed the current directory.
                if (!String.IsNullOrEmpty(basePathForDumps) && !Directory.Exists(basePathForDumps))
                {
                    Directory.CreateDirectory(basePathForDumps);
                }

                File.AppendAllText(Path.Combine(basePathForDumps ?? "", "dump_pid"), pid.ToString() + "\n");
            }
            catch (Exception ex)
            {
                Console.WriteLine("CrashDumpInit:Exception:{0}", ex.ToString());
            }
        }

        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void Main(string[] _main_args)
        {
            // We may need to restart to enable minidumps on unhandled exceptions on Windows
            if (Relaunch(_main_args))
            {
                return;
            }

            // Bootstrap SDL -- pass hint to clamp window, if appropriate
            IDE.BootstrapSDL2();

            // Need to get the mouse position -before- creating the IDE
            Windowing.GetScreenMousePosition(out int mouseX, out int mouseY);
            // Taken before any IDE window exists and later passed to IDE.Execute.
            ipoint startingMousePosition = new ipoint(mouseX, mouseY);

            // Macro expansion for every path on every OS
            MacroExpansion.Initialise();

            // Runs after MacroExpansion.Initialise because the Windows dump folder is built from
            // an expanded macro.
            CrashDumpInit();

            // OR-ing adds TLS 1.1 and 1.2 to whatever protocols are already enabled, without
            // removing any.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Need the default encoding loaded when using SystemBinaryReader classes that can read many input formats
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            Console.WriteLine("Starting......");

            if (global::Core.CoreOS.System.Platform.OSType == OSType.Windows)
            {
                // Requests send their body without first waiting for a 100-Continue reply.
                ServicePointManager.Expect100Continue = false;

                // Check for argument to be passed for minidump type and set it.
                for (int i = 0; i < _main_args.Length; i++)
                {
                    // Only the first --minidump argument with a value is used: --minidump=full
                    // gives kFull, and any other value gives kMinimal. A bare --minidump throws on
                    // _args[1], is reported, and is skipped.
                    string[] _args = _main_args[i].Split('=');
                    if (_args[0] == "--minidump")
                    {
                        try
                        {
                            m_minidumpType = (_args[1] == "full") ? MiniDumpType.kFull : MiniDumpType.kMinimal;
                        }
                        catch (IndexOutOfRangeException e)
                        {
                            Console.WriteLine("Incorrect minidump arguments provided, defaulting to minimal minidump format. \n" + e.ToString());
                            continue;
                        }
                        break;
                    }
                }

                TestInstall test_install = new TestInstall();

                // A failed font-library check ends startup before the IDE is bootstrapped.
                if (!test_install.CheckDLLs())
                {
                    Log.WriteLine(eLog.Critical, "Unable to verify the installation... ejecting...");
                    // Releases a 1 ms timer-resolution request, and the Win32 API expects the same
                    // value that timeBeginPeriod was given.
                    TestInstall.timeEndPeriod(1);

                    return;
                }
            }

            Assembly executingPath = Assembly.GetEntryAssembly();

            if (executingPath != null)
            {
                // CodeBase is a URI, so its directory keeps a file: prefix that is stripped below.
                string currentDir = Path.GetDirectoryName(executingPath.GetName().CodeBase);

                if(currentDir.StartsWith("file:\\"))
                {
                    // Removing the six characters of file:\ leaves a Windows path, for example
                    // file:\C:\App becomes C:\App.
                    currentDir = currentDir.Substring(6);
                }

                if(currentDir.StartsWith("file:/"))
                {
                    // Removing the five characters of file: keeps the leading slash, for example
                    // file:/Users/x/App becomes /Users/x/App.
                    currentDir = currentDir.Substring(5);
                }
                // From here on, relative paths resolve against the folder of the entry assembly.
                Environment.CurrentDirectory = currentDir;
            }

            //handle unobserved task exception
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += new EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>(
                delegate(Object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs eventArgs)
                {
                    // Marking the exception as observed stops the runtime from escalating it.
                    eventArgs.SetObserved();
                    eventArgs.Exception.Handle(delegate(Exception ex)
                    {
                        Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");
                        Log.WriteLine(eLog.Critical, "Unobserved Task Exception: {0}", ex.GetType());
                        Log.WriteLine(eLog.Critical, "Exception message: {0}", ex.Message);
                        Log.WriteLine(eLog.Critical, "Exception stack: {0}", ex.StackTrace);
                        Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");

                        // Returning true for every inner exception means Handle rethrows nothing.
                        return true;
                    });
                });
            
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
            delegate(Object sender, UnhandledExceptionEventArgs _args)
            {
                Exception ex = (Exception)_args.ExceptionObject;

                Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");
                Log.WriteLine(eLog.Critical, "Unhandled Exception: {0}", ex.GetType());
                Log.WriteLine(eLog.Critical, "Exception message: {0}", ex.Message);
                Log.WriteLine(eLog.Critical, "Exception stack: {0}", ex.StackTrace);

                if (ex.InnerException != null)
                {
                    Log.WriteLine(eLog.Critical, "----------------------------------------");
                    Log.WriteLine(eLog.Critical, "Inner Exception: {0}", ex.InnerException.GetType());
                    Log.WriteLine(eLog.Critical, "Inner Exception message: {0}", ex.InnerException.Message);
                    Log.WriteLine(eLog.Critical, "Inner Exception stack: {0}", ex.InnerException.StackTrace);
                }


                Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");

                // A non-terminating exception gets the IDE's warning dialog, and the process
                // carries on.
                if (!_args.IsTerminating)
                {
                    IDE.FatalErrorWarning(null, null, ex);
                    return;
                }

                // For a terminating exception the stack is written to a dump file and the
                // fatal_error command runs before the runtime ends the process.
                CrashReporter.WriteStackDumpFile(ex);

                SolbeTec.Plugins.Command.execute("fatal_error");

                // No crash dialog here any more as the crash is irrecoverable, and Windows will throw a message for us.
            });

            // File dialogs are chosen per platform before IDE.Bootstrap. On macOS, Cocoa.impl is
            // assigned ahead of the menu hookup and before any open-file message is converted with
            // Cocoa.FromNSString.
            switch (Platform.OSType)
            {
                case OSType.Windows:
                    global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = new FileAPI.OpenFileDialog_Windows();
                    global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog = new FileAPI.SaveFileDialog_Windows();
                    break;

                case OSType.Linux:
                    global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = new global::Core.CoreOS.FileAPI.OpenFileDialog_Linux();
                    global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog = new global::Core.CoreOS.FileAPI.SaveFileDialog_Linux();
                    break;

                case OSType.MacOS:
                    Cocoa.impl = new CocoaImplementation();
                    global::Core.CoreOS.FileAPI.NativeFileAPI.OpenFileDialog = new global::Core.CoreOS.FileAPI.OpenFileDialog_MacOS();
                    global::Core.CoreOS.FileAPI.NativeFileAPI.SaveFileDialog = new global::Core.CoreOS.FileAPI.SaveFileDialog_MacOS();
                    MacMenuManager manager = new MacMenuManager();
                    manager.HookupHandlers();
                    NSApplication.InitializeDefaultApplicationSettings();
                    break;
            }
            IDE.Bootstrap();

            if (Platform.OSType == OSType.MacOS)
            {
                // Installed after IDE.Bootstrap, and a file sent before the launch project opens
                // is queued on the splash screen by the delegate.
                MacAppDelegate.HookOpenFileHandler();
            }

            //Setup OS version number
            Version osIDEVersion = Environment.OSVersion.Version;
            // Joins all four version fields, for example 10.0.19045.0 for Major 10, Minor 0, Build
            // 19045 and Revision 0.
            IDE.OSVersionNumber = $"{osIDEVersion.Major}.{osIDEVersion.Minor}.{osIDEVersion.Build}.{osIDEVersion.Revision}";

            // Restart gets no platform hook here, only the shutdown-reason calls below, which do
            // nothing outside Windows.
            SystemRestart.PlatformRestart = null;
            SystemRestart.ShutdownReasonCreate = ShutdownBlockCreate;
            SystemRestart.ShutdownReasonDestroy = ShutdownBlockDestroy;

            // App, Run App
            if (!IDE.Execute(_main_args, startingMousePosition) && global::Core.CoreOS.System.Platform.OSType == OSType.Windows)
            {
                // Common Startup Exceptions
                try
                {
                    // On Windows a failed run writes the whole log to a temp file and points the
                    // user at it, and any failure while doing so is ignored.
                    TestInstall.DumpLog(Log.GetLog());
                }
                catch { }
            }

            if (global::Core.CoreOS.System.Platform.OSType == OSType.Windows)
            {
                TestInstall.timeEndPeriod(1);
            }
        }
        #endregion

        /// <summary>
        /// Show a system dialog stating that we are trying to get a command executed (a restart
        /// most likely) and that the current session must end.
        /// </summary>
        private static void ShutdownBlockCreate(string _reason)
        {
#pragma warning disable CA1416
            // The analyzer warning for the Windows-only import is suppressed, and the runtime OS
            // check limits the call to Windows.
            if ( global::Core.CoreOS.System.Platform.OSType == OSType.Windows ) {
                ShutdownBlockReasonCreate(global::Core.CoreOS.Graphics.Windowing.PrimaryWindowDetails.Window, _reason);
            }
#pragma warning restore
        }
        /// <summary>
        /// Destroy/Cancel the reason 'block' NOT the app block we may still have windows!
        /// </summary>
        private static void ShutdownBlockDestroy()
        {
#pragma warning disable CA1416
            if (global::Core.CoreOS.System.Platform.OSType == OSType.Windows)
            {
                ShutdownBlockReasonDestroy(global::Core.CoreOS.Graphics.Windowing.PrimaryWindowDetails.Window);
            }
#pragma warning restore
        }

        public class TestInstall
        {
            [DllImport("winmm.dll")]
            public static extern uint timeBeginPeriod(uint uMilliseconds);

            [DllImport("winmm.dll")]
            public static extern uint timeEndPeriod(uint uMilliseconds);

            [DllImport("kernel32.dll")]
            public static extern IntPtr LoadLibrary(string dllToLoad);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

            [DllImport("kernel32.dll")]
            public static extern bool FreeLibrary(IntPtr hModule);

            /// <summary>
            /// Combined with | as the MessageBox style to give an OK-only, system-modal box.
            /// </summary>
            public static int MB_OK = 0x00000000;
            public static int MB_SYSTEM_MODAL = 0x00001000;

            [DllImport("User32", EntryPoint = "MessageBox")]
            public static extern int MessageBox(int Hwnd, string text, string caption, int type);

            public bool CheckDLLs()
            {
                try
                {
                    // Test the Freetype interface
                    new SharpFont.Library().Dispose();
                    // Creating and disposing a SharpFont library loads the native FreeType
                    // library, so a missing runtime dependency shows up here as an exception.
                    return true;
                }
                catch (Exception e)
                {
                    //The following code is called when the library is available but fails to load
                    MessageBox(0, "GameMaker was unable to load its font support library.\n\nPlease ensure you installed the Visual C++ component https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist?view=msvc-170 and rebooted if you were asked to do so.\n\nSee https://help.example/articles/fresh-install for more information.\n\n" + e.Message , "Fatal Error", MB_OK | MB_SYSTEM_MODAL);
                }

                // Reached only after the error box has been shown.
                return false;
            }

            public static void DumpLog(string _logfile)
            {
                string tempFile;

                try
                {
                    // If no temp file can be created, the fixed name is used instead, which is
                    // relative to the current directory.
                    tempFile = System.IO.Path.GetTempFileName();
                }
                catch
                {
                    tempFile = "CAN_NOT_ALLOCATE_FILE";
                }

                try
                {
                    // On success the box shows the temp file's path, and if writing fails the log
                    // text itself goes into the box.
                    StreamWriter sw = System.IO.File.CreateText(tempFile);
                    sw.Write(_logfile);
                    sw.Close();
                    MessageBox(0, "Fatal Error\nPlease see LOG file for more details\n\n" + tempFile, "Fatal Error", MB_OK | MB_SYSTEM_MODAL);
                }
                catch (Exception)
                {
                    MessageBox(0, "Fatal Error: Can not create TEMP log file\n\n  '" + _logfile, "Fatal Error", MB_OK | MB_SYSTEM_MODAL);
                }
            }
        }
    }
}
