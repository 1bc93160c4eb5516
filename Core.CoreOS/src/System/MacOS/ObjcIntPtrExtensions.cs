/*
 * Sends an Objective-C message to a handle and returns the result as an int, IntPtr or string,
 * choosing the native send call from the requested type.
 */
using System;

namespace Core.CoreOS.System.MacOS
{
    public static class ObjcIntPtrExtensions
    {
        public static void Invoke(this IntPtr obj, string selector)
        {
            // Goes through the IntPtr path and discards the result.
            obj.Get<IntPtr>(selector);
        }

        public static T Get<T>(this IntPtr obj, string selector)
        {
            return (T)Get<T>(
                () => Cocoa.SendInt(obj, Selector.Get(selector)),
                () => Cocoa.SendIntPtr(obj, Selector.Get(selector)));
        }

        public static T Get<T>(this IntPtr obj, string selector, string str)
        {
            return (T)Get<T>(
                () => Cocoa.SendInt(obj, Selector.Get(selector), Cocoa.ToNSString(str)),
                () => Cocoa.SendIntPtr(obj, Selector.Get(selector), Cocoa.ToNSString(str)));
        }

        public static T Get<T>(this IntPtr obj, string selector, int int1)
        {
            // There is no int form for this argument, so asking for int throws
            // NotSupportedException; IntPtr and string work.
            return (T)Get<T>(
                () => { throw new NotSupportedException("no corresponding method in Cocoa.cs"); },
                () => Cocoa.SendIntPtr(obj, Selector.Get(selector), int1)
                );
        }

        /// <summary>
        /// Both sends are wrapped in lambdas so that only the one matching T runs and the message
        /// goes out once. A string comes from the IntPtr send converted from an NSString, so
        /// handle.Get&lt;string&gt;("title") reads a title. Any type other than int, string and
        /// IntPtr throws ArgumentException before any message is sent.
        /// </summary>
        private static object Get<T>(Func<int> intFunction, Func<IntPtr> intPtrFunction)
        {
            if (typeof(T) == typeof(int))
            {
                return intFunction.Invoke();
            }
            else if (typeof(T) == typeof(string))
            {
                return Cocoa.FromNSString(intPtrFunction.Invoke());
            }
            else if (typeof(T) == typeof(IntPtr))
            {
                return intPtrFunction.Invoke();
            }
            else
            {
                throw new ArgumentException($"The behaviour for the type {typeof(T)} is not defined");
            }
        }
    }
}
