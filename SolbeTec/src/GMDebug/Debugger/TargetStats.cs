using System.Collections.Generic;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Debugger.Types;

namespace SolbeTec.GMDebug
{
	/// <summary>
	/// A snapshot of the running game's performance figures, taken from its target state.
	/// </summary>
	public class TargetStats
	{
		public uint MemUsed { get; set; }
		public ulong MemFree { get; set; }
		public int Fps { get; set; }
		public int SampledFps { get; set; }
		public List<float> FpsPerTick { get; set; }
		public DebugTag[] TagNames { get; set; }
	}
}
