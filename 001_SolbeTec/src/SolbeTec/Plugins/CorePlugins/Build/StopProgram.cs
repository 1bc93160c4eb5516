/*
 * Stops whatever the last run left behind when this module is activated. Initialise chooses
 * between a remote stop and a local one, kills known runner and tool processes on the host, and
 * then deactivates the module and resets the shared Common.BuildActive flag to Nothing. On
 * Windows, processes are matched by exact name and killed together with their child trees. On
 * other hosts, ps and pgrep are run to find matching processes and their descendants. Per-target
 * Stop methods save the project, write macros, options and an environment, and pass Stop to
 * Common.WriteToBuildFile. For the tormevia target, MQTT stopGame messages are also sent to
 * devices that were started earlier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Core.CoreOS;
using MQTTnet;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.CmdProcess;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;
using Process = System.Diagnostics.Process;
using YYGlobal = CoreResources.YYGlobal;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    /// <summary>
    /// The module does all its work inside Initialise, so activating it is what stops the program.
    /// </summary>
    [ModuleName("Stop Program", "Stop the last run program")]
    class StopProgram : IModule, IDisposable
    {
        private bool disposed;

        /// <summary>
        /// Holds an extra process name that the next non-Windows stop kills in addition to the
        /// fixed list. It is cleared after that one use.
        /// </summary>
        public static string MacYYCAppName= null;

        #region IModule Interface

        // ========================================================================
        public static System.Action<OnCmdCompletion> StopRemoteAction { get; set; }
        // ========================================================================
        public ModulePackage Package { get; private set; }
        // ========================================================================
        public void Initialise(ModulePackage _ide)
        {
            // set the package
            Package = _ide;

            // get the target and runtime
            string platform = TargetManager.Platform;
            // The runtime is only used when the target is tormevia, where it is passed to
            // StopTormeVia.
            string runtime = TargetManager.Runtime;

            // The MQTT stop messages are sent before the build-state check, so they go out even
            // when a stop is already in progress.
            if (platform == "tormevia")
            {
                StopTormeVia(runtime);
            }


            // If a stop is already underway, this new instance only deactivates itself and leaves
            // BuildActive alone, so the running stop finishes and resets the state.
            if (Common.BuildActive != eBuildType.Stopping)
            {
                if (StopRemoteAction != null)
                {
                    // Local runner and tool processes are killed even when the stop is remote.
                    StopProcesses();
                    // Setting Stopping before the remote action starts means any Initialise call
                    // that arrives while the remote stop is running takes the deactivate-only
                    // branch.
                    Common.BuildActive = eBuildType.Stopping;
                    StudioConsole.WriteLine("---------- STOPPING REMOTE ----------");
                    // The exit code of the remote stop is ignored. Completion always deactivates
                    // the module and resets BuildActive to Nothing.
                    StopRemoteAction((int _exitCode) => { StopComplete(); });
                    // The action is cleared so it runs only once. A later stop takes the local
                    // path unless something assigns a new action.
                    StopRemoteAction = null;
                }
                else
                {
                    StopProcesses();
                    // The Stopping state and the banner appear only if a build or run was active.
                    // In both cases StopComplete immediately sets the state back to Nothing.
                    if (Common.BuildActive != eBuildType.Nothing)
                    {
                        Common.BuildActive = eBuildType.Stopping;
                        StudioConsole.WriteLine("---------- STOPPING ----------");
                    }
                    StopComplete();
                }
            }
            else
            {
                PluginManager.DeactivateModule(GetType(), this);
            }
        }

        // ========================================================================
        private void Stop(int _exitCode)
        {
            // Takes an exit code but does not use it. Whatever the result of the build-file
            // command, it kills the processes and completes the stop.
            StopProcesses();
            StopComplete();
        }

        // ========================================================================
        private void StopProcesses()
        {
            // Any host that is not Windows uses the ps/pgrep path, so both Linux and macOS go
            // through StopMacProcesses.
            if (global::Core.CoreOS.System.Platform.OSType != global::Core.CoreOS.System.eOSType.WINDOWS)
            {
                StopMacProcesses();
            }
            else
            {
                StopWindowsProcesses();
            }
        }

        // ========================================================================
        private void StopComplete()
        {
            // Deactivation comes first, and the flag reset follows, so after this call BuildActive
            // is Nothing whatever it was before.
            PluginManager.DeactivateModule(GetType(), this);
            Common.BuildActive = eBuildType.Nothing;
        }

        // ========================================================================
        private string[] KillList = {
             "Mac_Runner","Runner", "runner", "WinUAPRunner", "GameMakerPlayer", "ffmpeg", "GMDebug", "GMWebServer", "GMAssetCompiler", "Igor", "adb"
        };

        /// <summary>
        /// Kill(true) ends the process together with all of its descendants. A pid that no longer
        /// exists makes GetProcessById throw, and the caller catches that.
        /// </summary>
        private static void KillProcessAndChildren(int pid)
        {
            Process pc = Process.GetProcessById(pid);
            pc.Kill(true);
        }

        /// <summary>
        /// Walks every process on the machine and kills those whose name exactly matches an entry
        /// of KillList. The match is case-sensitive, which is why both "Runner" and "runner" are
        /// listed.
        /// </summary>
        private void StopWindowsProcesses()
        {
            // Kill launched debugging session

            Process[] prc = Process.GetProcesses();

            foreach(var item in prc)
            {
                string pname="";
                // Reading ProcessName throws InvalidOperationException when the process has
                // already exited, so such entries are skipped.
                try
                {
                    pname = item.ProcessName;
                }
                catch (InvalidOperationException e)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(pname) && KillList.Contains(pname))
                {
                    try
                    {
                        // For HTML5 targets, Igor is killed on its own and its child processes are
                        // left running. Every other match loses its whole tree.
                        if ((pname == "Igor") && (TargetManager.Platform == "HTML5"))
                        {
                            item.Kill(false);
                        }
                        else
                        {
                            KillProcessAndChildren(item.Id);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed kill is logged as Critical, and the loop carries on with the
                        // remaining processes.
                        Log.WriteLine(eLog.Critical, "Error: Kill process was not able to kill '{0}'", pname);
                    }
                }
            }
        }

        /// <summary>
        /// For each name, lists all processes with ps, picks the lines that contain the name,
        /// confirms the exact process name, and kills that process's tree. Any step that fails for
        /// a line is written to the console and skipped.
        /// </summary>
        private void StopMacProcesses()
        {
            // Works on a copy so that the optional extra name can be added without changing
            // KillList.
            List<string> killList = new List<string>(KillList);

            if (MacYYCAppName != null)
            {
                killList.Add(MacYYCAppName);
                // Cleared right after it is added, so the extra name is used for this stop only.
                MacYYCAppName = null;
            }

            foreach (string proc in killList)
            {
                // Spaces and single quotes are escaped with a backslash, and this escaped form is
                // only used in the log line below.
                string clean = proc.Replace("'","\\'").Replace(" ", "\\ ");

                Log.WriteLine(eLog.Verbose, "Searching for processes named '" + clean + "'");

                Process psProcess = new Process();
                psProcess.StartInfo.FileName = "/bin/ps";
                // -ww keeps ps from cutting long command lines, and -eo pid,args prints every
                // process as its pid followed by its full command line.
                psProcess.StartInfo.ArgumentList.Add("-ww");
                psProcess.StartInfo.ArgumentList.Add("-eo");
                psProcess.StartInfo.ArgumentList.Add("pid,args");
                psProcess.StartInfo.RedirectStandardOutput = true;
                psProcess.StartInfo.UseShellExecute = false;
                psProcess.StartInfo.CreateNoWindow = true;
                psProcess.Start();

                // All output is read before WaitForExit so that ps cannot block on a full output
                // pipe.
                string processList = psProcess.StandardOutput.ReadToEnd();

                psProcess.WaitForExit();
                psProcess.Close();
                psProcess.Dispose();

                using (StringReader reader = new StringReader(processList))
                {
                    string line = string.Empty;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // This is a plain substring test against the whole line, so a path or
                        // argument containing the name also passes here. The exact name check
                        // below filters those lines out.
                        if (!line.Contains(proc))
                            continue;

                        try
                        {
                            // Takes the leading digits as the pid: "  4321 /usr/bin/Runner -game"
                            // trims to "4321 /usr/bin/Runner -game", which gives "4321". A line
                            // with no leading digits gives "", and int.Parse then throws into the
                            // catch.
                            string str = new string(line.Trim().TakeWhile(char.IsDigit).ToArray());
                            Process prc = Process.GetProcessById(int.Parse(str));
                            if (prc != null && !prc.HasExited)
                            {
                                // Only an exact process-name match is killed, so "Runner" does not
                                // take out a process named "Mac_Runner" just because its line
                                // contains "Runner".
                                if (prc.ProcessName == proc)
                                    KillMacProcessTree(prc, str);
                            }
                        }
                        catch(Exception e)
                        {
                            Console.WriteLine("Failed to parse process '" + line + "' " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Kills a process after first killing all of its descendants, depth-first. pgrep -P lists
        /// the direct children of pid, and each child is handled by a recursive call before the
        /// parent is killed.
        /// </summary>
        private void KillMacProcessTree(Process process, string pid)
        {
            Log.WriteLine(eLog.Verbose, "Killing process tree for process '" + process.ProcessName + ", " + pid + "'");

            Process psProcess = new Process();
            psProcess.StartInfo.FileName = "/bin/bash";
            // The pid is the digit string parsed by the caller, so the shell command always
            // receives a number.
            psProcess.StartInfo.Arguments = " -c 'pgrep -P " + pid + "'";
            psProcess.StartInfo.RedirectStandardOutput = true;
            psProcess.StartInfo.UseShellExecute = false;
            psProcess.StartInfo.CreateNoWindow = true;
            psProcess.Start();

            string processList = psProcess.StandardOutput.ReadToEnd();

            psProcess.WaitForExit();
            psProcess.Close();
            psProcess.Dispose();

            // pgrep prints one child pid per line, so each line is parsed the same way as the ps
            // output.
            using (StringReader reader = new StringReader(processList))
            {
                string line = string.Empty;

                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        string str = new string(line.Trim().TakeWhile(char.IsDigit).ToArray());
                        Process prc = Process.GetProcessById(int.Parse(str));
                        if (prc != null && !prc.HasExited)
                        {
                            // Recursion means grandchildren are killed before children, and
                            // children before the process itself.
                            KillMacProcessTree(prc, str);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Failed to parse process '" + line + "' " + e.Message);
                    }
                }
            }

            // The parent is killed only after its whole subtree has been handled.
            MonoProcessHelper.MonoSafeKill(process);
        }

        /// <summary>
        /// Follows the standard dispose pattern. The finalizer is suppressed because disposal has
        /// already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; no other resources are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~StopProgram()
        {
            Dispose(false);
        }

        #endregion

        #region Target Specific

        /// <summary>
        /// Saves the project first. If the save reports failure the callback returns straight away,
        /// so BuildActive and the module's activation are left exactly as they were.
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
                var arguments = string.Format("/m=android {0}", Targets.TargetMask[TargetManager.Platform]);

                GMAndroidOptions target = Common.GetPlatformOptions<GMAndroidOptions>();
                // When the project has no Android options, the module deactivates and BuildActive
                // returns to Nothing, and no stop command is written.
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                // The default environment for the runtime gets an output file named
                // DestFolder/ProjectName.droid, passed through ToLiteral.
                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".droid"));

                Common.WriteToBuildFile(envVars, "Android Stop", Stop, true);
            });
        }
        /// <summary>
        /// Follows the same save, options check, write and build-file sequence as StopAndroid, but
        /// with HTML5 options and a ".win" output name. Macros and target options are written only
        /// after the options check passes.
        /// </summary>
        internal void StopHTML5(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMHtml5Options target = Common.GetPlatformOptions<GMHtml5Options>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Common.WriteTargetOptions(runtime, "");

                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                Common.WriteToBuildFile(envVars, "HTML5 Stop", Stop, true);
            });
        }
        /// <summary>
        /// Uses the same sequence for iOS, and also puts the selected build device name of the
        /// "ios" device manager into the environment.
        /// </summary>
        internal void StopiOS(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMiOSOptions target = Common.GetPlatformOptions<GMiOSOptions>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Common.WriteiOSTargetOptions(runtime);

                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                // The name of the device chosen for the build is passed through ToLiteral into
                // targetDevice.
                envVars["targetDevice"] = Common.ToLiteral(DeviceManager.GetPlatformDeviceManager("ios").BuildSelectedDeviceName);

                Common.WriteToBuildFile(envVars, "iOS Stop", Stop, true);
            });
        }
        internal void StopLinux(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMLinuxOptions target = Common.GetPlatformOptions<GMLinuxOptions>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Common.WriteTargetOptions(runtime, "");
                Preferences.WriteSteamPreferences();

                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                Common.WriteToBuildFile(envVars, "Linux Stop", Stop, true);
            });
        }
        /// <summary>
        /// Unlike the other targets, the Mac stop does not set compile_output_file_name and relies
        /// only on the default environment.
        /// </summary>
        internal void StopMac(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMMacOptions target = Common.GetPlatformOptions<GMMacOptions>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Common.WriteTargetOptions(runtime, "");
                Preferences.WriteSteamPreferences();

                var envVars = Common.CreateDefaultEnvironment(runtime);
                Common.WriteToBuildFile(envVars, "Mac Stop", Stop, true);
            });
        }

        /// <summary>
        /// Empties IDE.MqttStarts, popping the most recently started device first. Every entry is
        /// removed and logged, but only devices with the NeedsActivation capability are sent a
        /// message.
        /// </summary>
        internal void StopTormeVia(string runtime)
        {
            while (IDE.MqttStarts.Count > 0)
            {
                KeyValuePair<string, IDE.MqttClientDevice> keyvalue = IDE.MqttStarts.Pop();

                // Send an MQTT "stopGame" message if the "NeedsActivation" bit is set in the capabilities
                if (0 != (keyvalue.Value.CapabilitiesCaps & (IDE.MqttClientDevice.Capabilities.NeedsActivation)))
                {
                    // The JSON payload carries the device topic as senderId and the stack key as
                    // url.
                    string content = string.Format("{{ \"senderId\" : \"{0}\", \"url\" : \"{1}\" }}", keyvalue.Value.Topic, keyvalue.Key);
                    // For a device whose Topic is "devices" and whose ID is "7", the message goes
                    // to "devices/7/stopGame" with exactly-once delivery.
                    var message = new MqttApplicationMessageBuilder()
                        .WithTopic($"{keyvalue.Value.Topic}/{keyvalue.Value.ID}/stopGame")
                        .WithPayload(content)
                        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce)
                        .Build();
                    // The publish is started but not awaited, so the loop moves on to the next
                    // device straight away.
                    IDE.MqttClient.PublishAsync(message, CancellationToken.None);
                }

                Log.WriteLine(eLog.Verbose, $"MQTT - stopGame - id={keyvalue.Value.ID}, url={keyvalue.Key}");
            }
        }

        /// <summary>
        /// Same sequence as the other targets, with PS4 options. The PS4 preferences are written
        /// before the target options.
        /// </summary>
        internal void StopPS4(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMPS4Options target = Common.GetPlatformOptions<GMPS4Options>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Preferences.WritePS4Preferences();
                Common.WriteTargetOptions(runtime, "");

                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                Common.WriteToBuildFile(envVars, "PS4 Stop", Stop, true);
            });
        }

        /// <summary>
        /// Same sequence as the other targets, with PS5 options. The PS5 preferences are written
        /// before the target options.
        /// </summary>
        internal void StopPS5(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMPS5Options target = Common.GetPlatformOptions<GMPS5Options>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Preferences.WritePS5Preferences();
                Common.WriteTargetOptions(runtime, "");

                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                Common.WriteToBuildFile(envVars, "PS5 Stop", Stop, true);
            });
        }

        /// <summary>
        /// Same sequence as the other targets, with Switch options. The Switch preferences are
        /// written before the target options.
        /// </summary>
        internal void StopSwitch(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMSwitchOptions target = Common.GetPlatformOptions<GMSwitchOptions>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Preferences.WriteSwitchPreferences();
                Common.WriteTargetOptions(runtime, "");
                
                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                Common.WriteToBuildFile(envVars, "Switch Stop", Stop, true);
            });
        }

        /// <summary>
        /// Same sequence as the other targets, with WASM options and WASM preferences.
        /// </summary>
        internal void StopWASM(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMWasmOptions target = Common.GetPlatformOptions<GMWasmOptions>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Preferences.WriteWASMPreferences();
                Common.WriteTargetOptions(runtime, "");

                var envVars = Common.CreateDefaultEnvironment(runtime);
                // The WASM output name uses the ".wad" extension instead of ".win".
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".wad"));
                Common.WriteToBuildFile(envVars, "WASM Stop", Stop, true);
            });
        }

        /// <summary>
        /// Same sequence as the other targets, with Windows options. Steam preferences are written
        /// after the target options.
        /// </summary>
        internal void StopWindows(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                    return;

                GMWindowsOptions target = Common.GetPlatformOptions<GMWindowsOptions>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Common.WriteTargetOptions(runtime, "");
                Preferences.WriteSteamPreferences();

                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));
                Common.WriteToBuildFile(envVars, "Windows Stop", Stop, true);
            });
        }

        /// <summary>
        /// Same sequence as StopWindows, but the options are checked against the Xbox Series X|S
        /// type.
        /// </summary>
        internal void StopXboxSeriesXS(string runtime)
        {
            IDE.SaveProjectIncremental(_success =>
            {
                if(!_success)
                    return;

                GMXboxSeriesXSOptions target = Common.GetPlatformOptions<GMXboxSeriesXSOptions>();
                if (target == null)
                {
                    PluginManager.DeactivateModule(GetType(), this);
                    Common.BuildActive = eBuildType.Nothing;
                    return;
                }

                Common.WriteMacros();
                Common.WriteTargetOptions(runtime, "");
                Preferences.WriteSteamPreferences();

                var envVars = Common.CreateDefaultEnvironment(runtime);
                envVars["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));                
                Common.WriteToBuildFile(envVars, "XboxSeriesXS Stop", Stop, true);
            });
        }
        #endregion
    }
}
