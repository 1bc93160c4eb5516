/*
 * Sums time values per slot index, growing the list in blocks of 128 zeroed slots.
 */
using System.Collections.Generic;

namespace SolbeTec.GMDebug.Debugger;

public class GraphData
{
    public List<uint> times = new List<uint>();

    public void Store(uint _time, int _index)
    {
        if (_index >= times.Count)
        {
            // Example: with 0 slots, index 130 adds (1 + 1) * 128 - 0 = 256 slots. Repeated stores
            // to one index add up rather than overwrite.
            var newItemCount = (1 + _index / 128) * 128 - times.Count;
            times.AddRange(new uint[newItemCount]);
        }

        times[_index] += _time;
    }

    public uint Get(int _index)
    {
        if (_index >= times.Count)
            return 0;

        return times[_index];
    }

    public void Clear()
    {
        times.Clear();
    }
}
