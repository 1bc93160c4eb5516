/*
 * Caches game buffers by buffer id and queues requests to fetch them. Entries are stamped with
 * GMDebugger.UpdateTick. GetBuffer queues a fetch of chunk 0 for anything missing or stale, and
 * CmdBuilder sends the queued requests as eGetBuffers.
 */
using System.Collections.Generic;
using SolbeTec.GMDebug.Debugger.Types;

namespace SolbeTec.GMDebug.Debugger;

internal class GMBufferManager
{
    public GMBufferManager()
    {
        BufferMap = new Dictionary<int, yyBuffer>();
        fetchList = new FetchList();
    }

    public List<SFetchData> GetFetchList()
    {
        return fetchList.GetItems();
    }

    public void AddInvalidBuffer(int _bufferId)
    {
        var buffer = yyBuffer.MakeNullBuffer(_bufferId);
        BufferMap[_bufferId] = buffer;
        buffer.TimeStamp     = GMDebugger.UpdateTick;
    }

    /// <summary>
    /// An existing buffer object is kept and only restamped, so repeated calls return the same
    /// object.
    /// </summary>
    public yyBuffer AddBuffer(int bufferId)
    {
        yyBuffer buffer;
        if (!BufferMap.TryGetValue(bufferId, out buffer))
        {
            buffer = new yyBuffer(bufferId);
            BufferMap[bufferId] = buffer;
        }

        buffer.TimeStamp = GMDebugger.UpdateTick;
        return buffer;
    }

    public void RequestFetchBuffer(uint _bufferId, int _chunk)
    {
        var fetchData = new SFetchData(_bufferId, -1, _chunk);
        fetchList.AddItem(fetchData);
    }

    public bool GetBuffer(int bufferId, out yyBuffer _outBuffer)
    {
        BufferMap.TryGetValue(bufferId, out _outBuffer);
        if (_outBuffer is null || _outBuffer.TimeStamp != GMDebugger.UpdateTick)
            RequestFetchBuffer((uint)bufferId, 0);

        // A buffer marked null is hidden from callers. A stale but valid buffer is still returned,
        // with true, while its refetch is queued.
        if (_outBuffer is not null && _outBuffer.IsNullBuffer())
            _outBuffer = null;

        return _outBuffer is not null;
    }

    private Dictionary<int, yyBuffer> BufferMap;
    private FetchList                 fetchList;
}
