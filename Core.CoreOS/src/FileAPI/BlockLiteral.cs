using System.Runtime.InteropServices;

namespace Core.CoreOS.FileAPI
{
	/// <summary>
	/// The Objective-C block layout as the runtime lays it out, with the two GCHandles of the managed
	/// handler after the descriptor; a completion handler's block arrives as a pointer to this.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct BlockLiteral
	{
		public IntPtr isa;
		public BlockFlags flags;
		public int reserved;
		public IntPtr invoke;
		public IntPtr block_descriptor;
		public IntPtr local_handle;
		public IntPtr global_handle;
	}
}
