using System;

namespace Core.CoreOS.System.MacOS
{
	/// <summary>
	/// Anything backed by a native Objective-C object exposes its pointer as Handle.
	/// </summary>
	public interface INSObject
	{
		IntPtr Handle { get; }
	}
}
