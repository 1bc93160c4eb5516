/*
 * Routes log messages to LogImplementation when one is set and otherwise to the console with the
 * level as prefix; on the console the prefixed text acts as a composite format string filled from
 * list, so braces in it must be placeholders or escaped.
 */
namespace CorePlugins {
    public static class Log {
        public static ILog? LogImplementation { get; set; }

        internal static void Write(ILog.eLog level, string text, params object[] list) {
            if (LogImplementation != null)
                LogImplementation.Write(level, text, list);
            else
                Console.Write($"{level}: {text}", list);
        }

        internal static void WriteLine(ILog.eLog level, string text, params object[] list) {
            if (LogImplementation != null)
                LogImplementation.WriteLine(level, text, list);
            else
                Console.WriteLine($"{level}: {text}", list);
        }
    }
}
