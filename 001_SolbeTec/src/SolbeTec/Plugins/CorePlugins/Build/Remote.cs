/*
 * Starts remote run and package operations for a platform. RunRemote first saves the project
 * incrementally. Then, on the next window manager pre-process pass, it draws a new DestRandom
 * value and calls RemoteIgor with "Run". PackageRemote draws the value and calls RemoteIgor at
 * once with the given build type and path. DestRandom is static, so each call replaces the value
 * seen by later readers.
 */
using System;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Progress;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Core.Services;

namespace SolbeTec.Plugins.CorePlugins.Build
{
	internal class Remote
	{
		static CmdProcess mBuildProcess = null;

        private static Random mDestRandom =  new Random();
        internal static int DestRandom = 0;

		private static void RemoteIgor(string command, string platform, string runtime, bool _bDebug, string target_file, CmdProcess.OnCmdCompletion on_complete)
		{
		}

		public static void RunRemote(string platform, string runtime, bool _bDebug, CmdProcess.OnCmdCompletion on_complete)
		{
			// save out any included files
			IDE.SaveProjectIncremental(
				delegate (bool _success)
				{
					{
						// The handler removes itself on its first call, so the run starts once, on
						// the pre-process pass after the save callback.
						WindowManager.OnPreProcess += delegate (TimeSpan _dt)
						{
							WindowManager.OnPreProcess.RemoveThis();

                            DestRandom = mDestRandom.Next();
                            RemoteIgor("Run", platform, runtime, _bDebug, null, on_complete);
						};
					}
				});
		}

		public static void PackageRemote(string platform, string runtime, string build_type, string path, CmdProcess.OnCmdCompletion on_complete)
		{
            DestRandom = mDestRandom.Next();
            RemoteIgor(build_type, platform, runtime, false, path, on_complete);
		}
	}

}
