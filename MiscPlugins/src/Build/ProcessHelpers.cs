using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Core.Utils;

// Written from their callers in Common (the build tool check before a build) and StopProgram
// (ending a process tree on macOS and Linux).
namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Checks that a tool is signed by the named publisher before it is run: the file's embedded
    /// signing certificate must name the publisher. Where the system keeps no such signature
    /// (outside Windows), the tool only has to exist.
    /// </summary>
    static class WinTrust
    {
        public static bool VerifySecurity(string _path, string _publisher)
        {
            if (!File.Exists(_path))
                return false;
            if (!OperatingSystem.IsWindows())
                return true;
            try
            {
#pragma warning disable SYSLIB0057
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(_path);
#pragma warning restore SYSLIB0057
                return certificate.Subject.Contains(_publisher, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "No valid signature on {0}: {1}", _path, e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Ends a process, ignoring one that has already gone.
    /// </summary>
    static class MonoProcessHelper
    {
        public static void MonoSafeKill(Process _process)
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill();
            }
            catch (InvalidOperationException)
            {
                // already exited
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Log.WriteLine(eLog.Critical, "Could not end process {0}: {1}", _process.Id, e.Message);
            }
        }
    }
}
