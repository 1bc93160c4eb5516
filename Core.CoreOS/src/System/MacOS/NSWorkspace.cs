/*
 * Lists the applications currently running by asking the shared native workspace for its array and
 * wrapping each element.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.System.MacOS
{
    /// <summary>
    /// A macOS NSWorkspace object.
    /// </summary>
    public class NSWorkspace : INSObject
    {
        /// <summary>
        /// Holds the NSWorkspace class object, which sharedWorkspace is sent to.
        /// </summary>
        private static readonly IntPtr staticNsApp;
        /// <summary>
        /// Each access makes a new wrapper around the shared instance.
        /// </summary>
        public static NSWorkspace SharedWorkspace => new NSWorkspace(Cocoa.SendIntPtr(staticNsApp, Selector.Get("sharedWorkspace")));

        public NSRunningApplication[] RunningApplications => GetRunningApplications();

        public IntPtr Handle { get; }

        static NSWorkspace()
        {
            staticNsApp = Class.Get(nameof(NSWorkspace));
        }

        public NSWorkspace(IntPtr handle)
        {
            Handle = handle;
        }

        private NSRunningApplication[] GetRunningApplications()
        {
            // Reads the array and its count once per call, then fetches each element by index. The
            // wrappers are new on every call and are not registered with ObjcLifetimeManager.
            IntPtr runningApplications = Cocoa.SendIntPtr(Handle, Selector.Get("runningApplications"));
            int count = Cocoa.SendInt(runningApplications, Selector.Get("count"));
            
            List<NSRunningApplication> nSRunningApplications = new List<NSRunningApplication>();
            for (int i = 0; i < count; i++)
            {
                var appHandle = Cocoa.SendIntPtr(runningApplications, Selector.Get("objectAtIndex:"), i);
                nSRunningApplications.Add(new NSRunningApplication(appHandle));
            }
            return nSRunningApplications.ToArray();
        }
    }
}
