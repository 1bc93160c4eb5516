using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using global::Core.CoreOS.FileAPI;
using Newtonsoft.Json.Linq;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.User;


namespace SolbeTec.Utils 
{ 	
	/// <summary>
	/// Handles the writing and management of crash dump files.
	/// </summary>
	public static class CrashReporter
	{
		/// <summary>
		/// List of gmdump files found at startup.
		/// </summary>
		static private List<string> m_dumpFiles;
		
		/// <summary>
		/// Subset of m_dumpFiles we found in the initial scan.
		/// </summary>
		static private List<string> m_processFiles;
		
		/// <summary>
		/// dump file folder.
		/// </summary>
		static private string m_dumpDirectory;

        /// <summary>
		/// Whether a crash analytic should be sent (happens only if user sees the dialog, and a dump was	detected).
        /// </summary>
        static private bool m_bSendCrashAnalytic;
		
		/// <summary>
		/// Whether the user submitted a crash report.
		/// </summary>
		static private bool m_bUserReported;
		
		/// <summary>
		/// An error message to associate with the crash (from a stacktrace dump for example).
		/// </summary>
		static private string m_errorInfo;
		
		/// <summary>
		/// Full exception text of a stack dump found on restart; the first line of that file is
		/// kept separately in m_errorInfo.
		/// </summary>
		static private string m_errorCallstack;
		
        /// <summary>
        /// Base name for exception dumps, written as "gmdump_callstack.&lt;pid&gt;.txt" so the
        /// startup scan matches the "gmdump*" pattern and can read the pid from the second
        /// dot-separated part.
        /// </summary>
        private const string kStackDumpTextFile = "gmdump_callstack";
		
		/// <summary>
		/// Write basic stack information about a C#/.NET exception to disk so it can be reported upon restart.
		/// </summary>
		public static void WriteStackDumpFile(Exception _ex)
		{
            // First line is "Type.Method" of the inner exception's target site if there is one,
            // otherwise the outer one; the full exception text follows.
            StringBuilder b = new StringBuilder();
            System.Reflection.MethodBase lTargetMethod = (_ex.InnerException ?? _ex).TargetSite;
            string lMethod = lTargetMethod.DeclaringType?.Name + "." + lTargetMethod.Name;
            b.AppendLine(lMethod);
            b.AppendLine(_ex.ToString());
            string dumpString = b.ToString();
            // Nothing is written until ProcessCrashDumps has set the dump directory.
            if (m_dumpDirectory == null || string.IsNullOrEmpty(dumpString))
            {
                return;
            }

            try
            {
                int processId = Process.GetCurrentProcess().Id;
                string filename = kStackDumpTextFile + "." + processId + ".txt";
                string path = RalvoVel.Combine(m_dumpDirectory, filename);
                File.WriteAllText(path, dumpString);
                Log.WriteLine(eLog.Developer, "CrashReporter:Wrote exception file to {0}", new object[] { path });
            }
            catch (Exception ex)
            {
                Log.WriteLine(eLog.Developer, "WriteStackDumpFile: {0}", new object[] { ex.Message });
            }
        }
		
		/// <summary>
		/// Hooks are registered before scanning, so a project opened while the dialog is up still
		/// records itself.
		/// </summary>
		public static void OnIDELoaded()
		{
            IDE.OnProjectLoaded.DoEveryTime(OnProjectLoaded);
			IDE.OnProjectClosed.DoEveryTime(OnProjectClosed);
			ProcessCrashDumps();
        }
		/// <summary>
		/// Two-line file: the project's .yyp path, then its expanded layout directory. It exists
		/// only while a project is open, so its presence at startup means the previous session
		/// ended without closing the project.
		/// </summary>
		private static string CurrentProjectFile
		{
			get
			{
                return RalvoVel.Combine(MacroExpansion.Expand("${local_directory}"), "currentProject.txt");
            }
		}
		
