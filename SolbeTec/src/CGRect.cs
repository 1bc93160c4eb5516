/*
 * Rectangle as origin and size, four NSFloat fields in sequential layout for native interop.
 */
using Core.CoreOS.System.MacOS;
using System.Runtime.InteropServices;

namespace SolbeTec
{
	[StructLayout(LayoutKind.Sequential)]
	public struct CGRect
	{
		public NSFloat X;
		public NSFloat Y;
		public NSFloat Width;
		public NSFloat Height;
	}
}
