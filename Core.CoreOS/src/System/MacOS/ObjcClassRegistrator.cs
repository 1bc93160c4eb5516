/*
 * Defines a new Objective-C class with a given parent class and managed method implementations,
 * then allocates instances of it.
 */
using System;
namespace Core.CoreOS.System.MacOS
{
    public record ObjcMethodData(Delegate implementation, string name, string typeEncoding);

    public sealed class ObjcClassRegistrator
    {
        public IntPtr ClassHandle { get; private set; }


        /// <summary>
        /// Automatically creates the class and allocates the object.
        /// </summary>
        public static IntPtr AllocateSingleObject(string className, string parentClass, params ObjcMethodData[] methodsData)
        {
            // The returned object is only allocated, not initialized; the caller must still send
            // an init message.
            var handler = new ObjcClassRegistrator();
            handler.RegisterClass(className, parentClass, methodsData);
            return handler.AllocateObject();
        }

        public void RegisterClass(string className, string parentClass, params ObjcMethodData[] methodsData)
        {
            // Methods are attached between allocating the class and registering it. Each call
            // replaces ClassHandle with the new class.
            ClassHandle = Class.AllocateClass(className, parentClass);
            foreach (var methodData in methodsData)
            {
                Class.RegisterMethod(ClassHandle, methodData.implementation, methodData.name, methodData.typeEncoding);
            }
            Class.RegisterClass(ClassHandle);
        }

        public IntPtr AllocateObject()
        {
            // Valid only after RegisterClass has set ClassHandle.
            return Cocoa.SendIntPtr(ClassHandle, Selector.Alloc);
        }
    }
}
