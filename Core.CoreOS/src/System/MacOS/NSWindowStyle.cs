namespace Core.CoreOS.System.MacOS
{
	/// <summary>
	/// NSWindow's styleMask bits.
	/// </summary>
	[Flags]
	public enum NSWindowStyle : ulong
	{
		Titled = 1 << 0,
		Closable = 1 << 1,
		Miniaturizable = 1 << 2,
		Resizable = 1 << 3,
		FullScreenWindow = 1 << 14
	}
}
