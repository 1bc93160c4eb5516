/*
 * Holds one item for a command-list request: either a command with integer arguments or a
 * ready-made buffer, and DataRequestOp writes the buffer instead when one is set.
 */
using SolbeTec.GMDebug.Utils;

namespace SolbeTec.GMDebug
{
	class NetCommand
	{
		public Debugger.eNetworkCommand Command;
		public int[] Args;
		public DataBuffer SendBuffer;

		public NetCommand(Debugger.eNetworkCommand _cmd, params int[] _args)
		{
			Command = _cmd;
			Args = _args;
		}

		public NetCommand(DataBuffer _cmdBuff)
		{
			SendBuffer = _cmdBuff;
		}
	}
}
