/*
 * Starts the IDE process. On Windows outside a debugger, unless already relaunched or already
 * pointed at the dump name, it first spawns a child copy with .NET crash-dump environment
 * variables set and returns, leaving the child marked with --relaunch to do the real work.
 * Otherwise it records the process id for crash dumps, configures networking and encodings, checks
 * the install on Windows, sets the working directory, installs global exception handlers, and
 * plugs in per-platform file dialogs and Cocoa hooks. It then bootstraps and runs the IDE, with
 * shutdown-block hooks and a Windows failure log dump wired around that run.
 */
#region using

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using Core.CoreOS.FileAPI.Interpreter;
using Core.CoreOS.Graphics.Windowing;
using Core.CoreOS.System;
using Core.CoreOS.System.MacOS;
using Core.CoreOS.Utilities;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Colors;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Mac;
using SolbeTec.Plugins;

#endregion

namespace SolbeTec {
    public partial class Program {
        #region MiniDumps on Windows and Mono

        /// <summary>
        /// Chosen from a --minidump=... argument in Main; full maps to kFull and anything else to
        /// kMinimal.
        /// </summary>
        private enum MiniDumpType {
            kMinimal = 0,
            kFull = 1,
        }

        private static MiniDumpType m_minidumpType;
        /// <summary>
        /// Relaunch compares only the file name against this, to tell whether the dump variables
        /// already point at it, which stops a second relaunch.
        /// </summary>
        private const string kDumpFilename = "gmdump.%p.dmp";

        #endregion

        #region Shutdown Block Reason on Windows (Win32 API)