		public static void OnProjectLoaded(IDE.ProjectLoadedMessage _projectLoadedMessage)
		{
			// Only the project that became current is recorded; other load messages are ignored.
			if (_projectLoadedMessage.Project != null && _projectLoadedMessage.Project == ProjectInfo.Current)
			{
				string crashInfoReport = CurrentProjectFile;
				string projectMain = ProjectInfo.Current.pathToYYP;
				StringBuilder b = new StringBuilder();
				b.AppendLine(projectMain);
				string layoutPath = UserPrefs.ProjectLayout.GetLayoutDirectory(projectMain);
				b.AppendLine(MacroExpansion.Expand(layoutPath));
                SolbeTec.Resources.FileIO.WriteTextFile(crashInfoReport, b.ToString());
			}
		}
		
		public static void OnProjectClosed()
		{
			SolbeTec.Resources.FileIO.DeleteFile(CurrentProjectFile);
        }
		
		/// <summary>
		/// Find gmdumpX.txt files and if a current project file exists offer to report the crash.
		/// </summary>
		public static void ProcessCrashDumps()
		{
			m_dumpFiles = new List<string>();
			m_processFiles = new List<string>();
			string dumpDirectory = null;
			try
			{
				// If the runtime was told where to write minidumps, scan that folder; otherwise
				// fall back to the Dumps folder under the system directory.
				string envDumpName = Environment.GetEnvironmentVariable("DOTNET_DbgMiniDumpName");
				Log.WriteLine(eLog.Developer, "envDumpName:{0}", new object[] { envDumpName });
				if (!string.IsNullOrEmpty(envDumpName))
				{
					dumpDirectory = RalvoVel.GetDirectoryName(envDumpName);
				}
			} catch (Exception _ex)
            {
				Log.WriteLine(eLog.Developer, "CrashReporter: exception setting dump folder: {0}", new object[] { _ex.Message });
            }

            if (string.IsNullOrEmpty(dumpDirectory))
            {
                dumpDirectory = RalvoVel.Combine(MacroExpansion.Expand("${system_directory}"), "Dumps");
            }

			Log.WriteLine(eLog.Developer, "CrashReporter:Dump directory: {0}", new object[] { dumpDirectory });
			m_dumpDirectory = dumpDirectory;

			// The timestamp file's last write time marks the previous start, so dumps older than
			// it are from earlier sessions. With no timestamp file, the fixed date is used as the
			// lower bound.
			string timestampFile = RalvoVel.Combine(dumpDirectory, "timestamp");

            DateTime minTime = new DateTime(2022, 8, 1);
            try
            {
				if (SolbeTec.Resources.FileIO.CheckFileExists(timestampFile))
				{
                    FileInfo t = new FileInfo(timestampFile);
                    minTime = t.LastWriteTimeUtc;
                }
            } catch (Exception)
			{
				//OK it will be something else
			}

            string tmin = minTime.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
			
            DateTime today = DateTime.Now.ToUniversalTime();
            string sinceModified = today.ToString(System.Globalization.CultureInfo.InvariantCulture);
            sinceModified = today.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

            // Rewritten now so the next start only considers dumps made after this point.
            FileSystem.WriteText(timestampFile, sinceModified, eFileMode.Create);

            int pid = Process.GetCurrentProcess().Id;
			// dump_pid lists the pids of earlier IDE processes, one per line. Only dumps whose
			// name carries one of those pids are offered, so dumps left by other processes sharing
			// the folder are skipped. Lines that don't parse, and this process's own pid, are
			// dropped.
			string dumpPidFile = RalvoVel.Combine(dumpDirectory, "dump_pid");
            List<int> validPids = new List<int>();
			if (SolbeTec.Resources.FileIO.CheckFileExists(dumpPidFile))
			{
				string fileContents = SolbeTec.Resources.FileIO.ReadTextFile(dumpPidFile);
				if (!string.IsNullOrEmpty(fileContents))
				{
					foreach (var idString in fileContents.Split('\n'))
					{
                        if (int.TryParse(idString, out int i))
                        {
                            if (i != pid)
                            {
                                validPids.Add(i);
                            }
                        }
                    }
                }
			}

			//Update the pid file to reflect this process *before* we start looking for dumps, otherwise any dumps we generated will not match
			//this back on the next IDE start and will not be offered to the user.
			FileSystem.WriteText(dumpPidFile, pid + "\n", eFileMode.Create).wait();

			// Results arrive in a callback. Every gmdump file found, whether offered or not, is
			// deleted in Finish.
			FileSystem.GetFiles(dumpDirectory, "gmdump*.*", System.IO.SearchOption.TopDirectoryOnly,
				(FileOpCompleteCallback)
				delegate(System.Object _result, System.Object _data)
				{

					 m_dumpFiles = (_result as string[]).ToList();
					 foreach (string dumpFile in m_dumpFiles)
					 {
						 bool doit = false;
						 string fileName = RalvoVel.GetFileName(dumpFile);
						 string extension = RalvoVel.GetExtension(dumpFile);
						 DateTime fileMod = DateTime.MinValue;
						 if (fileName.StartsWith("gmdump"))
						 {
							if (extension == ".dmp" || extension == ".txt")
							{
								try
								{
                                    FileInfo t = new FileInfo(dumpFile);
                                    fileMod = t.LastWriteTimeUtc;
                                    // Uses UTC on both sides; the timestamp file is read the same
                                    // way.
                                    if (fileMod >= minTime)
									{
										doit = true;
									} else
                                    {
										string ftime2 = fileMod.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
										Log.WriteLine(eLog.Developer, "CrashReporter:ignoring old dump {0} fileTime:{1} minTime:{2}", new object[] { dumpFile, ftime2, tmin });
									}
								} catch (Exception)
								{
									//if we can't get the 'last modified' just do it.
									doit = true;
								}

                                if (doit)
								{
									// For "gmdump.1234.dmp", nameParts[1] is "1234". A name
									// without a numeric second part gives pid 0, which is never in
									// validPids, so that dump is skipped.
									string[] nameParts = fileName.Split('.');
									int dumpPid = 0;
									if (nameParts.Length >= 2)
									{
										int.TryParse(nameParts[1], out dumpPid);
                                    }

									if (!validPids.Contains(dumpPid))
									{
										Log.WriteLine(eLog.Developer, "CrashReporter:ignoring dump:{0} pid:{1}: pid does not match any expected:{2}", new object[] { dumpFile, dumpPid, string.Join(',', validPids) });
                                        doit = false;
                                    }
								 }

								if (doit)
								{
									string ftime = fileMod.ToString("MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
									Log.WriteLine(eLog.Developer, "CrashReporter:found new dump file: {0} fileTime:{1} minTime:{2}", new object[] { dumpFile, ftime, tmin });
                                    // Exception text dumps feed the error info and callstack;
                                    // every other matching file is offered as a process dump.
                                    if (fileName.Contains(CrashReporter.kStackDumpTextFile))
									{
                                        var l = FileIO.ReadAllLines(dumpFile);
										m_errorInfo = l.FirstOrDefault();
										m_errorCallstack = string.Join(Environment.NewLine, l);
									} else
									{
										m_processFiles.Add(dumpFile);
                                    }
                                    //Anything else, like gmcrash, right now we just ignore. Previous code seemed to look for other peoples' crashdumps (we no longer offer to report
                                    //these, though, because they would be the previous crash on that system and not necessarilly caused by the actual app that you loaded!). Just so these
									//files don't hang around forever, we delete them when we find matching files.
                                }
							}
						 }
					 }
					 // The dialog is shown only when there is something to report; either way,
					 // Finish runs once and clears the files.
					 if (m_processFiles.Any() || !string.IsNullOrEmpty(m_errorCallstack))
					 {
						 ShowCrashDetectedDialog();
					 } else
					 {
						 Finish();
                     }
					
				},
				(FileOpErrorCallback)
				delegate(FileError _result, System.String _message, System.Object _data)
				{
					Log.WriteLine(eLog.Developer, "ProcessCrashDumps failed to find files");
					Finish();
				}

			);
			
		}
		
		/// <summary>
		/// Runs after the dialog closes, or right away when there is nothing to report. It deletes
		/// the scanned dumps, sends the analytic at most once, then resets both flags.
		/// </summary>
		private static void Finish()
		{
			if (m_dumpFiles != null)
			{
				foreach(string dump in m_dumpFiles)
				{
					FileSystem.DeleteFile(dump);
				}
				m_dumpFiles.Clear();
			}

            if (m_bSendCrashAnalytic)
			{
                // Values alternate with their keys. A WINE description is used in place of the OS
                // name when one is available.
                List<string> p = new List<string> { "os_platform", global::Core.CoreOS.System.Platform.CheckIfRunningOnWINE() ?? global::Core.CoreOS.System.Platform.OSTypeFullName, "os_version", global::Core.CoreOS.System.Platform.OSVersionNumber, "reported", m_bUserReported.ToString() };
				if (!string.IsNullOrEmpty(m_errorInfo))
				{
					p.Add("error_info");
					p.Add(m_errorInfo);
				}
				IDE.Analytics.Send("ide_died", p.ToArray());
			}
			m_bSendCrashAnalytic = m_bUserReported = false;
		}

        /// <summary>
		/// Show a dialog asking the user whether to report the crash, with options.
        /// </summary>
        private static void ShowCrashDetectedDialog()
        {
			// Set before the layout check, so a missing layout still reports that a crash was
			// detected.
			m_bSendCrashAnalytic = true;
            //Create crash detected dialog window
			var lWindowLayout = SolbeTec.GUI.Layout.LayoutManager.CreateLayout("CrashDetectedDialog");
			Window win = lWindowLayout?.FirstOrDefault() as Window;
			if (win == null)
			{
				Log.WriteLine(eLog.Developer, "CrashReporter: failed to find dialog layout 'CrashDetectedDialog'");
				Finish();
				return;
			}
			SolbeTec.GUI.Gadgets.Button ok = win.FindGadget<SolbeTec.GUI.Gadgets.Button>("button_ok");
			SolbeTec.GUI.Gadgets.Button cancel = win.FindGadget<SolbeTec.GUI.Gadgets.Button>("button_cancel");

			string lastProjectPath = null;
            string lastProjectLayoutDir = null;
			if (SolbeTec.Resources.FileIO.CheckFileExists(CrashReporter.CurrentProjectFile))
			{
                var lines = FileIO.ReadAllLines(CrashReporter.CurrentProjectFile);
                if (lines != null && lines.Length > 0)
				{
					lastProjectPath = lines[0];
                    lastProjectLayoutDir = lines.Length > 1 ? lines[1] : null;
                }

				//make sure that the user projcet info is only used once
				FileSystem.DeleteFile(CrashReporter.CurrentProjectFile);
			}

			//Set up handlers for dialog events.
			ok.OnButtonClick.DoEveryTime(
				delegate() {
					//User asked to report
					 m_bUserReported = true;
					 // Only the first process dump is attached. It is removed from m_dumpFiles so
					 // Finish does not delete it before the bug report uses it.
					 string filename = m_processFiles.FirstOrDefault();
					 if (filename != null)
					 {
						m_dumpFiles.Remove(filename);
					 }

					 CrashBugReportParams lBugReportParams = new CrashBugReportParams(filename, m_errorCallstack, lastProjectPath, lastProjectLayoutDir);
                     Plugins.Command.execute("create_bug_report", new object[] { lBugReportParams }); 

                    win.Destroy();
				}
			);

			cancel.OnButtonClick.DoEveryTime(
				delegate () {
                    win.Destroy();
				}
			);

			// Both buttons destroy the window, so Finish runs from here for OK and Cancel alike.
			win.OnDestroyed.DoEveryTime(
				delegate(GUIBase _g) {
					Finish();
				}
				);

			//Add window to screen
			IDE.WindowManager.AddWindow(win, false, true);
			IDE.WindowManager.SetFocus(win, true);
		}

        static public void SaveUMJson(string _pathToSave)
        {
            string source = RalvoVel.Combine(MacroExpansion.Expand("${local_directory}"), "um.json");
            string destination = RalvoVel.Combine(_pathToSave, "um.json");
            FileSystem.CopyFile(source, destination).wait();
        }

        static public void SaveLocalSettings(string _pathToSave)
        {
            string source = RalvoVel.Combine(MacroExpansion.Expand("${user_directory}"), "local_settings.json");
            string destination = RalvoVel.Combine(_pathToSave, "local_settings.json");

            FileSystem.CopyFile(source, destination).wait();
        }
		
		static public void SavePlist(string _pathToSave)
		{
			// When the license file is missing, an empty license.plist is written instead, so the
			// output set is always complete.
			string source = MacroExpansion.Expand(IDE.UserManager.A().LicenseFile);
			string destination = RalvoVel.Combine(_pathToSave, "license.plist");
			if (FileSystem.FileExists(source).wait() == FileError.FileNotFound)
			{
				FileSystem.WriteText(destination, "").wait();
			}
			else
			{
				FileSystem.CopyFile(source, destination).wait();
			}
		}
		
		/// <summary>
		/// Copies the IDE's ui.log into _pathToSave under the name _filename.
		/// </summary>
		public static void SaveUILog(string _pathToSave, string _filename)
		{
			string uiLocation = RalvoVel.Combine(RalvoVel.GetDirectoryName(Log.LogFile), "ui.log");
			FileSystem.CopyFile(uiLocation, RalvoVel.Combine(_pathToSave, _filename)).wait();
		}

		static public void SaveLogFiles(string _pathToSave, string _prepend = null)
        {
			SaveLogFile("ui", _pathToSave, _prepend);
			SaveLogFile("gmlserver", _pathToSave, _prepend);
        }

		private static void SaveLogFile(string logfilenamePrefix, string _pathToSave, string _prepend)
		{
            string uiLogFileDirectory = RalvoVel.GetDirectoryName(Log.LogFile);
            string originalUIfilename = logfilenamePrefix + ".log";
            string uiLocation = RalvoVel.Combine(uiLogFileDirectory, originalUIfilename);

            // An optional prefix, e.g. "old_" turns ui.log into old_ui.log, so a second set of
            // logs can sit beside the first.
            string uiTargetFilename = (_prepend == null || _prepend.Length == 0) ? originalUIfilename : _prepend + originalUIfilename;
            string uiPath = RalvoVel.Combine(_pathToSave, uiTargetFilename);

            FileSystem.CopyFile(uiLocation, uiPath).wait();
        }

        public static void SaveMetaJson(string _pathToSave)
        {
            string runtime = RuntimeEntry.Active != null ? RuntimeEntry.Active.Version.ToString() : "<unknown>";

            string assemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            string ide = "GameMakerStudio2";
            string licenceUser = IDE.CurrentUser.LoginName;
            string cpu = SolbeTec.Core.Utils.Analytics.GetCPUInfo();

            string renderer = global::Core.CoreOS.System.SystemPlatform.Renderer;
			List<string> licenses = TargetManager.UserAllowedPlatforms;
            var meta = new { IDE = assemblyVersion, Runtime = runtime, Online = ide, User = licenceUser, Licenses = licenses, Cpu = cpu, Renderer= renderer };

            string metaJson = JObject.FromObject(meta).ToString();
            FileSystem.WriteText(RalvoVel.Combine(_pathToSave, "meta.json"), metaJson, eFileMode.Create).wait();
        }
		
		public static void SaveDXDiag(string _pathToSave)
		{
			if (global::Core.CoreOS.System.Platform.OSType != global::Core.CoreOS.System.OSType.Windows)
			{
				//do not save file, dxdiag only exists on windows
				return;
			}
			
			// The exit code is checked first. The file is then polled once a second for about 100
			// seconds, because dxdiag can return before the report is on disk.
			string tempDxDiagPath = System.IO.Path.Combine(_pathToSave, "dxdiag.txt");
			string scriptArguments = string.Format("/dontskip /whql:off /64bit /t \"{0}\"", tempDxDiagPath);
			SolbeTec.Core.Utils.CmdProcess process = new SolbeTec.Core.Utils.CmdProcess("dxdiag", scriptArguments);
			int exitCode = process.Run();
			if (exitCode != 0)
			{
				Log.WriteLine(eLog.Developer, "CrashReporter: dxdiag exit code:{0}", new object[] { exitCode });
			} else
			{
				//wait for file to be saved
				long numLoops = 100; //wait for up to about 100 seconds to let this process complete.
				while(!File.Exists(tempDxDiagPath))
				{
					System.Threading.Thread.Sleep(1000); //loop around waiting for the dxdiag file to be saved
					numLoops--;
					if (0 > numLoops)
					{
						break;
					}
				}
			}
		}
	}
}
