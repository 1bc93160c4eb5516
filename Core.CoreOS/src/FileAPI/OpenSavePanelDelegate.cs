/*
 * Managed implementation of the panel's panel:shouldEnableURL: callback. The constructor registers
 * a new NSObject-derived Objective-C class carrying that one method, creates an instance of it and
 * exposes the instance as DelegateObjectPtr for setDelegate:. ShouldEnableURL then decides, item
 * by item, whether the panel lets the user pick it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI
{
	public class OpenSavePanelDelegate : IDisposable
	{
		/// <summary>
		/// Shared counter, incremented atomically so that each instance registers its class under a
		/// distinct name.
		/// </summary>
		private static int UniqueId;
		private bool disposed;

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		private delegate bool ShouldEnableURLDelegate(IntPtr self, IntPtr cmd, IntPtr sender, IntPtr url);

		private List<string> FileFilters { get; set; }
		/// <summary>
		/// Held in a property so the delegate behind the native method stays referenced as long as
		/// this object lives.
		/// </summary>
		private ShouldEnableURLDelegate ShouldEnableURLHandler { get; set; }
		private IntPtr DelegateClass { get; set; }
		internal IntPtr DelegateObjectPtr { get; private set; }

		public OpenSavePanelDelegate(List<string> _fileFilters)
		{
			DelegateObjectPtr = IntPtr.Zero;
			FileFilters = new(_fileFilters);
			var uniqueId = Interlocked.Increment(ref UniqueId);

			ShouldEnableURLHandler = ShouldEnableURL;

			var allocatedClass = ObjcClassRegistrator.AllocateSingleObject($"OpenTK_OpenSavePanelDelegate{uniqueId}", "NSObject",
				new ObjcMethodData(ShouldEnableURLHandler,"panel:shouldEnableURL:", "b@:@@"));

			DelegateObjectPtr = Cocoa.SendIntPtr(allocatedClass, Selector.Get("init"));
		}

		public bool ShouldEnableURL(IntPtr self, IntPtr cmd, IntPtr sender, IntPtr url)
		{
			string urlString = Cocoa.FromNSString(Cocoa.SendIntPtr(url, Selector.Get("path")));

			// Directories are always enabled so the user can still navigate into them.
			if (Directory.Exists(urlString))
				return true;

			foreach (var filter in FileFilters)
			{
				if (filter == "*" || filter == "*.*")
					return true;

				// Files match by case-sensitive suffix: filter "png" enables "/a/b.png" but not
				// "/a/b.PNG" or "/a/bpng".
				if (!string.IsNullOrWhiteSpace(urlString) && urlString.EndsWith("." + filter, StringComparison.InvariantCulture))
					return true;
			}

			return false;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Releases the native object once; later calls find IntPtr.Zero or the
					// disposed flag set and do nothing.
					if (DelegateObjectPtr != IntPtr.Zero)
					{
						Cocoa.SendIntPtr(DelegateObjectPtr, Selector.Get("release"));
						DelegateObjectPtr = IntPtr.Zero;
						Class.DisposeClass(DelegateClass);
					}
				}

				disposed = true;
			}
		}

		~OpenSavePanelDelegate()
		{
			Dispose(false);
		}
	}
}
