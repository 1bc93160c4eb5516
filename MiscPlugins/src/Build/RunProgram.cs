/*
 * Drives the IDE's run command. It saves the project and writes per-platform macros, preferences
 * and target options, then hands a key/value environment to Common's build-file writers, whose
 * completion callback RunComplete reports success or failure to the console. Initialise is the
 * entry point: it reads a debug or rerun flag from the module parameters and consults a static
 * BuildState that every instance shares. When a run is already going, it asks whether to stop
 * first, and Tick then walks RESTARTING, RESTARTING_STOPPING and RESTARTING_DO_RESTART to issue
 * stop_program and re-issue run_program with the saved parameters. RunTheProgram validates the
 * project, records last-run details for CanReRun and dispatches on the target platform to one Run
 * method per platform.
 */
#region	Using Statements

using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;
using SolbeTec.GMDebug;

using Core.CoreOS.System;

using global::CorePlugins.Attributes;


#endregion	Using Statements



namespace SolbeTec.Plugins.MiscPlugins.Build
{
  [global::CorePlugins.Attributes.Module("Run Program", "Run the last deployed program")]
  class RunProgram : IProvideIDE, IDisposable, IShortcutContext
  {
    /// <summary>
    /// Console lines written by RunComplete and RunTheProgram; wherever RUN_FAILED is written,
    /// RUN_FAILED_MORE_INFO follows it on the next line.
    /// </summary>
    public const string RUN_FAILED = "FAILED: Run Program Complete";
    public const string RUN_FAILED_MORE_INFO = "For the details of why this build failed, please review the whole log above and also see your Compile Errors window.";
    public const string RUN_COMPLETE = "SUCCESS: Run Program Complete";
    /// <summary>
    /// Written only by RunWindows when the incremental save fails, in place of the RUN_FAILED pair.
    /// </summary>
    public const string RUN_FAILED_SAVE = "FAILED: Run Program Complete - project failed to save";
    private ModulePackage m_ide;
    /// <summary>
    /// Set from the first module parameter in Initialise; since that single string is compared
    /// against both words, at most one of m_debug and m_rerun is true.
    /// </summary>
    bool m_debug;
    bool m_rerun;
    public ModulePackage Package
    {
      get { return m_ide; }
    }

    /// <summary>
    /// IDLE and RUNNING track a normal run; DIALOG_BOX covers the open stop-before-run question;
    /// the three RESTARTING states carry a confirmed stop-then-rerun through Tick, RunComplete and
    /// the Mac stop callback.
    /// </summary>
    enum BuildState
    {
      IDLE,
      RUNNING,
      DIALOG_BOX,
      RESTARTING,
      RESTARTING_STOPPING,
      RESTARTING_DO_RESTART
    };

    /// <summary>
    /// Device names from the previous iOS and tvOS runs, shared by all instances.
    /// </summary>
    static string           m_ios_last_target = "";
    static string           m_tvos_last_target = "";
    /// <summary>
    /// True while the remote Mac stop build is in progress; Tick will not relaunch from
    /// RESTARTING_DO_RESTART until it clears.
    /// </summary>
    static bool             isRemoteMacStopping = false;
    /// <summary>
    /// Static so RunComplete or the Windows save-failure path can close a stop-first dialog opened
    /// through another instance's Initialise.
    /// </summary>
    static ConfirmDialog    m_stopFirstDialog = null;
    /// <summary>
    /// Module parameters captured when the user confirms stop-before-run, replayed by Tick as the
    /// run_program arguments.
    /// </summary>
    static object[]         m_runAfterStopParams = null;

    /// <summary>
    /// After a successful save, writes macros, Android preferences and target options, then emits
    /// the Android Run build; it is the only platform here with a .droid output and a useShaders
    /// key.
    /// </summary>
    internal void RunAndroid(string runtime)
    {
      // SaveProjectIncremental reports through this callback, so every build input is written only
      // once the save result is known.
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          // On a failed save nothing is written and no build starts; m_state and BuildActive are
          // left as RunTheProgram set them.
          return;
        }

        Common.WriteMacros();
        Preferences.WriteAndroidPreferences();
        Common.WriteAndroidTargetOptions(runtime);

        string target_mask = string.Format("/m=android {0}", Targets.TargetMask[TargetManager.Platform]);

