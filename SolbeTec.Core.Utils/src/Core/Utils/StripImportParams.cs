namespace Core.CoreOS.FileAPI
{
	/// <summary>
	/// How an image strip is cut into frames: how many, how many per row, their size, which cell
	/// and pixel the first one starts at, and the gap between cells.
	/// </summary>
	public class StripImportParams
	{
		public int NumFrames = 1;
		public int FramesPerRow = 1;
		public int FrameWidth;
		public int FrameHeight;
		public int CellOffsetX;
		public int CellOffsetY;
		public int PixelOffsetX;
		public int PixelOffsetY;
		public int SeparationX;
		public int SeparationY;
	}
}
