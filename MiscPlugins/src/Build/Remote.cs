/*
 * Starts remote builds. RunRemote saves the project incrementally, then on the window manager's
 * next pre-process tick draws a new DestRandom and passes a "Run" request to RemoteIgor.
 * PackageRemote does the same immediately, using the build type and output path.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    class Remote
    {
        static CmdProcess mBuildProcess;
        static Random mDestRandom = new Random();
        /// <summary>
        /// Both entry points share this value and rewrite it on every call, so it holds the value
        /// of the latest request.
        /// </summary>
        internal static int DestRandom = 0;

        static void RemoteIgor(string command, string platform, string runtime, bool _bDebug, string target_file, CmdProcess.OnCmdCompletion on_complete)
        {
        }

        public static void RunRemote(string platform, string runtime, bool _bDebug, CmdProcess.OnCmdCompletion on_complete)
        {
            IDE.SaveProjectIncremental((bool _success) =>
            {
                WindowManager.OnPreProcess.DoOnce((TimeSpan _dt) =>
                {
                    DestRandom = mDestRandom.Next();
                    RemoteIgor("Run", platform, runtime, _bDebug, null, on_complete);
                });
            });
        }

        public static void PackageRemote(string platform, string runtime, string build_type, string path, CmdProcess.OnCmdCompletion on_complete)
        {
            DestRandom = mDestRandom.Next();
            RemoteIgor(build_type, platform, runtime, false, path, on_complete);
        }
    }
}