        [DllImport("user32.dll")]
        public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] string pwszReason);

        [DllImport("user32.dll")]
        public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

        #endregion

        /// <summary>
        /// Returns true only when a child IDE was spawned, telling Main to return. A debugger, a
        /// non-Windows OS, an existing --relaunch argument, a dump name already set to
        /// kDumpFilename or any exception all return false, so this process carries on.
        /// </summary>
        private static bool Relaunch(string[] _args) {
            if (Debugger.IsAttached) {
                return false;
            }

            if (Platform.OSType != OSType.Windows) {
                return false;
            }

            // no action if dotnet crash dumps active
            try{
                var _dmp      = Environment.GetEnvironmentVariable("DOTNET_DbgEnableMiniDump");
                var _dmp_name = Environment.GetEnvironmentVariable("DOTNET_DbgMiniDumpName");
                var _dmp_type = Environment.GetEnvironmentVariable("DOTNET_DbgMiniDumpType");

                Console.WriteLine("DOTNET_DbgEnableMiniDump: {0}", _dmp);
                Console.WriteLine("DOTNET_DbgMiniDumpName: {0}", _dmp_name);
                Console.WriteLine("DOTNET_DbgMiniDumpType: {0}", _dmp_type);

                Console.WriteLine("StartArgs:{0}", String.Join(" ", _args));

                // The marker appended below is passed to the child, so when the child runs this
                // check it stops here instead of spawning again.
                if (_args.FirstOrDefault(_arg=>_arg=="--relaunch") != null){
                    Console.WriteLine("******** Already relaunched!");
                    return false;
                }

                if (Path.GetFileName(_dmp_name) == kDumpFilename){
                    Console.WriteLine("******** Dump env is set!");
                    return false;
                }

                Console.WriteLine("Relaunching...");

                MacroExpansion.Initialise();
                var _dir = Path.Combine(Path.Combine(MacroExpansion.Expand("${CommonApplicationData}"),"GameMakerStudio2-LTS"),"Dumps");
                var _path = Path.Combine(_dir, kDumpFilename);
                // create dump directory
                try{
                    // A failure here is only logged; the relaunch continues with the variables
                    // pointing into the missing directory.
                    Directory.CreateDirectory(_dir);
                }catch(Exception _e){
                    Console.WriteLine("Failed to create Dumps directory:{0} {1}",_dir, _e.Message);
                }

                // Set on this process's environment just before the spawn, so the child is
                // launched while they are in effect.
                Environment.SetEnvironmentVariable("DOTNET_DbgEnableMiniDump", "1");
                Environment.SetEnvironmentVariable("DOTNET_DbgMiniDumpName", _path);
                Environment.SetEnvironmentVariable("DOTNET_DbgMiniDumpType", "1");

                _args = _args.Concat(new string[] { "--relaunch" }).ToArray();
                IDE.SpawnNewIDE(_args);
            }catch(Exception _e){
                Console.WriteLine("Relaunch exception: {0}",_e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records this process id in a dump_pid file next to where crash dumps go, appending one
        /// line per launch to earlier ones. Linux is skipped entirely; any exception is printed and
        /// swallowed so startup goes on.
        /// </summary>
        private static void CrashDumpInit() {
            if (Platform.OSType == OSType.Linux)
                return;

            try{
                // select env name for Linux and macOS
                var _dmp_name = Environment.GetEnvironmentVariable("DOTNET_DbgMiniDumpName");
                // The COMPlus_ prefix is read as a fallback when the DOTNET_ name is empty or
                // blank.
                if (String.IsNullOrWhiteSpace(_dmp_name)){
                    _dmp_name = Environment.GetEnvironmentVariable("COMPlus_DbgMiniDumpName");
                }

                string _dir;
                if (Platform.OSType == OSType.Windows){
                    _dir = Path.Combine(Path.Combine(MacroExpansion.Expand("${CommonApplicationData}"),"GameMakerStudio2-LTS"),"Dumps");
                }else{
                    // On macOS the directory comes from the dump name. With neither variable set
                    // this is GetDirectoryName(null), which is null, and the pid file becomes a
                    // bare dump_pid in the current directory, which Main has not yet changed at
                    // this point.
                    _dir = Path.GetDirectoryName(_dmp_name);
                }

                var _pid_path = Path.Combine(_dir ?? "", "dump_pid");
                // get current process pid
                var _pid = Process.GetCurrentProcess().Id;

                // create directory if not exist
                if (!String.IsNullOrEmpty(_dir) && !Directory.Exists(_dir)){
                    Directory.CreateDirectory(_dir);
                }

                // write this process pid to dir
                File.AppendAllText(_pid_path, _pid + "\n");
            }catch(Exception _e){
                Console.WriteLine("CrashDumpInit:Exception:{0}",_e.ToString());
            }
        }

        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void Main(string[] _main_args) {
            // when running a production version, relaunch current executable as child process
            // passing minidump parameters so that a minidump is generated if there is a crash
            // whilst the IDE is running -- this also provides access to the complete console output
            // for a session
            if (Relaunch(_main_args)) {
                // The parent has handed the session to the spawned child and returns without
                // starting anything else.
                return;
            }
            MacroExpansion.Initialise();
            // MacroExpansion is initialised first because CrashDumpInit expands a macro on
            // Windows.
            CrashDumpInit();

            // The OR keeps whatever protocols were already enabled and adds TLS 1.1 and 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Registering the code-pages provider makes legacy code-page encodings available
            // through Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            Console.WriteLine("Starting......");
            if (Platform.OSType == OSType.Windows) {
                ServicePointManager.Expect100Continue = false;

                // look for minidump args
                for (var _i = 0; _i < _main_args.Length; ++_i) {
                    // With --minidump=full the type becomes kFull, and any other value gives
                    // kMinimal. A bare --minidump has no second part, so the index throws, the
                    // message is printed and scanning continues with the next argument; the first
                    // argument with a value ends the loop.
                    var _parts = _main_args[_i].Split('=');
                    if (_parts[0] == "--minidump") {
                        try {
                            m_minidumpType = (_parts[1] == "full") ? MiniDumpType.kFull : MiniDumpType.kMinimal;
                        }
                        catch (IndexOutOfRangeException _e){
                            Console.WriteLine("Incorrect minidump arguments provided, defaulting to minimal minidump format. \n" + _e.ToString());
                            continue;
                        }
                        break;
                    }
                }
            }

            //
            // Check DLLs - this should be done immediately
            //
            if (Platform.OSType == OSType.Windows) {
                TestInstall _testinstaller = new TestInstall();
                // On a failed check the timer resolution call is undone and Main returns before
                // any handler or IDE state is set up.
                if (!_testinstaller.CheckDLLs()) {
                    Log.WriteLine(eLog.Developer, "Unable to verify the installation... ejecting...");
                    TestInstall.timeEndPeriod(1);
                    return; // BAIL ! EJECT!!!
                }
            }


            // set the app's applications directory by default
            var entryAssembly = Assembly.GetEntryAssembly();

            if (entryAssembly != null) {
                // CodeBase is a URI, so the scheme prefix left after GetDirectoryName is stripped:
                // file:/Users/a becomes /Users/a, keeping the root slash, while file:\C:\App
                // becomes C:\App.
                var _location = Path.GetDirectoryName(entryAssembly.GetName().CodeBase);

                if (_location.StartsWith("file:\\")) _location = _location.Substring(6);
                if (_location.StartsWith("file:/")) _location  = _location.Substring(5);

                // Later relative paths resolve against the application directory instead of
                // wherever the process was started.
                Environment.CurrentDirectory = _location;
            }

            TaskScheduler.UnobservedTaskException += (sender, eventArgs) => {
                // SetObserved stops the exception from being escalated, and returning true from
                // Handle marks every inner exception as handled, so Handle does not rethrow.
                eventArgs.SetObserved();

                eventArgs.Exception.Handle((ex) => {
                    Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");
                    Log.WriteLine(eLog.Critical, "Unobserved Task Exception: {0}", ex.GetType());
                    Log.WriteLine(eLog.Critical, "Exception message: {0}", ex.Message);
                    Log.WriteLine(eLog.Critical, "Exception stack: {0}", ex.StackTrace);
                    Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");

                    IDE.FatalErrorWarning(null, null, false);
                    return true;
                });
            };

            AppDomain.CurrentDomain.UnhandledException += (sender, _args) => {
                Exception _e = (Exception) _args.ExceptionObject;

                Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");
                Log.WriteLine(eLog.Critical, "Unhandled Exception: {0}", _e.GetType());
                Log.WriteLine(eLog.Critical, "Exception message: {0}", _e.Message);
                Log.WriteLine(eLog.Critical, "Exception stack: {0}", _e.StackTrace);
                if (_e.InnerException != null) {
                    Log.WriteLine(eLog.Critical, "----------------------------------------");
                    Log.WriteLine(eLog.Critical, "Inner Exception: {0}", _e.InnerException.GetType());
                    Log.WriteLine(eLog.Critical, "Inner Exception message: {0}", _e.InnerException.Message);
                    Log.WriteLine(eLog.Critical, "Inner Exception stack: {0}", _e.InnerException.StackTrace);
                }

                Log.WriteLine(eLog.Critical, "--------------------------------------------------------------------------------");

                // A non-terminating exception only raises the fatal warning without waiting; a
                // terminating one runs the fatal_error command, as the runtime is about to end the
                // process.
                if (!_args.IsTerminating) {
                    //
                    // assume there's no wait method here because the
                    // thread may be running inside a locked section
                    // on the gui thread or yw thread
                    //
                    IDE.FatalErrorWarning(null, null, false);
                }
                else {
                    Command.execute("fatal_error");
                }
            };

            switch (Platform.OSType) {
                case OSType.Windows:
                    NativeFileAPI.OpenFileDialog = new OpenFileDialog_Windows();
                    NativeFileAPI.SaveFileDialog = new SaveFileDialog_Windows();
                    break;
                case OSType.Linux:
                    NativeFileAPI.OpenFileDialog = new OpenFileDialog_Linux();
                    NativeFileAPI.SaveFileDialog = new SaveFileDialog_Linux();
                    break;
                case OSType.MacOS:
                    // Cocoa.impl is assigned before the Mac dialogs and menu handlers are created,
                    // and MacAppDelegate later converts file names through Cocoa.
                    Cocoa.impl = new CocoaImplementation();
                    NativeFileAPI.OpenFileDialog = new OpenFileDialog_MacOS();
                    NativeFileAPI.SaveFileDialog = new SaveFileDialog_MacOS();

                    var _menu = new MacMenuManager();
                    _menu.HookupHandlers();

                    NSApplication.InitializeDefaultApplicationSettings();

                    break;
            }

            IDE.Bootstrap();

            if (Platform.OSType == OSType.MacOS) {
                MacAppDelegate.HookOpenFileHandler();
            }



            //Setup OS version number
            Version osIDEVersion = Environment.OSVersion.Version;
            // All four components are joined with dots, so a version of 10.0.19045.0 becomes the
            // string 10.0.19045.0.
            IDE.OSVersionNumber = $"{osIDEVersion.Major}.{osIDEVersion.Minor}.{osIDEVersion.Build}.{osIDEVersion.Revision}";

            // Restart and Shutdown - provide implementation for platform specified restart code
            SystemRestart.PlatformRestart                    = null; // for restarting IDE
            SystemRestart.ShutdownReasonCreate = ShutdownBlockCreate;
            SystemRestart.ShutdownReasonDestroy                       = ShutdownBlockDestroy;

            // ide execute... this will do ALL the work
            bool _ret = IDE.Execute(_main_args, 1024, 768);


            // Only a false result on Windows dumps the log to a temp file; any failure while doing
            // so is swallowed, so the timer cleanup below still runs.
            if (!_ret
                && Platform.OSType == OSType.Windows
            ){
                // gather log
                try {
                    TestInstall.DumpLog(Log.GetLog());
                }
                catch{}
            }

            if (Platform.OSType == OSType.Windows) {
                // Undoes the 1 ms timer resolution request on Windows, on this normal exit path as
                // on the failed install check.
                TestInstall.timeEndPeriod(1);
            }
        }

        /// <summary>
        /// Both wrappers pass the primary window handle to the Win32 shutdown-block calls on
        /// Windows and do nothing on other systems.
        /// </summary>
        private static void ShutdownBlockCreate(string _reason) {
            if (Platform.OSType == OSType.Windows) {
                ShutdownBlockReasonCreate(PrimaryWindowDetails.Window, _reason);
            }
        }
        private static void ShutdownBlockDestroy() {
            if (Platform.OSType == OSType.Windows) {
                ShutdownBlockReasonDestroy(PrimaryWindowDetails.Window);
            }
        }
        
        #region Win32 Test Install for GMs Classic
        //
        // Define timeBeginPeriod so that we can insist on a high timing resolution
        // it's probably a good idea to call this whether in test or regular mode
        // to insist on a clean timing resolution
        //
        public partial class TestInstall
        {
            public static int MB_OK = 0;
            /// <summary>
            /// MB_OK is zero, so MB_OK | MB_SYSTEM_MODAL in DumpLog equals 0x1000 and only the
            /// system-modal flag takes effect.
            /// </summary>
            public static int MB_SYSTEM_MODAL = 0x00001000;
	
            [DllImport("winmm.dll")]
            public static extern uint timeBeginPeriod(uint uMilliseconds);
	
            [DllImport("winmm.dll")]
            public static extern uint timeEndPeriod(uint uMilliseconds);

            // Required for Windows
            [DllImport("kernel32.dll")]
            public static extern IntPtr LoadLibrary(string dllToLoad);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

            [DllImport("kernel32.dll")]
            public static extern bool FreeLibrary(IntPtr hModule);

            [DllImport("User32")]
            //BEWARE: WINDOWS SPECIFIC END POINT
            public static extern int MessageBox(int Hwnd, string text, string caption, int type);

            // attempt to dump a log when the IDE fails - use a randomly named
            // Temp file
            public static void DumpLog(string _logfile)
            {
                // Path.GetTempFileName creates an empty temp file and returns its path. If it
                // throws, a fixed relative name is used, so the log is written into the current
                // directory instead.
                string _temp_file;
                try
                {
                    _temp_file = Path.GetTempFileName();
                }
                catch 
                {
                    _temp_file = "CAN_NOT_ALLOCATE_FILE";
                }
                // If creating or writing the file throws, the fallback message box shows the log
                // text itself after the error line, instead of a path.
                try
                {
                    //
                    //BEWARE: WINDOWS SPECIFIC END POINT
                    //
                    StreamWriter _logger = File.CreateText(_temp_file);
                    // The whole log text is written and the writer closed before the message box
                    // appears, so the file is complete when the user opens it.
                    _logger.Write(_logfile);
                    _logger.Close();
                    MessageBox(0, "Fatal Error\nPlease see LOG file for more details\n\n" + _temp_file, "Fatal Error", MB_OK | MB_SYSTEM_MODAL);
                }
                catch (Exception)
                {
                    //
                    //BEWARE: WINDOWS SPECIFIC END POINT
                    //
                    MessageBox(0, "Fatal Error: Can not create TEMP log file\n\n  '" + _logfile, "Fatal Error", MB_OK | MB_SYSTEM_MODAL);
                }
            }
        }
        #endregion // Misc testing stuff
    }
}
