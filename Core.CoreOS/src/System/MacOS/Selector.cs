/*
 * Looks up Objective-C selectors by name through the runtime and keeps commonly used ones in
 * static fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System.MacOS
{
    public static class Selector
    {
        /// <summary>
        /// sel_registerName returns the same selector for the same name and registers it if it is
        /// new, so cached values match fresh lookups.
        /// </summary>
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
        public static extern IntPtr Get(string name);

        public static readonly IntPtr Init = Get("init");
        public static readonly IntPtr InitWithCoder = Get("initWithCoder:");
        public static readonly IntPtr Alloc = Selector.Get("alloc");
        public static readonly IntPtr Retain = Get("retain");
        public static readonly IntPtr Release = Get("release");
        public static readonly IntPtr Autorelease = Get("autorelease");
    }
}
