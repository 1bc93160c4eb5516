/*
 * Routes log calls to a replaceable ILog implementation held in Logger. When none is set, Write
 * and WriteLine fall back to the console, prefixed with the level, while LogFile and GetLog throw.
 * Initialise installs a file-backed Logger and calls its Initialise only when no implementation
 * exists yet, so an implementation assigned earlier is kept.
 */
using System;

namespace SolbeTec.Core.Utils
{
    public static class Log
    {
        public static string LogFile { get { if (Logger == null) { throw new InvalidOperationException("No log implementation has been provided"); } return Logger.LogFile; } }

        public static ILog Logger { get; set; }

        // For console runners, if we don't call this we will log to standard output without a file
        public static void Initialise(string logFilenamePrefix)
        {
            if (Logger == null)
            {
                Logger = new Logger(logFilenamePrefix);
                Logger.Initialise();
            }
        }

        public static void Write(eLog level, string text, params object[] list)
        {
            if (Logger != null)
            {
                Logger.Write(level, text, list);
            }
            else
            {
                // The text is placed inside the format string, so {0}-style placeholders in it are
                // still filled from list, and the output is prefixed with the level name.
                Console.Write($"{level}: {text}", list);
            }
        }

        public static void WriteLine(eLog level, string text, params object[] list)
        {
            if (Logger != null)
            {
                Logger.WriteLine(level, text, list);
            }
            else
            {
                Console.WriteLine($"{level}: {text}", list);
            }
        }

        public static string GetLog()
        {
            if (Logger == null) { throw new InvalidOperationException("No log implementation has been provided"); }
            return Logger.GetLog();
        }
    }
}
