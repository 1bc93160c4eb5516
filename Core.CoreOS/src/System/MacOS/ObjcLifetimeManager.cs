/*
 * Maps native handles to their managed wrappers, so callbacks that receive only a handle can find
 * the wrapper. It also sends release when a wrapper is dropped.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.System.MacOS
{

    /// <summary>
    /// Keeps track of the managed wrappers of allocated Objective-C objects by their handles.
    /// </summary>
    public static class ObjcLifetimeManager
    {
        private static readonly Dictionary<IntPtr, INSObject> allAllocatedObjects = new();

        public static void Register<T>(T allocatedObject) where T : INSObject
        {
            IntPtr handle = allocatedObject.Handle;
            // The first wrapper for a handle is kept; later wrappers with the same handle are
            // ignored.
            if (allAllocatedObjects.ContainsKey(handle) == false)
            {
                allAllocatedObjects.Add(handle, allocatedObject);
            }
        }

        public static T? Get<T>(IntPtr handle) where T : INSObject
        {
            if (allAllocatedObjects.ContainsKey(handle) == false)
            {
                // Unknown handles give null.
                return default;
            }
            else
            {
                // This cast throws if the handle was registered with a wrapper of a different
                // type.
                return (T?)allAllocatedObjects[handle];
            }
        }

        public static void Release<T>(T allocatedObject) where T : INSObject
        {
            var handle = allocatedObject.Handle;
            // Sends release before removing the entry, whether or not the handle was tracked.
            Cocoa.SendVoid(handle, Selector.Release);
            allAllocatedObjects.Remove(handle);
        }

        public static void ReleaseAllObjects()
        {
            // Releases each tracked handle once, then empties the map.
            foreach (IntPtr handle in allAllocatedObjects.Keys)
            {
                Cocoa.SendVoid(handle, Selector.Release);
            }
            allAllocatedObjects.Clear();
        }
    }
}
