using SolbeTec.GMDebug.Debugger.Types;

namespace SolbeTec.GMDebug.Debugger
{
	/// <summary>
	/// How many data structures of each kind the game holds, indexed by eDSType.
	/// </summary>
	public class StructureCounts
	{
		private readonly uint[] m_counts;

		public StructureCounts(uint[] _counts)
		{
			m_counts = (uint[])_counts.Clone();
		}

		public uint GetStructureCount(eDSType _type)
		{
			return m_counts[(int)_type];
		}
	}
}

namespace SolbeTec.GMDebug.Debugger.Types
{
	/// <summary>
	/// Kinds of data structure the runner reports; eDSLast is the count of the kinds before it.
	/// </summary>
	public enum eDSType
	{
		eDS_List,
		eDS_Map,
		eDS_Stack,
		eDS_Queue,
		eDS_Priority,
		eDS_Grid,
		eDSLast,
		eNone = -1,
	}
}
