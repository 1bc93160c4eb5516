using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Cleans the current program's build output through the build tool, as its siblings
    /// RunProgram and StopProgram run and stop it: the project is saved, the macros and target
    /// options written, and the "&lt;platform&gt; Clean" step handed to WriteToBuildFile. The
    /// build menu passes a second parameter naming a narrower step ("CleanCode", "CleanGraphics",
    /// "CleanAudio") that takes the place of "Clean". The module stays active only while a clean
    /// runs.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Clean Program", "Clean the current program")]
    class CleanProgram : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// The build tool's platform names, by the target manager's platform ids.
        /// </summary>
        private static readonly Dictionary<string, string> ms_toolPlatformNames = new Dictionary<string, string>
        {
            { "Windows", "Windows" }, { "HTML5", "HTML5" }, { "Mac", "Mac" }, { "ios", "iOS" }, { "tvos", "tvos" },
            { "android", "Android" }, { "ps4", "PS4" }, { "ps5", "PS5" }, { "xboxseriesxs", "XboxSeriesXS" },
            { "Linux", "Linux" }, { "switch", "Switch" }, { "wasm", "WASM" }, { "tormevia", "TormeVia" },
        };

        public ModulePackage Package { get; private set; }

        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;

            string platform = TargetManager.Platform;
            if ("Test" == platform)
            {
                platform = TargetManager.TestPlatform_Actual;
            }

            // A clean waits for no running build: while one is active, or with no platform or
            // project, the module only deactivates itself.
            if (platform == null || !ms_toolPlatformNames.TryGetValue(platform, out string toolPlatform)
                || Common.BuildActive != eBuildType.Nothing || !Common.CheckProject())
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            string step = (_ide.Params != null && _ide.Params.Length > 1 ? _ide.Params[1] as string : null) ?? "Clean";
            string runtime = TargetManager.Runtime;

            IDE.SaveProjectIncremental(_success =>
            {
                if (!_success)
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }

                Common.BuildActive = eBuildType.Clean;
                StudioConsole.WriteLine("---------- CLEANING ----------");
                Common.WriteMacros();
                Common.WriteTargetOptions(runtime, "");

                Dictionary<string, string> macros = Common.CreateDefaultEnvironment(runtime);
                macros["compile_output_file_name"] = Common.ToLiteral(RalvoVel.Combine(Common.DestFolder(runtime), Common.ProjectName + ".win"));

                Common.WriteToBuildFile(macros, toolPlatform + " " + step, CleanComplete);
            });
        }

        private void CleanComplete(int _exitCode)
        {
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            Common.BuildActive = eBuildType.Nothing;
        }

        public void Dispose()
        {
        }
    }
}
