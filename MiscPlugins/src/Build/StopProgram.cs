/*
 * Stops whatever the IDE last ran by killing known runner, debugger and tool processes on the
 * local machine, telling remote devices to stop, and clearing the shared build state. Initialise
 * is the entry point. It sends MQTT stopGame messages for TormeVia devices, then either runs the
 * static StopRemoteAction hook or kills local processes directly. It finishes in StopComplete,
 * which deactivates this module and resets Common.BuildActive to Nothing. The per-platform Stop
 * methods instead save the project, write macros and target options, and queue a build-file step
 * whose completion callback, Stop, performs the same kill-and-complete sequence.
 * Common.BuildActive is the shared flag Initialise checks so that a second stop does not start
 * while one is running.
 */
using Core.CoreOS;
using CorePlugins.Attributes;
using MQTTnet;
using MQTTnet.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using static SolbeTec.Core.Utils.CmdProcess;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Utils;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [global::CorePlugins.Attributes.Module("Stop Program", "Stop the last run program")]
    class StopProgram : IProvideIDE, IDisposable, IShortcutContext
    {
        private bool disposed;

        /// <summary>
        /// The per-platform stops share one pattern: save incrementally, write macros and options,
        /// then hand a step named after the platform to Common.WriteToBuildFile with Stop as its
        /// completion callback. If the save fails, the callback returns without deactivating the
        /// module or changing BuildActive.
        /// </summary>
        internal void StopAndroid(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           Common.WriteMacros();
                                           Preferences.WriteAndroidPreferences();
                                           Common.WriteAndroidTargetOptions(runtime);

                                           string targetOption = string.Format("/m=android {0}", Targets.TargetMask[TargetManager.Platform]);

                                           GMAndroidOptions androidOptions = Common.GetPlatformOptions<GMAndroidOptions>();
                                           // Missing Android options end the stop here. The module
                                           // deactivates and BuildActive returns to Nothing, as in
                                           // StopComplete, but no processes are killed. Android
                                           // writes its macros and preferences before this check,
                                           // unlike the other targets.
                                           if (androidOptions == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;
                                               return;
                                           }

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           // The output name is the destination folder joined with
                                           // the project name plus .droid, e.g. project Foo gives
                                           // Foo.droid there. Most other targets use .win, and
                                           // WASM uses .wad.
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".droid"));

                                           const bool _noLog = true;
                                           // When the queued step completes, Stop kills local
                                           // processes and calls StopComplete. The exit code it
                                           // receives is ignored.
                                           Common.WriteToBuildFile(macros, "Android Stop", Stop, _noLog);
                                       });
        }

        internal void StopHTML5(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           // The options check comes before WriteMacros and
                                           // WriteTargetOptions, so neither runs when HTML5
                                           // options are missing.
                                           if (Common.GetPlatformOptions<GMHtml5Options>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;

                                               return;
                                           }

                                           Common.WriteMacros();
                                           Common.WriteTargetOptions(runtime, "");

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                           
                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "HTML5 Stop", Stop, _noLog);
                                       });
        }

        internal void StopiOS(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           if (Common.GetPlatformOptions<GMiOSOptions>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;

                                               return;
                                           }

                                           Common.WriteMacros();
                                           Common.WriteiOSTargetOptions(runtime);

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                           // iOS also passes the name of the device selected in
                                           // the iOS device manager, quoted by ToLiteral, as the
                                           // targetDevice macro.
                                           macros["targetDevice"] = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName);

                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "iOS Stop", Stop, _noLog);
                                       });
        }

        internal void StopLinux(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           if (Common.GetPlatformOptions<GMLinuxOptions>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;
                                               return;
                                           }

                                           Common.WriteMacros();
                                           Common.WriteTargetOptions(runtime, "");
                                           // Linux writes the Steam preferences after the target
                                           // options, as Mac, Windows and Xbox Series X|S do.
                                           Preferences.WriteSteamPreferences();

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                           
                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "Linux Stop", Stop, _noLog);
                                       });
        }

        internal void StopMac(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                if (Common.GetPlatformOptions<GMMacOptions>() == null)
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Common.WriteTargetOptions(runtime, "");
                Preferences.WriteSteamPreferences();
                
                const bool _noLog = true;
                // Mac passes the default environment unchanged, so no compile_output_file_name
                // macro is set for this stop.
                Common.WriteToBuildFile(Common.CreateDefaultEnvironment(runtime), "Mac Stop", Stop, _noLog);
            });
        }
        

        internal void StopTormeVia(string runtime)
        {
            // Popping until the stack is empty handles each recorded device entry once, most
            // recently pushed first, and leaves the stack empty for the next run.
            while (IDE.MqttStarts.Count > 0)
            {
                KeyValuePair<string, IDE.MqttClientDevice> stop = IDE.MqttStarts.Pop();

                // Only devices with the TormeviaDebugger capability get a stopGame message. Other
                // entries are only logged.
                if ((stop.Value.CapabilitiesCaps & IDE.MqttClientDevice.Capabilities.TormeviaDebugger) != 0)
                {
                    // build JSON differently to how MQTT client construct (since we are functioning as an mqtt server and calling directly)
                    string jsonMessage = $"{{ \"senderId\" : \"{stop.Value.Topic}\", \"url\" : \"{stop.Key}\" }}";
                    // The topic is Topic/ID/stopGame, e.g. Topic "dev" and ID "7" give
                    // "dev/7/stopGame". It is sent with QoS ExactlyOnce.
                    MqttApplicationMessage applicationMessage = new MqttApplicationMessageBuilder()
                                                                    .WithTopic($"{stop.Value.Topic}/{stop.Value.ID}/stopGame")
                                                                    .WithPayload(jsonMessage)
                                                                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                                                                    .Build();
                    // When the client is not connected, the entry has already been popped. Its
                    // stop message is therefore dropped, and only the log line below records it.
                    if (IDE.MqttClient.IsConnected)
                    {
                        // PublishAsync is not awaited. The continuation runs only if the task
                        // faults and just logs the exception, so a failed publish neither blocks
                        // nor throws here.
                        IDE.MqttClient.PublishAsync(applicationMessage, CancellationToken.None).ContinueWith(task => Log.WriteLine(eLog.Default, "StopTormeVia : Exception : {0}", task.Exception),
                                                                                                             TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
                Log.WriteLine(eLog.Default, "MQTT - stopGame - id=" + stop.Value.ID + ", url=" + stop.Key);
            }
        }
        
        internal void StopPS4(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           if (Common.GetPlatformOptions<GMPS4Options>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;

                                               return;
                                           }

                                           Common.WriteMacros();
                                           // PS4 writes its preferences before the target options,
                                           // whereas the Steam-based targets write theirs after.
                                           Preferences.WritePS4Preferences();
                                           Common.WriteTargetOptions(runtime, "");

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                           
                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "PS4 Stop", Stop, _noLog);
                                       });
        }

        internal void StopPS5(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           if (Common.GetPlatformOptions<GMPS5Options>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;

                                               return;
                                           }

                                           Common.WriteMacros();
                                           Preferences.WritePS5Preferences();
                                           Common.WriteTargetOptions(runtime, "");

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                           
                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "PS5 Stop", Stop, _noLog);
                                       });
        }

        /// <summary>
        /// When non-null, Initialise calls this once with a completion callback and then clears it,
        /// so each assignment drives at most one remote stop.
        /// </summary>
        public static Action<OnCmdCompletion> StopRemoteAction { get; set; }

        public ModulePackage Package { get; private set; }

        /// <summary>
        /// Entry point when the module is activated. TormeVia devices are told to stop first, even
        /// if a stop is already running. If BuildActive is already Stopping, this instance only
        /// deactivates itself, so two stops never overlap. Otherwise local processes are killed,
        /// then the remote action runs or the stop completes at once.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;

            string target = TargetManager.Platform;
            string runtime = TargetManager.Runtime;
            if (target == "tormevia")
            {
                StopTormeVia(runtime);
            }

            if (Common.BuildActive != eBuildType.Stopping)
            {
                if(StopRemoteAction != null)
                {
                    // Local processes are killed before the remote action starts. BuildActive
                    // becomes Stopping before the call, so an Initialise that arrives while the
                    // remote stop runs takes the else branch and only deactivates itself.
                    StopProcesses();
                    Common.BuildActive = eBuildType.Stopping;

                    StudioConsole.WriteLine("---------- STOPPING REMOTE ----------");
                    // The callback ignores the exit code. StopComplete runs whenever the remote
                    // action reports completion, which may be after Initialise has returned.
                    StopRemoteAction((int _exitCode) =>
                    {
                        StopComplete();
                    });
                    // Cleared right after the call, so the next Initialise takes the local path
                    // unless the hook is assigned again. If the action completes synchronously,
                    // StopComplete has already run by this point.
                    StopRemoteAction = null;
                    return;
                }

                StopProcesses();
                // When nothing was building or running, processes are still killed but no banner
                // is printed. StopComplete then resets the state either way.
                if (Common.BuildActive != eBuildType.Nothing)
                {
                    Common.BuildActive = eBuildType.Stopping;
                    StudioConsole.WriteLine("---------- STOPPING ----------");
                }
                StopComplete();
            }
            else
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }


        /// <summary>
        /// Completion callback for the steps queued by the per-platform methods. Because the exit
        /// code is ignored, local processes are killed and the module is reset whether the step
        /// succeeded or not.
        /// </summary>
        private void Stop(int _exitCode)
        {
            StopProcesses();
            StopComplete();
        }

        private void StopProcesses()
        {
            // Every OS other than Windows uses the ps/pgrep path, which runs commands through
            // /bin/bash.
            if (global::Core.CoreOS.System.Platform.OSType == eOSType.Windows)
            {
                StopWindowsProcesses();
            }
            else
            {
                StopMacProcesses();
            }
        }
        
        /// <summary>
        /// Shared end of the normal stop paths. It deactivates this module instance and clears
        /// BuildActive, which lets the next Initialise run a full stop again.
        /// </summary>
        private void StopComplete()
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            Common.BuildActive = eBuildType.Nothing;
        }
        /// <summary>
        /// Kill(true) terminates the process and all its descendants. GetProcessById throws if the
        /// pid no longer exists, and the caller's catch logs that.
        /// </summary>
        private static void KillProcessAndChildren(int pid)
        {
            Process theProcess = Process.GetProcessById(pid);
            theProcess.Kill(true);
        }

        /// <summary>
        /// Names are compared exactly and case-sensitively with ProcessName, which has no file
        /// extension, so "Runner" and "runner" are separate entries. The Mac path copies this array
        /// before appending to it, so the array itself is never changed.
        /// </summary>
        string[] KillList = new string[] { "Mac_Runner", "Runner", "runner", "WinUAPRunner", "GameMakerPlayer", "ffmpeg", "GMDebug", "GMWebServer", "GMAssetCompiler", "Igor", "adb", "yypc", "gmrtdebugger" };

        private void StopWindowsProcesses()
        {
            //we need to loop through each known GM process, and if it exists, kill it.
            Process[] processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                string name = string.Empty;
                // A process can exit between enumeration and this read, and ProcessName then
                // throws. Such a process is skipped.
                try
                {
                    name = p.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    // seems like it is possible that a process ends by itself. (e.g. Steam_win64.exe in cloud)
                    continue;
                }
                
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // A failure to kill one process is logged, and the loop continues with the
                // remaining processes.
                if (Array.IndexOf(KillList, name) != -1)
                {
                    try
                    {
                        // Only on the HTML5 target is Igor killed without its child processes.
                        // Every other match, including Igor on other targets, takes the whole
                        // tree.
                        if (("Igor".Equals(name) && "HTML5".Equals(TargetManager.Platform)))
                        {
                            p.Kill(false);// This is needed to avoid asking the users to "press any key to continue" to close the igor window
                        }
                        else
                        {
                            KillProcessAndChildren(p.Id);
                        }
                    }
                    catch (Exception)
                    {
                         Log.WriteLine(eLog.Default, "Error: Kill process was not able to kill '{0}'", name );
                    }
                }
            }
        }

        /// <summary>
        /// Extra process name for the next Mac stop only. StopMacProcesses appends it and then
        /// resets it to null, so it is targeted once.
        /// </summary>
        public static string MacYYCAppName = null;
        private void StopMacProcesses()
        {
            List<string> macKillList = KillList.ToList();

            if (MacYYCAppName != null)
            {
                macKillList.Add(MacYYCAppName);

                MacYYCAppName = null;
            }

            foreach (string originalName in macKillList)
            {
                //Mac processes can have a single ' in them, so we need to escape it.
                string name = originalName.Replace("'", "\\'");

                //Mac processes can have a space in them, so we need to escape it.
                name = name.Replace(" ", "\\ ");
                
                // find the process
                Log.WriteLine(eLog.Default, "Searching for processes named '" + name + "'");
                // The name reaches grep as bash's $1, a separate argument, so quotes and spaces in
                // it need no escaping there. grep -F matches it as a fixed substring anywhere in
                // each pid-and-arguments line, so lines for other processes whose arguments
                // contain the name, this grep and its bash included, come back too.
                var ProcessGrep = new Process
                {
                    StartInfo =
                    {
                        FileName = "/bin/bash",
                        ArgumentList = { "-c", "ps -ww -eo pid,args | grep -F -- \"$1\"", "bash", originalName },
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    }
                };
                // Output is read to the end before WaitForExit, which avoids a deadlock if the
                // redirected pipe buffer fills.
                ProcessGrep.Start();
                string grepOutput = ProcessGrep.StandardOutput.ReadToEnd();
                ProcessGrep.WaitForExit();
                ProcessGrep.Close();
                ProcessGrep.Dispose();

                using (StringReader strReader = new StringReader(grepOutput))
                {
                    string line = string.Empty;
                    while ((line = strReader.ReadLine()) != null)
                    {
                        // The pid is the leading digits of each trimmed line, e.g. "  412
                        // /apps/Runner -game x" gives 412. A line with no leading digits makes
                        // Int32.Parse throw, and a vanished pid makes GetProcessById throw; both
                        // are logged and skipped. Only processes whose ProcessName equals the list
                        // entry exactly are killed, which drops the substring matches grep also
                        // returns.
                        try
                        {
                            // parse out the process ID
                            string sPID = new string(line.Trim().TakeWhile(char.IsDigit).ToArray());

                            // try and find the process running that id
                            Process proc = Process.GetProcessById(Int32.Parse(sPID));

                            // if the process exists, and it's the right name, kill it
                            if (proc != null
                                && !proc.HasExited
                                && proc.ProcessName == originalName)
                            {
                                //we need to kill the process which will cause the runner to close
                                KillMacProcessTree(proc, sPID);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed to parse process '" + line + "' " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Kills descendants before the process itself: pgrep -P lists direct children of pid, and
        /// each is handled recursively, depth-first. Killing the parent first would reparent its
        /// children, so pgrep -P would no longer find them.
        /// </summary>
        private void KillMacProcessTree(Process process, string pid)
        {
            Log.WriteLine(eLog.Default, "Killing process tree for process '" + process.ProcessName + ", " + pid + "'");
            // pid holds only digits, taken from the leading digits of ps or pgrep output, so it
            // can sit inside the single-quoted bash command.
            Process ProcessGrep = new Process
            {
                StartInfo =
                {
                    FileName = "/bin/bash",
                    Arguments = " -c 'pgrep -P " + pid + "'",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            ProcessGrep.Start();
            string grepOutput = ProcessGrep.StandardOutput.ReadToEnd();
            ProcessGrep.WaitForExit();
            ProcessGrep.Close();
            ProcessGrep.Dispose();

            using(StringReader strReader = new StringReader(grepOutput))
            {
                string line = string.Empty;
                while((line = strReader.ReadLine()) != null)
                {
                    // Unlike the top-level search, children are not filtered by name. Any live
                    // child is killed, whatever it runs.
                    try
                    {
                        // parse out the process ID
                        string sPID = new string(line.Trim().TakeWhile(char.IsDigit).ToArray());

                        // try and find the process running that id
                        Process proc = Process.GetProcessById(Int32.Parse(sPID));

                        // if the process exists, and it's the right name, kill it
                        if (proc != null && !proc.HasExited)
                        {
                            KillMacProcessTree(proc, sPID);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to parse process '" + line + "' " + ex.Message);
                    }
                }
            }

            MonoProcessHelper.MonoSafeKill(process);
        }

        /// <summary>
        /// No resources are held. Dispose(bool) only records that disposal happened, and later
        /// calls return at once.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            else
            {
                disposed = true;
            }
        }


        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~StopProgram()
        {
            Dispose(false);
        }

        internal void StopSwitch(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           if (Common.GetPlatformOptions<GMSwitchOptions>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;
                                               return;
                                           }

                                           Common.WriteMacros();
                                           // Switch writes its own preferences between the macros
                                           // and the target options.
                                           Preferences.WriteSwitchPreferences();
                                           Common.WriteTargetOptions(runtime, "");

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                           
                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "Switch Stop", Stop, _noLog);
                                       });
        }


        internal void StopWASM(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                          if (Common.GetPlatformOptions<GMWasmOptions>() == null)
                                          {
                                             PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                             Common.BuildActive = eBuildType.Nothing;

                                             return;
                                          }

                                        Common.WriteMacros();
                                        Preferences.WriteWASMPreferences();
                                        Common.WriteTargetOptions(runtime, "");

                                        Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                        // WASM names the output with a .wad extension, e.g.
                                        // Foo.wad in the destination folder.
                                        macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".wad"));
                                        
                                        const bool _noLog = true;
                                        Common.WriteToBuildFile(macros, "WASM Stop", Stop, _noLog);
                                        });
        }

        internal void StopWindows(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           if (Common.GetPlatformOptions<GMWindowsOptions>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;

                                               return;
                                           }

                                           Common.WriteMacros();
                                           Common.WriteTargetOptions(runtime, "");
                                           // The Steam preferences come after the target options
                                           // here, the same order Linux, Mac and Xbox Series X|S
                                           // use.
                                           Preferences.WriteSteamPreferences();

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                              
                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "Windows Stop", Stop, _noLog);
                                       });
        }

        /// <summary>
        /// Follows the Windows stop sequence step for step. Only the options type checked and the
        /// step name differ.
        /// </summary>
        internal void StopXboxSeriesXS(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
                                       {
                                           if (!_success)
                                               return;

                                           if (Common.GetPlatformOptions<GMXboxSeriesXSOptions>() == null)
                                           {
                                               PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                                               Common.BuildActive = eBuildType.Nothing;

                                               return;
                                           }

                                           Common.WriteMacros();
                                           Common.WriteTargetOptions(runtime, "");
                                           Preferences.WriteSteamPreferences();

                                           Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                                           macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                                           
                                           const bool _noLog = true;
                                           Common.WriteToBuildFile(macros, "XboxSeriesXS Stop", Stop, _noLog);
                                       });
        }
    }
}
