/*
 * Describes pending fetch requests and queues them. SFetchData has one constructor per request
 * kind; each fills the identifying field that kind uses and leaves the rest at 0, null, or a type
 * of -1. FetchList is the queue shared between the managers that add requests and CmdBuilder,
 * which reads the live list and clears it after sending.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.GMDebug.Debugger;

internal struct SFetchData
{
    public SFetchData(uint _id)
    {
        id = _id;
        type = -1;
        vmBytes = null;
        varModel = null;
        startIndex = 0;
        arrayID = 0;
        jsID = 0;
    }

    /// <summary>
    /// The overload is chosen by the argument's static type: a ulong id lands in jsID, a uint id
    /// lands in id.
    /// </summary>
    public SFetchData(ulong _id)
    {
        jsID = _id;
        type = -1;
        vmBytes = null;
        varModel = null;
        startIndex = 0;
        arrayID = 0;
        id = 0;
    }

    public SFetchData(ulong _arrayid, int _startIndex)
    {
        id         = 0;
        jsID       = 0;
        arrayID    = _arrayid;
        type       = -1;
        vmBytes    = null;
        varModel   = null;
        startIndex = _startIndex;
    }

    public SFetchData(uint _id, int _type, int _startIndex)
    {
        id         = _id;
        jsID       = 0;
        type       = _type;
        vmBytes    = null;
        varModel   = null;
        startIndex = _startIndex;
        arrayID    = 0;
    }

    public SFetchData(VarModel _var, byte[] _vm, uint _id)
    {
        jsID = 0;
        varModel = _var;
        vmBytes = _vm;
        id = _id;
        type = -1;
        startIndex = 0;
        arrayID = 0;
    }

    public uint                id;
    public ulong               arrayID;
    public ulong               jsID;
    public int                 type;
    public byte[]              vmBytes;
    public VarModel            varModel;
    public int                 startIndex;
}

internal class FetchList
{
    public FetchList()
    {
        fetchList = new List<SFetchData>();
    }

    public bool AddItem(SFetchData _fetchData)
    {
        // Contains uses the struct's default field-by-field equality. A request is therefore
        // dropped only when every field, including the vmBytes array reference, matches a request
        // already queued.
        if (!fetchList.Contains(_fetchData))
        {
            fetchList.Add(_fetchData);
            return true;
        }

        return false;
    }

    public List<SFetchData> GetItems()
    {
        // Returns the internal list itself, so a caller that clears or edits it changes this
        // queue.
        return fetchList;
    }

    /// <summary>
    /// Removes from the front, so requests come out in the order they were added.
    /// </summary>
    public bool RemoveFirstItem(ref SFetchData _fetchData)
    {
        if (fetchList.Count > 0)
        {
            _fetchData = fetchList[0];
            fetchList.RemoveAt(0);
            return true;
        }

        return false;
    }

    public void Clear()
    {
        fetchList.Clear();
    }

    public int Count => fetchList.Count;

    private List<SFetchData>       fetchList;
}
