/*
 * Fallback strategy that always applies and leaves input untouched when asked to block or unblock.
 */
using SolbeTec.GUI.Gadgets.Settings;

namespace SolbeTec.GUI;

internal sealed class DoNotBlockInput : IBlockInputStrategy
{
	public bool IsAppropriate => true;

	public void Block()
	{
	}

	public void Unblock()
	{
	}
}
