namespace SolbeTec.Utils
{
    /// <summary>
    /// What the crash reporter hands the bug report: the crash dump, the call stack of the error,
    /// and the project (and its layout folder) open at the time.
    /// </summary>
    public class CrashBugReportParams
    {
        public readonly string dumpFile;
        public readonly string callstack;
        public readonly string projectPath;
        public readonly string projectLayoutDir;

        public CrashBugReportParams(string _dumpFile, string _callstack, string _projectPath, string _projectLayoutDir)
        {
            dumpFile = _dumpFile;
            callstack = _callstack;
            projectPath = _projectPath;
            projectLayoutDir = _projectLayoutDir;
        }
    }
}
