/*
 * Two input-blocking strategies: one forwards to the IDE's block and unblock calls and applies
 * only while IDE input is blocked, and the other always applies and does nothing.
 */
namespace SolbeTec.GUI;

internal sealed class BlockInput : IBlockInputStrategy
{
    public bool IsAppropriate => IDE.InputBlocked;

    public void Block() => IDE.BlockInput();

    public void Unblock() => IDE.UnblockInput();
}

internal sealed class DoNotBlockInput : IBlockInputStrategy
{
    public bool IsAppropriate => true;

    public void Block() { }

    public void Unblock() { }
}
