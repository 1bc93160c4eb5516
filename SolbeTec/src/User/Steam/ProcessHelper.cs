using System.Diagnostics;

namespace SolbeTec.User.Steam
{
    /// <summary>
    /// Process queries the IDE makes about its own instances.
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// How many IDE processes run now, this one included.
        /// </summary>
        public static int GetIDEInstanceCount()
        {
            using (Process current = Process.GetCurrentProcess())
            {
                Process[] processes = Process.GetProcessesByName(current.ProcessName);
                int count = processes.Length;
                foreach (Process process in processes)
                    process.Dispose();
                return count;
            }
        }
    }
}