        var platformOptions = Common.GetPlatformOptions<GMAndroidOptions>();
        // Missing platform options end the run here: the module deactivates and BuildActive goes
        // back to Nothing, which Initialise requires before it will start another run.
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        // Output path is DestFolder(runtime) joined with ProjectName plus .droid, passed through
        // ToLiteral before being stored.
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".droid"));
        // bool.ToString gives "True" or "False", whereas useShaders below uses upper-case "TRUE"
        // or "FALSE".
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();
        // If the project has any shaders it might be propagated to the VM too.
        defaultEnvironment["useShaders"]              = ProjectInfo.Current.GetResources(ContainerSorting.OfType<GMShader>, true).Any() ? "TRUE" : "FALSE";
        // RunComplete is the completion callback and is what returns the module to IDLE and prints
        // the result line.
        Common.WriteToBuildFile(defaultEnvironment, "Android Run", RunComplete, true);

      });
    }
    
    /// <summary>
    /// Takes the debug flag straight from Params[0] rather than m_debug, and attaches
    /// ParseOutputChannel to console writes for the build's duration; OnRunComplete detaches it
    /// before delegating to RunComplete.
    /// </summary>
    internal void RunCronus(string runtime)
    {
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        bool debug = false;
        if (m_ide.Params.Length != 0 && m_ide.Params[0] is string)
        {
          if ("debug" == (m_ide.Params[0] as string))
          {
            debug = true;
          }
        }
        Common.WriteMacros();
        Preferences.WriteCronusPreferences();

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["debug"] = debug.ToString();

        StudioConsole.OnWrite.DoEveryTime(ParseOutputChannel);
        Common.WriteToBuildFile(defaultEnvironment, "cronus Run", OnRunComplete, true);
      });
    }
    
    /// <summary>
    /// Same save, options check and environment pattern as the other platforms; target options are
    /// written with an empty second argument and the output is named ProjectName.win.
    /// </summary>
    internal void RunHTML5(string runtime)
    {
      SolbeTec.IDE.SaveProjectIncremental((bool _result) =>
      {
        if (_result == false)
        {
          return;
        }

        var platformOptions = Common.GetPlatformOptions<GMHtml5Options>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }
  
        Common.WriteMacros();

        Common.WriteTargetOptions(runtime, "");

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "HTML5 Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Writes its own iOS target options and preferences, and adds targetDevice from the ios device
    /// manager's current selection alongside lastTargetDevice.
    /// </summary>
    internal void RunIOS(string runtime)
    {
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMiOSOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Common.WriteiOSTargetOptions(runtime);

        Preferences.WriteiOSPreferences();

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        // targetFile is a single-space literal, as in the Mac and tvOS runs.
        defaultEnvironment["targetFile"]              = Common.ToLiteral(" ");
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();
        defaultEnvironment["targetDevice"]            = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName);
        // Sends the device used on the previous iOS run. The field is updated after
        // the build file is written, so this run still sends the old name.
        defaultEnvironment["lastTargetDevice"]        = Common.ToLiteral(m_ios_last_target);

        Common.WriteToBuildFile(defaultEnvironment, "iOS Run", RunComplete, true);
        m_ios_last_target = DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName;
      });
    }

    /// <summary>
    /// Writes macros, target options and two preference sets, then emits the Linux Run build named
    /// ProjectName.win.
    /// </summary>
    internal void RunLinux(string runtime) 
    { 
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMLinuxOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }
  
        Common.WriteMacros();
        Common.WriteTargetOptions(runtime, "");
        
        Preferences.WriteSteamPreferences();
        Preferences.WriteLinuxPreferences();

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "Linux Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Besides emitting Mac Run, prepares StopProgram for a later stop_program: either a remote
    /// stop hook or the app name, depending on the IDE's own OS.
    /// </summary>
    internal void RunMac(string runtime) 
    { 
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMMacOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();

        Common.WriteTargetOptions(runtime, "");
      
        Preferences.WriteMacPreferences();

        Preferences.WriteSteamPreferences();

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["targetFile"]              = Common.ToLiteral(" ");
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();

        // When the IDE is not running on macOS, stopping needs its own remote build, so a
        // StopRemoteAction is installed; RunComplete checks for this hook when a restart is
        // pending.
        if (global::Core.CoreOS.System.Platform.OSType != eOSType.MacOS)
        {
          StopProgram.StopRemoteAction = (CmdProcess.OnCmdCompletion _oncomplete) =>
          {
            // Raised before the IDE.Exiting check, so Tick holds back any RESTARTING_DO_RESTART
            // relaunch while it is true.
            isRemoteMacStopping = true;
            if (IDE.Exiting)
            {
              return;
            }
            Common.WriteMacros();
            // The stop uses a fresh default environment rather than the run's. On completion it
            // forwards the exit code, clears the flag and, if a restart is waiting, moves to
            // RESTARTING_DO_RESTART, the step RunComplete leaves to this callback whenever
            // StopRemoteAction is set.
            Common.WriteToBuildFile(Common.CreateDefaultEnvironment(runtime), "Mac Stop", (int _exitCode) =>
            {
              _oncomplete(_exitCode);
              isRemoteMacStopping = false;
              if (m_state == BuildState.RESTARTING_STOPPING)
              {
                m_state = BuildState.RESTARTING_DO_RESTART;
              }
            }, true);
          };
        }
        else
        {
          // On macOS no remote hook is used; StopProgram instead receives the project name
          // expanded from the macro.
          StopProgram.MacYYCAppName = MacroExpansion.Expand("${project_name}");
        }

        Common.WriteToBuildFile(defaultEnvironment, "Mac Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Handles two paths: the Cronus runtime goes through WriteToCronusBuildFile with a hand-built
    /// environment, and any other runtime uses the standard TormeVia Run build.
    /// </summary>
    internal void RunTormeVia(string runtime) 
    { 
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMTormeViaOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Preferences.WriteTormeViaPreferences();

        Common.WriteTargetOptions(runtime, "");

        if (runtime == "Cronus") 
        {
          bool debug = Preferences.cronus_platform_preferences.cronus_compiler_buildtype == "Debug";
          string osx_toolchain = Preferences.cronus_platform_preferences.cronus_toolchain_path;
          string binary_prefix = RalvoVel.Combine(osx_toolchain, debug ? "Debug" : "Release", "bin");

          string emcc = RalvoVel.Combine(Preferences.tormevia_preferences.sdk_dir, "emcc.bat");
          
          // Built from scratch rather than from CreateDefaultEnvironment, so only these keys plus
          // gmc_args reach WriteToCronusBuildFile.
          Dictionary<string, string> defaultEnvironment = new Dictionary<string, string> 
          {
            ["verbose"]          = Common.Verbose,
            ["debug"]            = m_debug.ToString(),
            ["rerun"]            = m_rerun.ToString(),
            ["target-triple"]    = "wasm32-unknown-emscripten",
            ["args"]             = $"-emcc={emcc}"
          };

          string shell_file = $"-wasm-shell-file={RalvoVel.Combine(binary_prefix, "targets", "wasm", "wasm_shell.html")}";
          string jslib      = $"-jslib={RalvoVel.Combine(binary_prefix, "targets", "wasm", "javascript")}";
          string emcc_arg   = $"-emcc={emcc}";
          string natvis     = $"-natvis={RalvoVel.Combine(binary_prefix, "gmc.natvis")}";
          // The interpolated string opens with a literal $ and quote, yielding text of the form
          // $"-gmc-args=-wasm-shell-file=… -jslib=… -emcc=… -natvis=…" with the four flags
          // separated by spaces.
          defaultEnvironment["gmc_args"]  = $"$\"-gmc-args={shell_file} {jslib} {emcc_arg} {natvis}\"";

          // The debug argument here comes from the compiler build-type preference, not m_debug;
          // m_debug travels separately in the debug key.
          Common.WriteToCronusBuildFile(defaultEnvironment, debug, "TormeVia Run Cronus", RunComplete, true);
          // Returning keeps the non-Cronus TormeVia Run build below from also being written.
          return;
        }

        Dictionary<string, string> normalEnvironment = Common.CreateDefaultEnvironment(runtime);
        normalEnvironment["verbose"]                 = Common.Verbose;
        normalEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        normalEnvironment["debug"]                   = m_debug.ToString();
        normalEnvironment["rerun"]                   = m_rerun.ToString();

        Common.WriteToBuildFile(normalEnvironment, "TormeVia Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Writes macros, PS4 preferences and target options, then emits the PS4 Run build named
    /// ProjectName.win.
    /// </summary>
    internal void RunPS4(string runtime)
    {
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMPS4Options>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Preferences.WritePS4Preferences();

        Common.WriteTargetOptions(runtime, "");

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "PS4 Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Writes macros, PS5 preferences and target options, then emits the PS5 Run build named
    /// ProjectName.win.
    /// </summary>
    internal void RunPS5(string runtime)
    {
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMPS5Options>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Preferences.WritePS5Preferences();

        Common.WriteTargetOptions(runtime, "");

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "PS5 Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Writes macros, Switch preferences and target options, then emits the Switch Run build named
    /// ProjectName.win.
    /// </summary>
    internal void RunSwitch(string runtime) 
    { 
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMSwitchOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Preferences.WriteSwitchPreferences();

        Common.WriteTargetOptions(runtime, "");

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "Switch Run", RunComplete, true);
      });
    }
    /// <summary>
    /// Mirrors RunIOS using the tvos device manager, and additionally scans console output during
    /// the build through ParseOutputChannel, finishing via OnRunComplete.
    /// </summary>
    internal void RunTVOS(string runtime)
    {
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }
        var platformOptions = Common.GetPlatformOptions<GMtvOSOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Common.WritetvOSTargetOptions(runtime);

        Preferences.WritetvOSPreferences();

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["targetFile"]              = Common.ToLiteral(" ");
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();
        defaultEnvironment["targetDevice"]            = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("tvos").BuildSelectedDeviceName);
        defaultEnvironment["lastTargetDevice"]        = Common.ToLiteral(m_tvos_last_target);

        StudioConsole.OnWrite.DoEveryTime(ParseOutputChannel);
        Common.WriteToBuildFile(defaultEnvironment, "tvos Run", OnRunComplete, true);
        // Only overwritten after the build file is written, so the previous selection went out as
        // lastTargetDevice on this run.
        m_tvos_last_target = DeviceManager.GetPlatformDeviceManager("tvos").BuildSelectedDeviceName;
      });
    }
    /// <summary>
    /// Non-null while the tvOS file-system warning dialog is open; its OnDestroyed handler clears
    /// it so a later warning can open a fresh dialog.
    /// </summary>
    ConfirmDialog FileSystemWarningDialog;
    const string tvOS_WARNING_PHRASE = "NSUserDefaults warning.";

    /// <summary>
    /// Completion callback for runs that attached ParseOutputChannel; it detaches the handler first
    /// so it does not outlive the build, then reports through RunComplete.
    /// </summary>
    void OnRunComplete(int _exitCode)
    {
      StudioConsole.OnWrite.Remove(ParseOutputChannel);
      RunComplete(_exitCode);
    }

    /// <summary>
    /// Console write handler attached during tvOS and cronus runs; it reacts only to one exact
    /// warning line.
    /// </summary>
    void ParseOutputChannel(eOutputType _type, eOutputStream _stream, System.Guid _key, object _text)
    {
      if ((_stream & eOutputStream.Output) == 0)
      { // only consider stderr messages for now
        return;
      }
      // Matches only when the written text equals tvOS_WARNING_PHRASE exactly; text with anything
      // around the phrase is ignored.
      if ((string)_text == tvOS_WARNING_PHRASE)
      {
        // Dialog work is deferred to the window manager's next OnProcess callback instead of
        // running inside the console handler; a repeated warning while the dialog is still open
        // only refocuses it.
        SolbeTec.GUI.WindowManager.OnProcess.DoOnce((System.TimeSpan _dt) =>
        {
          if (FileSystemWarningDialog == null)
          {
            // ShowDialog can return null, in which case no destroy hook is attached and nothing is
            // focused.
            FileSystemWarningDialog = ConfirmDialog.ShowDialog("MessageDialog", null, "tvos_file_warning", "Dialog_Warning", "machine.Platform Settings.tvOS.tvOSFileSystemWarning", true, -1);
            if (FileSystemWarningDialog != null)
            {
              FileSystemWarningDialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
              {
                FileSystemWarningDialog = null;
              });
            }
          }
          if (FileSystemWarningDialog != null) 
          {
            m_ide.WindowManager.SetFocus(FileSystemWarningDialog, true);
          }
        });
      }
    }

    /// <summary>
    /// Like RunCronus, takes debug straight from Params[0] rather than m_debug; no rerun key is
    /// added to this environment.
    /// </summary>
    internal void RunWASM(string runtime) 
    { 
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }

        bool debug = false;
        if (m_ide.Params.Length != 0 && m_ide.Params[0] is string && "debug" == (m_ide.Params[0] as string))
        {
          debug = true;
        }

        var platformOptions = Common.GetPlatformOptions<GMWasmOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Preferences.WriteWASMPreferences();

        Common.WriteTargetOptions(runtime, "");

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"] = debug.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "WASM Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Windows is the one platform with full save-failure handling, and it has a Cronus branch that
    /// builds a tool-path environment and a response file instead of the default environment.
    /// </summary>
    internal void RunWindows(string runtime)
    {
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          // A failed save during a stop-then-rerun still advances to RESTARTING_DO_RESTART so Tick
          // relaunches; otherwise the run is abandoned with state back at IDLE and BuildActive
          // cleared.
          if (m_state == BuildState.RESTARTING_STOPPING)
          {
            m_state = BuildState.RESTARTING_DO_RESTART;
          }
          else
          {
            PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
            m_state = BuildState.IDLE;
            Common.BuildActive = eBuildType.Nothing;
          }
          if (m_stopFirstDialog != null)
          {
            m_stopFirstDialog.Close();
          }
          m_stopFirstDialog = null;
          StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED_SAVE);
          return;
        }

        var platformOptions = Common.GetPlatformOptions<GMWindowsOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Common.WriteMacros();
        Common.WriteTargetOptions(runtime, "");
        Preferences.WriteWindowsPreferences();
        Preferences.WriteSteamPreferences();
        if (runtime == "Cronus") 
        {
            bool debug = (Preferences.cronus_platform_preferences.cronus_compiler_buildtype == "Debug");
            string osx_toolchain = Preferences.cronus_platform_preferences.cronus_toolchain_path;
            // Made absolute first because every tool path below is derived from it.
            osx_toolchain = RalvoVel.GetFullPath(osx_toolchain);
            string binary_prefix = RalvoVel.Combine(osx_toolchain, debug ? "Debug" : "Release", "bin");
            string third_party = RalvoVel.Combine(osx_toolchain, "third_party");
            // Example: build type "Debug" picks the Debug bin folder and yypcd.exe; any other
            // value picks the Release bin folder and yypc.exe.
            string yypc = RalvoVel.Combine( binary_prefix, "yypc" + ((debug) ? "d" : "") + ".exe");

            // Cache folder lives under the user's Documents folder, independent of the toolchain
            // location.
            string cache_dir = RalvoVel.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GameMaker", "Cache");

            // Bundled default tool locations all sit under the toolchain's third_party folder;
            // each is used only when the matching preference is empty.
            string default_cmake_path = RalvoVel.Combine(third_party, "cmake", "3.27.7", "x86_64", "bin", "cmake.exe");
            string generator = "Ninja";

            string default_ninja_path = RalvoVel.Combine(third_party, "ninja", "1.11.1", "Release", "x86_64", "bin", "ninja.exe");
            string ninja = default_ninja_path;

            string asset_compiler = RalvoVel.Combine(binary_prefix, "AssetCompiler.exe");

            string default_clang_path = RalvoVel.Combine(third_party, "clang", "17.0.3", "x86_64", "bin", "clang-cl.exe");

            string visualstudio_sysroot = RalvoVel.Combine(third_party, "visualstudio-sysroot", "17.7.4", "x86_64");
            string visualstudio_windowssdk_libs = RalvoVel.Combine(visualstudio_sysroot, "sdk", "lib", "um", "x64");
            string visualstudio_universalcrt_libs = RalvoVel.Combine(visualstudio_sysroot, "sdk", "lib", "ucrt", "x64");
            string visualstudio_crt_libs = RalvoVel.Combine(visualstudio_sysroot, "crt", "lib", "x64");

            // Setting a custom generator drops the bundled ninja path. With a generator name set
            // but no generator path, generator-path becomes an empty string; with neither set, the
            // name is Ninja and the path is the bundled ninja.exe.
            bool overrideGenerator = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_generator);
            string cmake_path = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_cmake_path) ? Preferences.cronus_platform_preferences.cronus_cmake_path : default_cmake_path;
            string generator_name = overrideGenerator ? Preferences.cronus_platform_preferences.cronus_generator : generator;
            string generator_path = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_generator_path) ? Preferences.cronus_platform_preferences.cronus_generator_path : (overrideGenerator ? "" : ninja);
            string clang_path = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_clang_path) ? Preferences.cronus_platform_preferences.cronus_clang_path : default_clang_path;
            string asset_compiler_path = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_asset_compiler_path) ? Preferences.cronus_platform_preferences.cronus_asset_compiler_path : asset_compiler;
            string asset_compiler_args = $"--nowad --headless --noloop";

            // Each optional sysroot preference becomes a clang-cl flag with its path in quotes, or
            // null when the preference is empty.
            string clang_winsysroot = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_winsysroot_path) ? $"/winsysroot \"{Preferences.cronus_platform_preferences.cronus_winsysroot_path}\"" : null;
            string clang_winsdkdir = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_winsdk_path) ? $"/winsdkdir \"{Preferences.cronus_platform_preferences.cronus_winsdk_path}\"" : null;
            string clang_vctoolsdir = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_vctools_path) ? $"/vctoolsdir \"{Preferences.cronus_platform_preferences.cronus_vctools_path}\"" : null;
            // Blank entries are dropped and the rest joined with semicolons. Example: with only
            // winsdk and vctools paths A and B set, the line is --Xclang="/winsdkdir
            // "A";/vctoolsdir "B""; with none set it is empty and the later filter removes it.
            string clang_extra_args = string.Join(";", new[]{ clang_winsysroot, clang_winsdkdir, clang_vctoolsdir }.Where(s => !string.IsNullOrWhiteSpace(s)));
            string clang_extra_args_line = !string.IsNullOrEmpty(clang_extra_args) ? $"--Xclang=\"{clang_extra_args}\"" : "";

            // Falls back to the bundled clang-cl path, matching the choice made for clang_path
            // above.
            string clang_path_line = !string.IsNullOrEmpty(Preferences.cronus_platform_preferences.cronus_clang_path) ? $"--clang-path=\"{Preferences.cronus_platform_preferences.cronus_clang_path}\"" : $"--clang-path=\"{default_clang_path}\"";
            string natvis     = $"--natvis=\"{RalvoVel.Combine(binary_prefix, "gmc.natvis")}\"";
            
            // Holds -vv only when the verbose compiler preference is on; null otherwise so the
            // join below skips it.
            string verbose = Preferences.cronus_platform_preferences.cronus_compiler_verbose ? "-vv" : null;

            // Three library folders from the bundled sysroot, each quoted and separated by
            // semicolons.
            string sdkLibPaths = $"--lib-paths=\"{visualstudio_windowssdk_libs}\";\"{visualstudio_universalcrt_libs}\";\"{visualstudio_crt_libs}\"";
            // Non-blank arguments go one per line into gmc.rsp in the user directory, rewritten on
            // every Windows Cronus run; the build receives only --gmc-args="@path", pointing at
            // that file.
            string gmcArgsText = string.Join("\n", new[]{ clang_extra_args_line, clang_path_line, natvis, verbose, sdkLibPaths }.Where(s => !string.IsNullOrWhiteSpace(s)));
            string gmcArgsPath = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "gmc.rsp");
            FileIO.WriteTextFile(gmcArgsPath, gmcArgsText);

            // No rerun or compile_output_file_name keys are passed on this path, and debug for the
            // writer again comes from the build-type preference.
            Common.WriteToCronusBuildFile(new Dictionary<string, string> 
            {
              ["verbose"] = Common.Verbose,
              ["debug"] = m_debug.ToString(),
              ["target-triple"] = "x86_64-pc-windows-msvc",
              ["args"] = "",
              ["yypc"] = yypc,
              ["cmake"] = cmake_path,
              ["generator"] = generator_name,
              ["generator-path"] = generator_path,
              ["clang"] = clang_path,
              ["asset-compiler"] = asset_compiler_path,
              ["asset-compiler-args"] = asset_compiler_args,
              ["cache-dir"] = cache_dir,
              ["gmc-args"] = $"--gmc-args=\"@{gmcArgsPath}\"",
            }, debug, "Windows Run Cronus", RunComplete, true);
            return;
        }

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);
        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();
        defaultEnvironment["SteamIDE"]                = IDE.SteamInitialised.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "Windows Run", RunComplete, true);
      });
    }

    /// <summary>
    /// Writes macros, its own preferences, target options and one further preference set, then
    /// emits XboxSeriesXS Run named ProjectName.win.
    /// </summary>
    internal void RunXboxSeriesXS(string runtime) 
    { 
      SolbeTec.IDE.SaveProjectIncremental((bool _success) =>
      {
        if (!_success)
        {
          return;
        }

        var platformOptions = Common.GetPlatformOptions<GMXboxSeriesXSOptions>();
        if (platformOptions == null)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          Common.BuildActive = eBuildType.Nothing;
          return;
        }

        Dictionary<string, string> defaultEnvironment = Common.CreateDefaultEnvironment(runtime);

        Common.WriteMacros();
        Preferences.WriteXboxSeriesXSPreferences();

        Common.WriteTargetOptions(runtime, "");

        Preferences.WriteSteamPreferences();

        defaultEnvironment["verbose"]                 = Common.Verbose;
        defaultEnvironment["compile_output_file_name"]= Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
        defaultEnvironment["debug"]                   = m_debug.ToString();
        defaultEnvironment["rerun"]                   = m_rerun.ToString();

        Common.WriteToBuildFile(defaultEnvironment, "XboxSeriesXS Run", RunComplete, true);
      });
    }

    [PluginFunction("post_run_program", "", "When the run command has completed, call this")]
    public void RunComplete(int _exitcode)
    {
      // During a stop-then-rerun, the finishing run's completion is the signal that stop_program
      // has taken effect.
      if (m_state == BuildState.RESTARTING_STOPPING)
      {
        // For mac, we can't tell if the stop call actually completed.
        if (StopProgram.StopRemoteAction == null)
        {
          m_state = BuildState.RESTARTING_DO_RESTART;
        }
      }
      else
      {
        PluginManager.ResourceEditorManager.DeactivateModule(typeof(RunProgram), this);
        m_state = BuildState.IDLE;
        // ForceStop is kept here only so the check below reports success for a forced stop;
        // BuildActive is cleared at the end in every case.
        Common.BuildActive = Common.BuildActive == eBuildType.ForceStop ? Common.BuildActive : eBuildType.Nothing;
      }
      if (m_stopFirstDialog != null)
      {
        m_stopFirstDialog.Close();  
      }
      m_stopFirstDialog = null;

      // Example: exit code 1 after a ForceStop still prints RUN_COMPLETE; exit code 1 without one
      // prints RUN_FAILED and RUN_FAILED_MORE_INFO.
      if (_exitcode == 0 || Common.BuildActive == eBuildType.ForceStop)
      {
        StudioConsole.WriteLine(eOutputStream.Output, RUN_COMPLETE);
      }
      else
      {
        StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED);
        StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED_MORE_INFO);
      }
      Common.BuildActive = eBuildType.Nothing;
    }
    #region Launch code

    /// <summary>
    /// Static record of the last full run, written by RunTheProgram on every non-rerun launch, when
    /// m_lastRunSuccess is also reset to false, and read by CanReRun.
    /// </summary>
    public static bool m_lastRunSuccess = false;
    public static DateTime m_lastRunTime = DateTime.MinValue;
    public static bool m_lastRunDebug;
    public static int m_lastRunDestRandom;
    public static string m_lastRunPlatform;
    public static string m_lastRunRuntime;
    public static string m_lastRunDevice;

    /// <summary>
    /// True only if the last run succeeded, was not a debug run, started within the past hour, and
    /// used the current platform, runtime and device. Example: a run recorded at 10:00 allows a
    /// rerun at 10:59 but not at 11:01.
    /// </summary>
    public static bool CanReRun()
    {
        if (m_lastRunSuccess)
        {
            if (m_lastRunDebug == false)
            {
                if (m_lastRunTime > DateTime.Now.AddHours(-1))
                {
                    if (m_lastRunPlatform == TargetManager.Platform)
                    {
                        if (m_lastRunRuntime == TargetManager.Runtime)
                        {
                            if (m_lastRunDevice == TargetManager.Device)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    internal void RunTheProgram()
    {
      // Each early exit below returns state to IDLE and prints the failure pair without touching
      // BuildActive, which is not set to Run until later.
      if (Common.CheckProject() == false)
      {
        m_state = BuildState.IDLE;
        StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED);
        StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED_MORE_INFO);
        return;
      }

      string sRuntime = TargetManager.Runtime;
      if ((Common.CheckSpineLicence("run_program", m_ide.Params) == false) 
          || (Common.CheckPlatformSettings(sRuntime, false) == false))
      {
        m_state = BuildState.IDLE;
        StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED);
        StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED_MORE_INFO);
        return;
      }
      if (m_debug)
      {
        // A true result from the device IP dialog aborts the run.
        if (DebuggerManager.ShowDeviceIPDialog())
        {
          m_state = BuildState.IDLE;
          StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED);
          StudioConsole.WriteLine(eOutputStream.Output, RUN_FAILED_MORE_INFO);
          return;
        }
      }

      //  If that YYC debug thing is set then warn user...
      if ("YYC" == SolbeTec.User.TargetManager.Runtime && m_debug && ("switch"!=SolbeTec.User.TargetManager.Platform))
      {
          // The warning is informational only; the run carries on without waiting for an answer.
          ConfirmDialog yycdeb = ConfirmDialog.ShowDialog(
                        "MessageDialogCheckbox",
                        null,
                        "Build_NoDebugInYYC",
                        "Dialog_Confirm",
                        "cloud.General Settings.Confirm Dialogs.debugyycwarning");
          if (yycdeb != null)
          {
              m_ide.WindowManager.AddWindow(yycdeb, false, false);
          }
          sRuntime = "VM";   //  Force VM so atleast we can get our debug info...
      }
      // Try to show the compile window before compiling.
      var currentWindow = m_ide.WindowManager.ActiveGadget;
      if (PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCompileWindow"))
      {
        Command.execute("open_output_panel");
      }

      if (PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ClearBeforeCompile"))
      {
        Command.execute("clear_output_panel");
      }
      // Focus returns to whatever was active before the output panel was opened or cleared.
      m_ide.WindowManager.SetFocus(currentWindow, true);

      Common.IsDebug = m_debug;
      Common.BuildActive = eBuildType.Run;
      // Clears any stop hook or app name left by an earlier Mac run; RunMac sets one of them again
      // when it is needed.
      StopProgram.StopRemoteAction = null;
      StopProgram.MacYYCAppName = null;
      // A rerun restores the DestRandom from the last full run and skips recording a new last run,
      // creating the folder, run_start and font generation.
      if (m_rerun)
      {
        Common.DestRandom = m_lastRunDestRandom;
      }
      else
      {
        m_lastRunSuccess = false;
        m_lastRunTime = DateTime.Now;
        m_lastRunDebug = m_debug;
        m_lastRunDestRandom = Common.DestRandom;
        m_lastRunPlatform = SolbeTec.User.TargetManager.Platform;
        // Stores TargetManager.Runtime rather than sRuntime, so a YYC debug run forced to VM is
        // still recorded as YYC.
        m_lastRunRuntime = SolbeTec.User.TargetManager.Runtime;
        m_lastRunDevice = SolbeTec.User.TargetManager.Device;

        // wait() blocks until the folder exists before run_start is given its path.
        FileSystem.CreateDirectory(Common.DestFolder(sRuntime)).wait();
        Command.execute("run_start", Common.DestFolder(sRuntime), m_debug);

        Common.EnsureFontsGenerated();
      }

      string platform = TargetManager.Platform;
      // The Test platform is replaced by the platform it runs as, so it dispatches like that
      // platform.
      if ("Test" == platform)
      {
        platform = TargetManager.TestPlatform_Actual;
      }

      // Each Run method returns at once; the actual build starts later, inside its save callback.
      switch (platform)
      {
        case "Windows":
          RunWindows(sRuntime);
          return;

        case "HTML5":
          RunHTML5(sRuntime);
          return;

        case "Mac":
          RunMac(sRuntime);
          return;

        case "ios":
          RunIOS(sRuntime);
          return;

        case "tvos":
          RunTVOS(sRuntime);
          return;

        case "android": 
          RunAndroid(sRuntime);
          return;

        case "ps4":
          RunPS4(sRuntime);
          return;

        case "ps5":
          RunPS5(sRuntime);
          return;

        case "xboxseriesxs":
          RunXboxSeriesXS(sRuntime);
          return;

        case "Linux":
          RunLinux(sRuntime);
          return;

        case "switch":
          RunSwitch(sRuntime);
          return;

        case "wasm":
          RunWASM(sRuntime);
          return;

        case "tormevia":
          RunTormeVia(sRuntime);
          return;
      }

      // Reached only for a platform string no case matches; the run is dropped and the shared
      // state reset.
      Common.BuildActive = eBuildType.Nothing;
      m_state            = BuildState.IDLE;
    }

    public void Initialise(ModulePackage _ide)
    {
      // Without a target platform there is nothing to run; the module deactivates before m_ide is
      // stored.
      if (TargetManager.Platform == null)
      {
        PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
        return;
      }
      m_ide = _ide;
      m_debug = false;
      m_rerun = false;
      // Only the first parameter is examined, and only when it is a string.
      if (m_ide.Params != null && 0 < m_ide.Params.Length && m_ide.Params[0] is string)
      {
        if ("debug" == (m_ide.Params[0] as string))
        {
          m_debug = true;
        }
        if ("rerun" == (m_ide.Params[0] as string))
        {
          m_rerun = true;
        }
      }

      // If a debugger is already open, check that we want to start debugging.
      // If so, stop the debugging session without closing the debugger.
      // If we are not debugging, close the debugger.
      if (DebuggerManager.IsDebuggerOpen)
      {
        // When a non-debug run is requested while IDE.Debugging is true, the module deactivates
        // and nothing runs.
        if (m_debug)
        {
          DebuggerManager.StopSession();
        }
        else if (IDE.Debugging)
        {
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          return;
        }
      }

      // Dispatch uses the static state, so the outcome depends on what earlier instances left
      // behind.
      switch (m_state)
      {
        case BuildState.IDLE:
          // An IDLE state with another build still active leaves everything unchanged.
          if (Common.BuildActive == eBuildType.Nothing)
          {
            Common.RequiresSubst = false;
            m_state = BuildState.RUNNING;
            RunTheProgram();
          }
          break;

        case BuildState.RUNNING:
          // While the question is open the state is DIALOG_BOX, so any further run request falls
          // to the default case and is dropped.
          m_state = BuildState.DIALOG_BOX;
          m_stopFirstDialog = ConfirmDialog.ShowDialog(
                        "OKCancelDialog", 
                        new ConfirmDialog.ConfirmDialogResult(StopBeforeRun), 
                        "Build_StopBeforeRun",
                        "Dialog_Confirm",
                        "cloud.General Settings.Confirm Dialogs.stopbeforerun");
          if (m_stopFirstDialog != null)
          {
            _ide.WindowManager.AddWindow(m_stopFirstDialog, false, false);
          }
          break;

        // A run request arriving mid-restart starts at once if the previous build has already
        // cleared BuildActive.
        case BuildState.RESTARTING_STOPPING:
          if (Common.BuildActive == eBuildType.Nothing)
          {
            m_state = BuildState.RUNNING;
            RunTheProgram();
          }
          break;

        default:
          // DIALOG_BOX, RESTARTING and RESTARTING_DO_RESTART all land here and only deactivate the
          // module.
          PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
          break;
      }
    }
    /// <summary>
    /// Static, so every instance, including the one created by a relaunched run_program, reads and
    /// writes the same state.
    /// </summary>
    static BuildState m_state = BuildState.IDLE;

    [PluginFunction("run_command_tick", "ide_tick", "Tick the run command so we can avoid triggering a new build off the main thread")]
    public void Tick()
    {
      switch (m_state)
      {
        case BuildState.RESTARTING:
          // stop_program is issued from the tick rather than from the dialog callback; RunComplete
          // or the Mac stop callback later advances RESTARTING_STOPPING.
          Command.execute("stop_program");
          m_state = BuildState.RESTARTING_STOPPING;
          break;

        case BuildState.RESTARTING_DO_RESTART:
          if (!isRemoteMacStopping)
          {
            // Params are copied before deactivation and the reset to IDLE, so the new run_program
            // finds IDLE in Initialise and runs with the original arguments.
            object[] temp = m_runAfterStopParams;
            PluginManager.ResourceEditorManager.DeactivateModule(typeof(RunProgram), this);
            m_state = BuildState.IDLE;
            Command.execute("run_program", temp);
          }
          break;
      }
    }


    /// <summary>
    /// Callback for the stop-before-run dialog. OK saves the current parameters and hands the
    /// restart to Tick; any other result cancels only the second request.
    /// </summary>
    public void StopBeforeRun(ConfirmDialog.eResult _result)
    {
        if (_result == ConfirmDialog.eResult.OK)
      {
        m_state = BuildState.RESTARTING;
        m_runAfterStopParams = m_ide.Params;
      }
      else
      {
        // RUNNING is restored because the first run is still in progress.
        m_state = BuildState.RUNNING;
        PluginManager.ResourceEditorManager.DeactivateModule(typeof(RunProgram), this);
      }
    }
    #endregion
    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only flips the disposed flag, once; later calls do nothing and no resources are released
    /// here.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposed == false)
      {
        disposed = true;

      }
    }

    /// <summary>
    /// The finalizer calls Dispose(false), which does nothing beyond setting the flag.
    /// </summary>
    ~RunProgram()
    {
      Dispose(false);
    }

    #endregion
    private bool disposed;


  }
}
