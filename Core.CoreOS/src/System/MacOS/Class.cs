using System.Runtime.InteropServices;

namespace Core.CoreOS.System.MacOS
{
	/// <summary>
	/// Objective-C classes: looking them up, and making new ones with managed methods.
	/// </summary>
	public static class Class
	{
		private const string LibObjC = "/usr/lib/libobjc.dylib";

		[DllImport(LibObjC, EntryPoint = "objc_getClass")]
		public static extern IntPtr Get(string name);

		[DllImport(LibObjC)]
		private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);

		[DllImport(LibObjC)]
		private static extern void objc_registerClassPair(IntPtr cls);

		[DllImport(LibObjC)]
		private static extern void objc_disposeClassPair(IntPtr cls);

		[DllImport(LibObjC)]
		private static extern bool class_addMethod(IntPtr cls, IntPtr name, IntPtr imp, string types);

		public static IntPtr NSString => Get("NSString");

		/// <summary>
		/// A new class deriving from parentClass, to be given methods and then registered.
		/// </summary>
		public static IntPtr AllocateClass(string className, string parentClass)
		{
			return objc_allocateClassPair(Get(parentClass), className, IntPtr.Zero);
		}

		public static void RegisterClass(IntPtr classHandle)
		{
			objc_registerClassPair(classHandle);
		}

		public static void DisposeClass(IntPtr classHandle)
		{
			objc_disposeClassPair(classHandle);
		}

		/// <summary>
		/// Adds a method whose code is the delegate. The caller keeps the delegate alive for as long
		/// as the class can call it.
		/// </summary>
		public static void RegisterMethod(IntPtr classHandle, Delegate method, string selector, string typeEncoding)
		{
			class_addMethod(classHandle, Selector.Get(selector), Marshal.GetFunctionPointerForDelegate(method), typeEncoding);
		}
	}
}
