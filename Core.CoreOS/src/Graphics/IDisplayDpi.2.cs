/*
 * Read-only display width and height, plus native DPI on each axis.
 */
namespace Core.CoreOS.Graphics
{
	interface IDisplayDpi
	{
		int Width
		{
			get;
		}

		int Height
		{
			get;
		}

		int NativeDpiX
		{
			get;
		}

		int NativeDpiY
		{
			get;
		}
	}
}
