/*
 * Sends each message that passes one of two level thresholds to the console, a log file and an
 * in-memory buffer that GetLog returns as text. Initialise must run after MacroExpansion is ready.
 * It picks a session tag, points LogFile at the prefix in the system directory, merges a leftover
 * crash log, archives an oversized file and deletes old archives. WriteToFile opens, writes and
 * closes the file for every message under a lock, and asks MakeLogFileName for another path when
 * that fails. The levels, locks and memory buffer are static and shared by all instances, while
 * LogFile belongs to each instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using SolbeTec.Resources;
using SolbeTec.FileAPI;

namespace SolbeTec.Core.Utils
{
    public class Logger : ILog
    {
        /// <summary>
        /// Four hex characters chosen in Initialise and shown in every timestamp, so lines from
        /// different sessions in one file can be told apart; it stays empty until then.
        /// </summary>
        private static string SessionID = string.Empty;
        /// <summary>
        /// A message passes a threshold when its level value is less than or equal to it, so lower
        /// eLog values are the more important ones.
        /// </summary>
        public static eLog Level = eLog.Verbose;
        public static eLog FileLevel = eLog.Verbose;

        private static object lockConsoleObject = new object();
        private static object lockFileObject = new object();
        private static object lockInMemoryLogObject = new object();

        /// <summary>
        /// Starts with 64 KiB of capacity and grows as needed; nothing clears it, so it keeps every
        /// message that passed either threshold for the life of the process.
        /// </summary>
        private static MemoryStream LogMemoryStream = new MemoryStream(65536);
        private static StreamWriter InMemoryLog = new StreamWriter(LogMemoryStream);

        public string LogFilenamePrefix { get; private set; }
        public string LogFile { get; private set; }

        private static string CurrentTime
        {
            // Produces a prefix such as "[10:15:30:042(ab12)] ", with the time in the current
            // culture's long format and the milliseconds padded to three digits.
            get => $"[{DateTime.Now.ToLongTimeString()}:{DateTime.Now.Millisecond:000.##}({SessionID})] ";
        }

        static Random log_rnd;

        public Logger(string logFilenamePrefix)
        {
            // A null prefix is rejected here, so the file-name code can rely on it.
            LogFilenamePrefix = logFilenamePrefix ?? throw new ArgumentNullException(nameof(logFilenamePrefix));
        }

        /// <summary>
        /// Tries prefix1.log, prefix2.log and so on in the system directory, returning true at the
        /// first that opens for writing. An existing file is appended to, and failing on one moves
        /// on to the next number for up to 100 attempts. Failing to create a new file goes straight
        /// to the fallback below. The loop ends only through its return statements.
        /// </summary>
        internal bool MakeLogFileName()
        {
            int fileNumber = 1;
            int triesLeft = 100;
            bool result = false;
            while (!result)
            {
                FileMode mode = FileMode.Create;
                LogFile = RalvoVel.Combine(MacroExpansion.Expand("${system_directory}"), (LogFilenamePrefix) + fileNumber.ToString() + ".log");
                fileNumber++;
                try
                {
                    if (File.Exists(LogFile))
                    {
                        mode = FileMode.Append;
                    }
                    using (FileStream fileStream = File.Open(LogFile, mode, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {
                        streamWriter.WriteLine(Logger.CurrentTime + "Critical error:  Logfile locked");
                    }
                    return true;
                }
                catch
                {
                    if (mode == FileMode.Create)
                    {
                        // After the decrement below this becomes -101, so the fallback branch runs
                        // on this same pass.
                        triesLeft = -100;
                        fileNumber = log_rnd.Next();
                    }
                }
                triesLeft--;
                if (triesLeft <= 0)
                {
                    // Fallback: writes a note to a fixed file under LocalApplicationData, creating
                    // that folder first if needed, and returns false with LogFile left pointing at
                    // that file.
                    if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                    {
                        try
                        {
                            FileIO.CreateFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                        }
                        catch (Exception)
                        {
                            InMemoryLog.WriteLine("Critical Error: Can't write to log file, all locations are write protected.");
                            Console.WriteLine("Critical Error: Can't write to log file, all locations are write protected.");
                            return false;
                        }
                    }

                    LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameMakerStudio2FatalError.log");
                    try
                    {
                        if (File.Exists(LogFile))
                        {
                            mode = FileMode.Append;
                        }
                        using (var f = File.Open(LogFile, mode, FileAccess.Write, FileShare.ReadWrite))
                        {
                            using (var s = new StreamWriter(f))
                            {
                                s.WriteLine(Logger.CurrentTime + "Fatal error:  Can not write to log file location.");
                            }
                        }
                        return false;
                    }
                    catch
                    {
                        try
                        {
                            // GetTempFileName creates an empty temporary file and returns its
                            // path; the method then returns true with LogFile set to it.
                            LogFile = System.IO.Path.GetTempFileName();
                        }
                        catch
                        {
                            InMemoryLog.WriteLine("Critical Error: Can't create log file anywhere. Path to log: " + LogFile);
                        }
                    }
                    return true;
                }
            }
            return false;
        }



        public void Initialise()
        {
            // A non-null LogFile means the logger is already set up, so repeat calls, including
            // the one in WriteToFile, do nothing.
            if (LogFile != null)
                return;

            log_rnd = new Random();
            if (!MacroExpansion.IsReady())
                throw new Exception("Error: MacroExpansion system needs to be initialised before Log system");

            string g = Guid.NewGuid().ToString().Replace("-", "");
            // A GUID without dashes has 32 hex characters, so the start offset 0 to 27 always
            // leaves room for four characters.
            SessionID = g.Substring(log_rnd.Next(0, g.Length - 4), 4);

            string folder_output = MacroExpansion.Expand("${system_directory}");
            // LogFile is set before any write below, so WriteToFile does not call back into
            // Initialise.
            LogFile = RalvoVel.Combine(folder_output, LogFilenamePrefix + ".log");
            if (!Directory.Exists(folder_output))
            {
                FileIO.CreateFolder(folder_output);
            }
            try
            {
                // Check for crash log and save to the log file
                string logCrash = RalvoVel.Combine(MacroExpansion.Expand("${system_directory}"), LogFilenamePrefix + "_crash.log");
                if (File.Exists(logCrash))
                {
                    // Read the log
                    string logContents = File.ReadAllText(logCrash);

                    // write it to the log.txt, we need to do it this way because the Log file is open!
                    WriteToFile(logContents, true);

                    // Delete the temp log file
                    File.Delete(logCrash);
                }
            }
            catch (Exception)
            {
                // Not an issue
            }

            try
            {
                // Archives the file once it exceeds 512000 bytes and deletes archives older than
                // 5184000 seconds, which is 60 days.
                CheckAndArchiveLogFile(LogFile, 512000L, 5184000L);
            }
            catch (UnauthorizedAccessException ex)
            {
                // With LogFile already set, these warnings go through the normal level checks and
                // reach the file.
                WriteLine(eLog.Developer, $"WARNING: Unable to archive '{LogFile}', {ex.Message}");
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                WriteLine(eLog.Developer, "Log file directory does not exist " + ex.Message);
            }
            catch (Exception ex)
            {
                YYDebug.PrintException("Log Initialise failed archiving log files", ex, "Initialise");
            }

            string curDate = System.DateTime.Now.ToShortDateString();
            // Write out initial standardised string to start this file
            WriteLine(eLog.Default, $"**************************************  {curDate}  **************************************");

            WriteLine(eLog.Default, "Logger.Initialise");
        }

        /// <summary>
        /// When the log is larger than _maxSize it is gzipped to name-yyyy-MM-dd-hh-mm-ss.gz in the
        /// same folder and then deleted, so the next write starts a fresh file.
        /// </summary>
        private void CheckAndArchiveLogFile(string _logFile, long _maxSize, long _oldest)
        {
            string name = RalvoVel.GetFileNameWithoutExtension(_logFile);
            string directory = RalvoVel.GetDirectoryName(_logFile);
            if (File.Exists(_logFile))
            {
                FileInfo fileInfo = new FileInfo(_logFile);
                if (fileInfo.Length > _maxSize)
                {
                    string archiveFile = $"{name}-{DateTime.Now.ToString("yyyy-MM-dd-hh-mm-ss")}.gz";
                    using (FileStream source = fileInfo.OpenRead())
                    using (FileStream destinationFileStream = new FileStream(RalvoVel.Combine(directory, archiveFile), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    using (GZipStream destination = new GZipStream(destinationFileStream, CompressionMode.Compress))
                    {
                        byte[] buffer = new byte[2048];
                        bool retry = false;
                        // The finally sets retry, so the copy pass runs once whether or not it
                        // throws; an exception still reaches the handlers in Initialise.
                        while (!retry)
                        {
                            source.Position = 0;
                            destinationFileStream.Position = 0;
                            long copyCount = 0;
                            try
                            {
                                // Copies in 2048-byte chunks until the length read from FileInfo
                                // before the copy has been written.
                                while (copyCount < fileInfo.Length)
                                {
                                    int bytesRead = source.Read(buffer, 0, buffer.Length);
                                    destination.Write(buffer, 0, bytesRead);
                                    copyCount += bytesRead;
                                }
                            }
                            finally
                            {
                                retry = true;
                            }
                        }
                    }

                    File.Delete(_logFile);
                }
            }

            // Clean out archived logs last written more than _oldest seconds ago
            string[] files = Directory.GetFiles(directory, $"{name}*.gz", SearchOption.TopDirectoryOnly);
            DateTime now = DateTime.UtcNow;
            foreach (string file in files)
            {
                FileInfo info = new FileInfo(file);
                if ((now - info.LastWriteTimeUtc).TotalSeconds > _oldest)
                {
                    WriteLine(eLog.Verbose, "!!!!!****!!!!! - Deleting old log archive - {0}", file);
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Raising the importance needed means that during shutdown only Critical file messages and
        /// console messages at Default or above get through.
        /// </summary>
        internal static void Quit()
        {
            // we need to clear this in case we need to write something in the process of quiting
            Level = eLog.Default;
            FileLevel = eLog.Critical;
        }

        private static bool ShouldWriteToFile(eLog _level)
        {
            return _level <= FileLevel;
        }

        private static bool ShouldWriteToConsole(eLog _level)
        {
            return _level <= Level;
        }

        private static bool ShouldWrite(eLog _level)
        {
            // The in-memory buffer takes whatever passes either threshold, so it can hold messages
            // that reached neither the file nor the console.
            return (ShouldWriteToConsole(_level) || ShouldWriteToFile(_level));
        }

        /// <summary>
        /// Each call opens, writes one timestamped line and closes the file under the file lock.
        /// Passing false for _append truncates the file. After each failure MakeLogFileName picks a
        /// new LogFile and the write is tried again, up to 10 times; after that the message is lost
        /// from the file.
        /// </summary>
        private void WriteToFile(string _text, bool _append = true)
        {
            if (LogFile == null)
                Initialise();

            lock (lockFileObject)
            {
                int tries = 10;

                while (tries > 0)
                {
                    try
                    {
                        FileMode mode = FileMode.Create;
                        if (_append)
                            mode = FileMode.Append;

                        // Existence is checked before the open, so access is granted only to a
                        // file this call has just created.
                        bool fileExists = File.Exists(LogFile);

                        using (FileStream fileStream = File.Open(LogFile, mode, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter streamWriter = new StreamWriter(fileStream))
                        {
                            streamWriter.WriteLine(CurrentTime + _text);
                        }
                        

                        if (!fileExists)
                        {
                            // This should prevent file permission problems when running YYC
                            FileSystem.GrantEveryoneAccess(LogFile);
                        }
                        return;
                    }
                    catch (Exception e)
                    {
                        // The console write is guarded as well, so an unusable console cannot end
                        // the retry loop.
                        try
                        {
                            Console.WriteLine(e.Message);
                        }
                        catch { }
                        MakeLogFileName();
                        tries--;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike WriteLine, this always formats, so literal braces in _text must be doubled even
        /// when no arguments are given. The file still gets a full timestamped line, while the
        /// console and memory copies get no newline.
        /// </summary>
        public void Write(eLog _level, string _text, params object[] _list)
        {
            if (ShouldWrite(_level))
            {
                string consoleOut = string.Format(_text, _list);
                if (ShouldWriteToConsole(_level))
                {
                    lock (lockConsoleObject)
                    {
                        Console.Write(consoleOut);
                    }
                }
                if (ShouldWriteToFile(_level))
                {
                    WriteToFile(consoleOut);
                }
                lock (lockInMemoryLogObject)
                {
                    InMemoryLog.Write(consoleOut);
                }
            }
        }

        public void WriteLine(eLog _level, string _text, params object[] _list)
        {
            if (ShouldWrite(_level))
            {
                string consoleOut = "";
                // Without arguments the text is used as it is, so braces in it, as in JSON, are
                // kept rather than parsed as placeholders.
                if (_list.Length != 0)
                    consoleOut = string.Format(_text, _list);
                else
                    consoleOut = _text;
                if (ShouldWriteToConsole(_level))
                {
                    lock (lockConsoleObject)
                    {
                        Console.WriteLine(consoleOut);
                    }
                }
                if (ShouldWriteToFile(_level))
                {
                    WriteToFile(consoleOut);
                }
                lock (lockInMemoryLogObject)
                {
                    InMemoryLog.WriteLine(consoleOut);
                }
            }
        }

        /// <summary>
        /// Flushing under the lock moves text buffered in the writer into the stream before it is
        /// copied. The bytes are decoded as ASCII, so any non-ASCII character comes back as '?'.
        /// </summary>
        public string GetLog()
        {
            lock (lockInMemoryLogObject)
            {
                InMemoryLog.Flush();
            }
            return System.Text.Encoding.ASCII.GetString(LogMemoryStream.ToArray());
        }
    }
}
