/*
 * Applies only while IDE input is already blocked, and forwards block and unblock calls to the
 * IDE.
 */
using SolbeTec.GUI.Gadgets.Settings;

namespace SolbeTec.GUI;

internal sealed class BlockInput : IBlockInputStrategy
{
	public bool IsAppropriate => IDE.InputBlocked;

	public void Block()
	{
		IDE.BlockInput();
	}

	public void Unblock()
	{
		IDE.UnblockInput();
	}
}
