/*
 * Objective-C runtime calls (class and selector lookup, message sends, and conversions between
 * managed strings, paths and arrays and their NSString, NSURL and NSArray handles) all pass
 * through to the ICocoaInterface held in impl. The class keeps no state of its own, so impl must
 * be assigned before any member is used, Initialize included; until then every call throws a
 * NullReferenceException. Handles from GetClass and GetSelector are the receiver and selector
 * arguments of the Send overloads.
 */
namespace Core.CoreOS.System.MacOS
{
	/// <summary>
	/// Cocoa calls, handed to the implementation the macOS host sets in impl at start-up.
	/// </summary>
	public static class Cocoa
	{
		/// <summary>
		/// Public and settable, and never checked for null here, so whichever implementation was
		/// stored last serves every later call.
		/// </summary>
		public static ICocoaInterface impl;

		/// <summary>
		/// Makes the shared NSApplication, which AppKit needs before any window, menu or panel.
		/// </summary>
		public static void Initialize()
		{
			// sharedApplication makes the shared instance on its first call and hands back that
			// same instance on later calls, so the returned handle can be dropped and fetched
			// again with the same two lookups.
			SendIntPtr(GetClass("NSApplication"), GetSelector("sharedApplication"));
		}

		public static IntPtr GetSelector(string name) => impl.GetSelector(name);
		public static IntPtr GetClass(string name) => impl.GetClass(name);
		/// <summary>
		/// Overloads are picked at compile time from the C# types of the arguments, so they must
		/// match the selector's parameter and return types. For example, SendIntPtr(r, s, 5) binds
		/// to the int overload, while SendIntPtr(r, s, 5UL) binds to the ulong one.
		/// </summary>
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector) => impl.SendIntPtr(receiver, selector);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, int int1) => impl.SendIntPtr(receiver, selector, int1);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, ulong ulong1) => impl.SendIntPtr(receiver, selector, ulong1);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1) => impl.SendIntPtr(receiver, selector, intPtr1);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1) => impl.SendIntPtr(receiver, selector, intPtr1, int1);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2) => impl.SendIntPtr(receiver, selector, intPtr1, intPtr2);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3) => impl.SendIntPtr(receiver, selector, intPtr1, intPtr2, intPtr3);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3, IntPtr intPtr4, IntPtr intPtr5) => impl.SendIntPtr(receiver, selector, intPtr1, intPtr2, intPtr3, intPtr4, intPtr5);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, bool p1) => impl.SendIntPtr(receiver, selector, p1);
		public static IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, uint uint1, IntPtr intPtr1, IntPtr intPtr2, bool bool1) => impl.SendIntPtr(receiver, selector, uint1, intPtr1, intPtr2, bool1);
		/// <summary>
		/// Methods returning BOOL go through SendBool and methods with no return through SendVoid,
		/// so the result is read in the shape the selector gives it.
		/// </summary>
		public static bool SendBool(IntPtr receiver, IntPtr selector) => impl.SendBool(receiver, selector);
		public static bool SendBool(IntPtr receiver, IntPtr selector, IntPtr intPtr1) => impl.SendBool(receiver, selector, intPtr1);
		public static bool SendBool(IntPtr receiver, IntPtr selector, int int1) => impl.SendBool(receiver, selector, int1);
		public static void SendVoid(IntPtr receiver, IntPtr selector) => impl.SendVoid(receiver, selector);
		public static void SendVoid(IntPtr receiver, IntPtr selector, uint uint1) => impl.SendVoid(receiver, selector, uint1);
		public static void SendVoid(IntPtr receiver, IntPtr selector, ulong ulong1) => impl.SendVoid(receiver, selector, ulong1);
		public static void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1) => impl.SendVoid(receiver, selector, intPtr1);
		public static void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, int int1) => impl.SendVoid(receiver, selector, intPtr1, int1);
		public static void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2) => impl.SendVoid(receiver, selector, intPtr1, intPtr2);
		public static void SendVoid(IntPtr receiver, IntPtr selector, int int1) => impl.SendVoid(receiver, selector, int1);
		public static void SendVoid(IntPtr receiver, IntPtr selector, bool bool1) => impl.SendVoid(receiver, selector, bool1);
		public static int SendInt(IntPtr receiver, IntPtr selector) => impl.SendInt(receiver, selector);
		public static int SendInt(IntPtr receiver, IntPtr selector, IntPtr intPtr1) => impl.SendInt(receiver, selector, intPtr1);
		public static uint SendUint(IntPtr receiver, IntPtr selector) => impl.SendUint(receiver, selector);
		/// <summary>
		/// ToNSString and FromNSString are the two directions of one conversion, so a string sent
		/// through ToNSString can be read back with FromNSString.
		/// </summary>
		public static IntPtr ToNSString(string str) => impl.ToNSString(str);
		public static string FromNSString(IntPtr handle) => impl.FromNSString(handle);
		/// <summary>
		/// Paths cross as NSURL handles, the form AppKit file panels and file APIs take and return.
		/// </summary>
		public static string FilePathFromNSURL(IntPtr _handle) => impl.FilePathFromNSURL(_handle);
		public static IntPtr FilePathToNSURL(string _filepath) => impl.FilePathToNSURL(_filepath);
		/// <summary>
		/// The array is passed as a managed IntPtr[], so each element must already be an
		/// Objective-C object handle, such as one from ToNSString or FilePathToNSURL.
		/// </summary>
		public static IntPtr ToNSArray(IntPtr[] _array) => impl.ToNSArray(_array);
	}
}
