/*
 * Read-only wrapper over a native running-application handle; each property sends its message on
 * every access, so no value is cached.
 */
using System;

namespace Core.CoreOS.System.MacOS
{
    public class NSRunningApplication : INSObject
    {
        /// <summary>
        /// The unsigned result is cast through int before it becomes the enum.
        /// </summary>
        public NSApplicationActivationPolicy ActivationPolicy => (NSApplicationActivationPolicy)(int)Cocoa.SendUint(Handle, Selector.Get("activationPolicy"));
        public bool Hidden => Cocoa.SendBool(Handle, Selector.Get("isHidden"));
        public string LocalizedName => Cocoa.FromNSString(Cocoa.SendIntPtr(Handle, Selector.Get("localizedName")));
        public IntPtr Handle { get; }

        public NSRunningApplication(IntPtr handle)
        {
            Handle = handle;
        }
    }
}
