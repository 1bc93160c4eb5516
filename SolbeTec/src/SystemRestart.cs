using System;

namespace Core.CoreOS.System
{
    /// <summary>
    /// The host's hooks for ending and restarting the session: the program sets how the platform
    /// restarts the application and how it blocks (with a reason) and unblocks a system shutdown.
    /// </summary>
    public static class SystemRestart
    {
        public static Action PlatformRestart;
        public static Action<string> ShutdownReasonCreate;
        public static Action ShutdownReasonDestroy;

        public static void RestartApplication()
        {
            PlatformRestart?.Invoke();
        }
    }
}
